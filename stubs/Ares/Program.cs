/*
 * Stand-in for the ARES server (the Czech register of economic subjects), for trying and testing
 * the ARES lookup without the public service. It answers GET .../ekonomicke-subjekty/{ico} from
 * the made-up subjects in subjekty.json beside it, in ARES's JSON shape: 200 with the subject, 404
 * with an ARES-like error body for an unknown IČO, 400 for one that isn't 8 digits.
 *
 * Start: dotnet run --project stubs/Ares -- http://127.0.0.1:5080/
 * then point the app at it: FINSUITE_ARES_URL=http://127.0.0.1:5080
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Ares;

public static class AresStandIn
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        Start(prefix);
        Console.WriteLine($"ARES stand-in listens on {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening on the prefix and answers requests in the background.</summary>
    public static HttpListener Start(string prefix)
    {
        var subjects = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "subjekty.json")))!
            .AsArray();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                var (status, body) = Answer(subjects, ctx.Request.Url!.AbsolutePath);
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static (int status, string body) Answer(JsonArray subjects, string path)
    {
        var parts = path.Trim('/').Split('/');
        if (parts.Length < 2 || parts[^2] != "ekonomicke-subjekty")
            return (404, Error("NENALEZENO", "Požadovaný zdroj neexistuje."));
        var ico = parts[^1];
        if (ico.Length != 8 || !ico.All(char.IsAsciiDigit))
            return (400, Error("CHYBA_VSTUPU", "Chybně zadaný vstup: IČO musí mít 8 číslic."));
        var subject = subjects.FirstOrDefault(s => (string?)s!["ico"] == ico);
        return subject != null
            ? (200, subject.ToJsonString())
            : (404, Error("NENALEZENO", $"Ekonomický subjekt s IČO {ico} nebyl nalezen."));
    }

    private static string Error(string kod, string popis)
        => new JsonObject { ["kod"] = kod, ["popis"] = popis }.ToJsonString();
}
