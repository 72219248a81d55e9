// Sustituto del servidor de correo smtp.hostinger.com:465, solo este equipo y CI: TLS desde el inicio
// con el certificado del stand-in, AUTH PLAIN/LOGIN aceptado con cualquier usuario y contraseña, y
// cada mensaje guardado como .eml en $STANDIN_DATA/mail.
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StandIn;

public static class Smtp
{
    public static Task RunAsync(string data, X509Certificate2 cert, CancellationToken ct)
    {
        var dir = Path.Combine(data, "mail");
        Directory.CreateDirectory(dir);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("smtp.hostinger.com")
            .Endpoint(e => e.Port(465, true).Certificate(cert)
                .SupportedSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13)
                .AuthenticationRequired(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new EmlStore(dir));
        services.Add(new DelegatingUserAuthenticator((user, password) => true));
        return new SmtpServer.SmtpServer(options, services).StartAsync(ct);
    }

    sealed class EmlStore(string dir) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken ct)
        {
            var name = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}");
            await using (var fs = File.Create(name + ".tmp"))
                foreach (var part in buffer) await fs.WriteAsync(part, ct);
            File.Move(name + ".tmp", name + ".eml"); // quien lee la carpeta nunca ve un mensaje a medias
            return SmtpResponse.Ok;
        }
    }
}
