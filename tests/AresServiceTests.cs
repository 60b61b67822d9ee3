/*
 * Runs AresService.HledatAsync against a local HTTP server from Ares.AresStandIn, started on a
 * free loopback port, which the service finds through the FINSUITE_ARES_URL environment variable.
 * xUnit makes a new instance for each test, so the constructor starts a fresh server and sets the
 * variable before every test, and Dispose undoes both afterwards. The service returns an (ok,
 * result, error) tuple, and the tests check the found subject and the Czech error messages for the
 * three failure paths.
 */
using System.Net;
using System.Net.Sockets;
using FinSuite.App.Services;

namespace FinSuite.Tests;

/// <summary>The ARES job, against the ARES stand-in from stubs/Ares on a free loopback port.</summary>
public class AresServiceTests : IDisposable
{
    private readonly HttpListener _server;
    private readonly string _url;

    public AresServiceTests()
    {
        // The URL has no trailing slash: the listener prefix needs one added, while the service is
        // given the bare base address.
        _url = $"http://127.0.0.1:{FreePort()}";
        _server = Ares.AresStandIn.Start(_url + "/");
        Environment.SetEnvironmentVariable("FINSUITE_ARES_URL", _url);
    }

    public void Dispose()
    {
        // Cleared before closing the server, so later tests in the same process do not pick up
        // this instance's address.
        Environment.SetEnvironmentVariable("FINSUITE_ARES_URL", null);
        _server.Close();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system choose an unused loopback port, and stopping
        // the probe at once frees it for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Known_ico_fills_all_five_fields()
    {
        var (ok, result, err) = await AresService.HledatAsync("12345678");

        Assert.True(ok, err);
        // AresSubjekt is compared by value, so all five fields must match: name, DIC, street, city
        // and ZIP.
        Assert.Equal(new AresSubjekt("Pekárna U Mlýna s.r.o.", "CZ12345678", "Dlouhá 12/5", "Brno", "60200"), result);
    }

    [Fact]
    public async Task Unknown_malformed_and_unreachable_lookups_fail_with_their_messages()
    {
        var (ok, result, err) = await AresService.HledatAsync("99999999");
        Assert.False(ok);
        Assert.Null(result);
        Assert.Equal("Subjekt s IČO 99999999 nebyl v ARES nalezen.", err);

        // The stand-in would answer 400; the message shows no request was made.
        (ok, _, err) = await AresService.HledatAsync("1234567");
        Assert.False(ok);
        Assert.Equal("IČO musí mít přesně 8 číslic.", err);

        // Closing the listener mid-test while the environment variable still points at its port
        // makes the next lookup fail to connect.
        _server.Close();
        (ok, _, err) = await AresService.HledatAsync("12345678");
        Assert.False(ok);
        Assert.StartsWith("Nepodařilo se spojit s ARES", err);
    }
}
