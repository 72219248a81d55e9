// Sustituto de la PKI pública (solo este equipo y CI): una autoridad propia hecha al arrancar y un
// certificado de servidor para todos los hosts que el stand-in atiende, con su lista de revocación
// (vacía) servida por HTTP en el puerto 80, porque MailKit comprueba la revocación. La autoridad se
// escribe en $STANDIN_DATA/ca.pem; stubs/run la da a los programas con SSL_CERT_FILE.
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace StandIn;

public sealed class Certificates
{
    public static readonly string[] Hosts =
    [
        "api.backupservice.example", "updates.example", "graph.microsoft.com",
        "www.googleapis.com", "oauth2.googleapis.com", "smtp.hostinger.com", "localhost",
    ];

    public X509Certificate2 Server { get; private set; } = null!;
    byte[] _crl = [];

    public static Certificates Create(string data)
    {
        var now = DateTimeOffset.UtcNow;
        var sha = HashAlgorithmName.SHA256;
        var pad = RSASignaturePadding.Pkcs1;

        // Nombre único por arranque: .NET guarda en caché las CRL descargadas por emisor, y una CRL de
        // una corrida anterior (otra clave) no debe servir para esta autoridad.
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest($"CN=SysaLor Stand-in CA {now:yyyyMMddHHmmss} {Guid.NewGuid():N}", caKey, sha, pad);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + Hosts[0], key, sha, pad);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var h in Hosts) san.AddDnsName(h);
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(
            ["http://updates.example/ca.crl"]));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var signed = req.Create(ca, now.AddDays(-1), now.AddYears(1), serial);
        using var withKey = signed.CopyWithPrivateKey(key);

        var c = new Certificates
        {
            // Ida y vuelta por PFX: la clave queda en una forma que SslStream usa sin problemas en Linux.
            Server = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null),
            _crl = new CertificateRevocationListBuilder().Build(ca, BigInteger.One, now.AddDays(7), sha, pad, now.AddMinutes(-5)),
        };
        File.WriteAllText(Path.Combine(data, "ca.pem"), ca.ExportCertificatePem() + "\n");
        return c;
    }

    public void Map(WebApplication app) =>
        app.MapGet("/ca.crl", () => Results.Bytes(_crl, "application/pkix-crl"));
}
