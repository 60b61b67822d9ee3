/*
 * Looks up a company in ARES, the Czech register of economic subjects, by its IČO, so that the
 * settings page and the client dialog can fill the name, DIČ and address. It asks the ARES REST
 * API for GET {base}/ekonomicke-subjekty/{ico}; the base address comes from the environment
 * variable FINSUITE_ARES_URL, else the public ARES address. Every failure comes back as ok=false
 * with a Czech message the caller shows as it is.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace FinSuite.App.Services;

public record AresSubjekt(string ObchodniJmeno, string? Dic, string? Ulice, string? Mesto, string? Psc);

public static class AresService
{
    private const string VerejnaAdresa = "https://ares.gov.cz/ekonomicke-subjekty-v-be/rest";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<(bool ok, AresSubjekt? result, string err)> HledatAsync(string ico)
    {
        // An IČO has exactly eight digits; anything else is refused before any request.
        if (ico.Length != 8 || !ico.All(char.IsAsciiDigit))
            return (false, null, "IČO musí mít přesně 8 číslic.");

        var baseUrl = Environment.GetEnvironmentVariable("FINSUITE_ARES_URL") is { Length: > 0 } url
            ? url : VerejnaAdresa;
        try
        {
            using var resp = await Http.GetAsync($"{baseUrl.TrimEnd('/')}/ekonomicke-subjekty/{ico}");
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return (false, null, $"Subjekt s IČO {ico} nebyl v ARES nalezen.");
            if (!resp.IsSuccessStatusCode)
                return (false, null, $"ARES vrátil chybu {(int)resp.StatusCode} ({resp.ReasonPhrase}).");

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var sidlo = root.TryGetProperty("sidlo", out var s) ? s : default;

            // Czech addresses write the street, then the house number and, after a slash, the
            // orientation number: "Dlouhá 12/5".
            var cislo = Text(sidlo, "cisloDomovni");
            var orientacni = Text(sidlo, "cisloOrientacni");
            if (orientacni != null) cislo = cislo != null ? $"{cislo}/{orientacni}" : orientacni;
            var ulice = string.Join(" ", new[] { Text(sidlo, "nazevUlice"), cislo }.Where(p => p != null));

            return (true, new AresSubjekt(
                Text(root, "obchodniJmeno") ?? "",
                Text(root, "dic"),
                ulice.Length > 0 ? ulice : null,
                Text(sidlo, "nazevObce"),
                Text(sidlo, "psc")), "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, null, $"Nepodařilo se spojit s ARES: {ex.Message}");
        }
    }

    /// <summary>
    /// A string or a number as text (ARES gives the postcode and house numbers as numbers); null
    /// when the property is missing.
    /// </summary>
    private static string? Text(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }
}
