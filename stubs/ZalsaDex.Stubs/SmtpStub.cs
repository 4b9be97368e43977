// Stand-in for the SMTP server that receives ZalsaDex's problem reports, built on the SmtpServer
// package: it listens on loopback (Smtp:Port), takes AUTH with Smtp:User and Smtp:Password, and
// stores each message it receives as an .eml file in Smtp:Dir.
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace ZalsaDex.Stubs;

public static class SmtpStub
{
    public static void Start(WebApplication app, IConfiguration config)
    {
        var port = config.GetValue("Smtp:Port", 0);
        if (port == 0)
            return;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                .AllowUnsecureAuthentication()
                .AuthenticationRequired())
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new MailFolder(Path.GetFullPath(config["Smtp:Dir"] ?? "mail")));
        services.Add(new DelegatingUserAuthenticator((user, password) => user == config["Smtp:User"] && password == config["Smtp:Password"]));
        var server = new SmtpServer.SmtpServer(options, services);
        app.Lifetime.ApplicationStarted.Register(() => _ = server.StartAsync(app.Lifetime.ApplicationStopping));
    }

    private sealed class MailFolder(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            await using var file = File.Create(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.eml"));
            foreach (var segment in buffer)
                await file.WriteAsync(segment, cancellationToken);
            return SmtpResponse.Ok;
        }
    }
}
