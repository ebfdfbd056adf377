/*
 * Tests MailService against a minimal SMTP server on loopback. Sending delivers each recipient of
 * a semicolon-separated list, the subject, the body and a PDF attachment. Missing configuration,
 * an unreachable server, a bad address and an oversized attachment each surface as MailException.
 * WriteDraft saves an unsent .eml file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Mail;
using MimeKit;

namespace App.Tests.Mail;

public class MailServiceTests
{
    /// <summary>
    /// Two recipients in one string, separated by "; ".
    /// </summary>
    private static readonly OutgoingMail Mail = new(
        "kunde@example.org; buero@example.org", "Rechnung 2026-001", "Guten Tag,\nanbei die Rechnung.",
        [MailAttachment.Pdf("Rechnung.pdf", Encoding.ASCII.GetBytes("%PDF-1.7 test"))]);

    [Fact]
    public async Task SendAsync_DeliversToLocalSmtpServer()
    {
        using var sink = new SmtpSink();
        var settings = new MailSettings
        {
            Host = "127.0.0.1", Port = sink.Port, Security = MailSecurity.None,
            FromAddress = "info@handwerk.example", FromName = "Handwerk",
        };

        await new MailService().SendAsync(settings, "", Mail);
        (List<string> recipients, MimeMessage message) = await sink.Received;

        Assert.Equal(["kunde@example.org", "buero@example.org"], recipients);
        Assert.Equal("Rechnung 2026-001", message.Subject);
        Assert.Contains("anbei die Rechnung.", message.TextBody);
        MimePart attachment = Assert.IsType<MimePart>(Assert.Single(message.Attachments));
        Assert.Equal("Rechnung.pdf", attachment.FileName);
        using var content = new MemoryStream();
        // DecodeTo reverses the transfer encoding, so the original bytes can be compared.
        attachment.Content!.DecodeTo(content);
        Assert.Equal("%PDF-1.7 test", Encoding.ASCII.GetString(content.ToArray()));
    }

    [Fact]
    public async Task SendAsync_ErrorsBecomeMailExceptions()
    {
        var service = new MailService();
        // Default settings carry no host and must fail.
        await Assert.ThrowsAsync<MailException>(() => service.SendAsync(new MailSettings(), "", Mail));

        // Nothing listens on a freshly released port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Stopping the probe leaves the port closed, so the connection is refused.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var settings = new MailSettings
        {
            Host = "127.0.0.1", Port = port, Security = MailSecurity.None, FromAddress = "a@b.example",
        };
        var ex = await Assert.ThrowsAsync<MailException>(() => service.SendAsync(settings, "", Mail));
        // The message names the host it tried to reach.
        Assert.Contains("127.0.0.1", ex.Message);

        // A recipient without an @ is rejected.
        await Assert.ThrowsAsync<MailException>(() =>
            service.SendAsync(settings, "", Mail with { To = "kein-empfaenger" }));
        // One byte over MaxAttachmentBytes is rejected.
        byte[] big = new byte[MailService.MaxAttachmentBytes + 1];
        await Assert.ThrowsAsync<MailException>(() => service.SendAsync(settings, "",
            Mail with { Attachments = [MailAttachment.Pdf("gross.pdf", big)] }));
    }

    [Fact]
    public void WriteDraft_WritesUnsentEml()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mailtest-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = new MailService().WriteDraft(Mail with { Subject = "Angebot 1/2" },
                "info@handwerk.example", "Handwerk", folder);

            // The slash is dropped from the subject, so "Angebot 1/2" becomes "Angebot 12",
            // followed by a dash and a suffix.
            Assert.StartsWith(Path.Combine(folder, "Angebot 12-"), path);
            Assert.EndsWith(".eml", path);
            MimeMessage draft = MimeMessage.Load(path);
            // The header value "1" marks the file as an unsent draft.
            Assert.Equal("1", draft.Headers["X-Unsent"]);
            Assert.Equal(2, draft.To.Count);
            Assert.Single(draft.Attachments);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>A minimal SMTP server on 127.0.0.1 that accepts one message.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose, and Port reads the real number after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public SmtpSink()
        {
            _listener.Start();
            // Serving starts in the constructor, so Received is already pending before any client
            // connects.
            Received = ServeAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public Task<(List<string> Recipients, MimeMessage Message)> Received { get; }

        private async Task<(List<string>, MimeMessage)> ServeAsync()
        {
            using TcpClient client = await _listener.AcceptTcpClientAsync();
            using NetworkStream stream = client.GetStream();
            // Latin1 maps each byte to one char and back, so the message bytes pass through
            // unchanged.
            using var reader = new StreamReader(stream, Encoding.Latin1);
            using var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
            var recipients = new List<string>();
            MimeMessage? message = null;
            await writer.WriteLineAsync("220 sink ready");
            while (await reader.ReadLineAsync() is { } line)
            {
                // The verb is the text before the first space or colon, so "RCPT TO:<x>" gives
                // RCPT.
                string verb = line.Split(' ', ':')[0].ToUpperInvariant();
                // The recipient is the text between the angle brackets.
                if (verb == "RCPT") recipients.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
                if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go ahead");
                    var data = new StringBuilder();
                    // Lines are read up to a lone dot. A leading doubled dot loses one dot, and
                    // lines are rejoined with CRLF.
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                        data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    message = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString())));
                }
                // Each command, including the end of DATA, gets 250, and QUIT gets 221 and ends
                // the loop.
                await writer.WriteLineAsync(verb == "QUIT" ? "221 bye" : "250 ok");
                if (verb == "QUIT") break;
            }
            // If the client quits without sending DATA, the message stays null.
            return (recipients, message!);
        }

        public void Dispose() => _listener.Stop();
    }
}
