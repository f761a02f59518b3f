/*
 * End-to-end tests for the email sender. Each test writes a request file, body.txt and
 * Attachment.txt into a fresh temporary folder and runs the executable as a child process.
 * Afterwards the test inspects either the messages an in-process SMTP server stored or the
 * Error.txt left in the folder. Home and Certificate are static and are built once for the class,
 * and every child process shares them.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace EmailSend.Tests;

// Runs the built EmailSend.exe under mono, as a user would, against an in-process SmtpServer.
public class EmailSendTests
{
    /// <summary>
    /// To holds the envelope recipients joined by commas, Raw holds the whole message decoded as
    /// UTF-8, and Secure records whether the session was on TLS when the message was saved.
    /// </summary>
    record Mail(string To, string Raw, bool Secure, string? User);

    class Store : MessageStore
    {
        public readonly List<Mail> Mails = new();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Mails.Add(new Mail(string.Join(",", transaction.To.Select(m => m.User + "@" + m.Host)),
                Encoding.UTF8.GetString(buffer.ToArray()), context.Pipe.IsSecure, context.Authentication.User));
            // Mails is a plain list, and each Send builds its own Store, so results never mix
            // between tests.
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    class Authenticator : UserAuthenticator
    {
        /// <summary>
        /// Only the pair user/secret is accepted, matching the credentials Send writes into the
        /// request.
        /// </summary>
        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password,
            CancellationToken cancellationToken) => Task.FromResult(user == "user" && password == "secret");
    }

    /// <summary>
    /// This climbs four folders from the test output to the project root, then goes into the Debug
    /// net48 build of the src project, so that build must exist first.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/EmailSend.exe"));

    // XDG_CONFIG_HOME of the mono child: its certificate store trusts the test certificate alone.
    static readonly string Home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// It is declared after Home because static initializers run in textual order and
    /// MakeCertificate writes into Home.
    /// </summary>
    static readonly X509Certificate2 Certificate = MakeCertificate();

    static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // The validity runs from a day before now to a day after, so the certificate is current
        // while the tests run.
        var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var pem = Path.Combine(Home, "localhost.pem");
        File.WriteAllText(pem, certificate.ExportCertificatePem());
        // openssl prints the subject hash, and the trusted copy is named that hash plus ".0", the
        // hashed-directory form.
        var openssl = Process.Start(new ProcessStartInfo("openssl", $"x509 -hash -noout -in {pem}") { RedirectStandardOutput = true })!;
        var trust = Directory.CreateDirectory(Path.Combine(Home, ".mono/new-certs/Trust")).FullName;
        File.Copy(pem, Path.Combine(trust, openssl.StandardOutput.ReadToEnd().Trim() + ".0"));
        return certificate;
    }

    /// <summary>
    /// A null argument runs the exe with no arguments. The exit code must be 0 within 60 seconds,
    /// even in the cases that write Error.txt.
    /// </summary>
    static void Run(string folder, string? argument)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = folder };
        start.ArgumentList.Add(Exe);
        if (argument != null) start.ArgumentList.Add(argument);
        start.Environment["XDG_CONFIG_HOME"] = Home;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
    }

    static string Folder(params string[] request)
    {
        // The nested "my mail" folder puts a space in the path, and with no request lines no
        // request file is written.
        var folder = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "my mail")).FullName;
        if (request.Length > 0) File.WriteAllLines(Path.Combine(folder, "Email Request.txt"), request);
        File.WriteAllText(Path.Combine(folder, "body.txt"), "<p>Hello body</p>");
        File.WriteAllText(Path.Combine(folder, "Attachment.txt"), "attached content");
        return folder;
    }

    // Sends the request from a folder whose name holds a space, passed with '*', and returns what arrived.
    static async Task<(List<Mail> Mails, string Folder)> Send(string html, string attach, string ssl)
    {
        // Binding port 0 and stopping at once yields a free loopback port for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // AllowUnsecureAuthentication permits AUTH without TLS for the non-SSL cases, and the
        // certificate lets a session move to TLS.
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication()
                .Certificate(Certificate).SupportedSslProtocols(SslProtocols.Tls | SslProtocols.Tls12))
            .Build();
        var store = new Store();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(store);
        services.Add(new Authenticator());
        using var stop = new CancellationTokenSource();
        var server = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
        // The values run in this order: host, sender, recipients, subject, HTML flag, attachment
        // flag, port, user, password, SSL flag.
        var folder = Folder("localhost", "me@example.com", "you@example.com,him@example.com", "Greetings",
            html, attach, port.ToString(), "user", "secret", ssl);
        Run(Path.GetDirectoryName(folder)!, "my*mail/");
        stop.Cancel();
        // WhenAny waits for the server to finish without rethrowing its cancellation.
        await Task.WhenAny(server);
        return (store.Mails, folder);
    }

    [Fact]
    public async Task SendsHtmlMailWithAttachmentToAllRecipients()
    {
        var (mails, folder) = await Send("True", "True", "False");
        Assert.False(File.Exists(Path.Combine(folder, "Error.txt")));
        var mail = Assert.Single(mails);
        Assert.Equal("you@example.com,him@example.com", mail.To);
        Assert.Equal("user", mail.User);
        Assert.Contains("Subject: Greetings", mail.Raw);
        // This expects an HTML part sent as 7bit whose body follows its headers unchanged.
        Assert.Matches(@"(?i)text/html.*\s+content-transfer-encoding: 7bit\s+<p>Hello body</p>", mail.Raw);
        Assert.Contains("filename=Attachment.txt", mail.Raw);
        Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached content")), mail.Raw);
    }

    [Fact]
    public async Task FlagsCountOnlyWhenExactlyTrue()
    {
        // Lowercase "true" must count as false for HTML, attachment and SSL alike.
        var mail = Assert.Single((await Send("true", "true", "true")).Mails);
        Assert.Contains("text/plain", mail.Raw);
        Assert.DoesNotContain("text/html", mail.Raw);
        Assert.DoesNotContain("Attachment.txt", mail.Raw);
        Assert.False(mail.Secure);
    }

    [Fact]
    public async Task SslFlagSendsOverSecureSession()
    {
        Assert.True(Assert.Single((await Send("False", "False", "True")).Mails).Secure);
    }

    [Fact]
    public void WritesErrorFileOnFailure()
    {
        var folder = Folder();
        Run(folder, null);
        Assert.Equal("File Not Found", File.ReadAllText(Path.Combine(folder, "Error.txt")));

        // Only seven lines are written, with the non-numeric port "twenty-five", and no server is
        // started.
        folder = Folder("localhost", "me@example.com", "you@example.com", "Greetings", "True", "False", "twenty-five");
        Run(Path.GetDirectoryName(folder)!, "my*mail/");
        Assert.Contains("System.FormatException", File.ReadAllText(Path.Combine(folder, "Error.txt")));
    }
}
