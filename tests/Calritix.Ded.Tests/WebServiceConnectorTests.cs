/*
 * Runs the web-service connector against a local HTTP listener that answers exactly three
 * requests: one token request and two data requests. It checks that the token is fetched once and
 * reused, that each data call carries the token and the API key, and how the JSON reply becomes
 * table rows.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calritix.Ded.Integrations.LogoJHR;

namespace Calritix.Ded.Tests;

public class WebServiceConnectorTests
{
    [Fact]
    public async Task DataMethods_GetTheQueryIdWithTokenAndApiKey_AndFetchTheTokenOnce()
    {
        // A TcpListener on port 0 is used only to get a free port. It is stopped before
        // HttpListener binds that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();

        var requests = new List<(string Url, string? Auth, string? ApiKey, string Body)>();
        var server = Task.Run(async () =>
        {
            // The three iterations match the three requests the test triggers, and the server task
            // ends after the last one.
            for (var i = 0; i < 3; i++)
            {
                var ctx = await listener.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                requests.Add((ctx.Request.RawUrl!, ctx.Request.Headers["Authorization"], ctx.Request.Headers["X-Api-Key"], body));
                // Only the token URL gets a token reply. Both data calls get the same two-row
                // array, in which one row has a JSON null.
                var json = ctx.Request.RawUrl == "/oauth/token"
                    ? """{"access_token":"tok1","expires_in":3600}"""
                    : """[{"TIP":"1","SIRA_NO":"12","NETI":"1500.25"},{"TIP":"3","SIRA_NO":"1","NETI":null}]""";
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var connector = new LogoJHRConnector($"http://localhost:{port}/", "01", "kullanici", "sifre", "anahtar", "gizli");
        var puantaj = await connector.GetPuantajNetAsync("12345678901", "2024", "03");
        await connector.GetKykTanimAsync();
        await server;

        Assert.Equal("/oauth/token", requests[0].Url);
        Assert.Contains("username=kullanici", requests[0].Body);
        // The method's arguments become query-string parameters, and the token from the first
        // reply is sent as a Bearer header.
        Assert.Equal(("/puantaj-net?TC=12345678901&YIL=2024&AY=03", "Bearer tok1", "anahtar"), (requests[1].Url, requests[1].Auth, requests[1].ApiKey));
        // The second data call reuses the token, and no new token request reaches the server.
        Assert.Equal(("/kyk-tanim", "Bearer tok1"), (requests[2].Url, requests[2].Auth));
        Assert.Equal(2, puantaj.Rows.Count);
        // Values come back as strings, and a JSON null becomes DBNull.Value.
        Assert.Equal(("12", "1500.25", DBNull.Value), (puantaj.Rows[0]["SIRA_NO"], puantaj.Rows[0]["NETI"], puantaj.Rows[1]["NETI"]));
    }
}
