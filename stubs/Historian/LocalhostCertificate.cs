// Part of the historian stand-in (stubs/Historian): the self-signed certificate of its TLS endpoint
// (CN=localhost), made once and kept as localhost.pfx (with key) and localhost.crt (PEM, for trusting).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Historian;

public static class LocalhostCertificate
{
    /// <summary>Loads folder/localhost.pfx, or makes it (and folder/localhost.crt) when it is missing.</summary>
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        string pfx = Path.Combine(folder, "localhost.pfx");
        string crt = Path.Combine(folder, "localhost.crt");
        if (!File.Exists(pfx) || !File.Exists(crt))
        {
            Directory.CreateDirectory(folder);
            using RSA rsa = RSA.Create(2048);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A subject of its own, so that a certificate made earlier and still trusted is never taken as its issuer.
            var request = new CertificateRequest("CN=localhost, O=HistClient stand-in " + now.ToUnixTimeSeconds(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using X509Certificate2 made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
            File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
            File.WriteAllText(crt, made.ExportCertificatePem() + "\n");
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
