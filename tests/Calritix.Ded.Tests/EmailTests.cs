/*
 * Sends one HTML message through the SMTP email service to a minimal SMTP server on a loopback
 * socket, then checks the envelope and header lines that server received. The server task fills
 * the line list, and the list is read only after that task has been awaited.
 */
using System.Net;
using System.Net.Sockets;
using Calritix.Ded.Application.Email;
using Calritix.Ded.Domain.Settings;

namespace Calritix.Ded.Tests;

public class EmailTests
{
    /// <summary>
    /// The error report and the password reset code go out this way: the factory takes the SMTP
    /// values of the settings (here plain SMTP without login) and sends to the message's To.
    /// </summary>
    [Fact]
    public async Task SmtpEmailService_SendsToTheRecipientThroughTheSettingsSmtpServer()
    {
        // Port 0 lets the OS pick a free port, and the chosen port is read back from LocalEndpoint
        // for the settings.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var lines = new List<string>();
        var server = Task.Run(async () =>
        {
            // Only one client is accepted, so the service must send everything over a single
            // connection.
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync("220 test");
            var inData = false;
            // Every line is recorded, including the headers sent after DATA. Inside DATA the
            // server replies only to the lone dot that ends the message, and QUIT ends the loop so
            // the task completes.
            while (await reader.ReadLineAsync() is { } line)
            {
                lines.Add(line);
                var command = line.Split(' ')[0].ToUpperInvariant();
                if (inData) { if (line == ".") { inData = false; await writer.WriteLineAsync("250 ok"); } }
                else if (command == "DATA") { inData = true; await writer.WriteLineAsync("354 go"); }
                else if (command == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
                else await writer.WriteLineAsync("250 ok");
            }
        });

        var settings = new ApplicationSettings
        {
            ActivationSmtpHost = IPAddress.Loopback.ToString(),
            ActivationSmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            ActivationSmtpUseSsl = false,
            ActivationSmtpFrom = "destek@calritix.test",
        };
        await SmtpEmailServiceFactory.CreateFromSettings(settings).SendAsync(
            new EmailMessage { To = "kullanici@firma.test", Subject = "Parola Sifirlama Kodu", Body = "<b>123456</b>", IsHtml = true });
        await server;
        listener.Stop();

        Assert.Contains("MAIL FROM:<destek@calritix.test>", lines);
        Assert.Contains("RCPT TO:<kullanici@firma.test>", lines);
        Assert.Contains("Subject: Parola Sifirlama Kodu", lines);
        // Setting IsHtml on the message must produce a text/html content type. The
        // case-insensitive prefix match leaves room for a charset parameter.
        Assert.Contains(lines, l => l.StartsWith("Content-Type: text/html", StringComparison.OrdinalIgnoreCase));
    }
}
