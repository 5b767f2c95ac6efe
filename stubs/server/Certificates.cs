// Stand-in for the management server's TLS certificate (not part of the product): a self-signed
// certificate for 127.0.0.1 and localhost, made at the first start and kept in a file, so that the
// client sees the same one until the stand-in is started with --new-cert.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class Certificates
{
    public static X509Certificate2 LoadOrCreate(string file, bool renew)
    {
        if (renew || !File.Exists(file))
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=NordeVel server stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(file, made.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }

    /// <summary>
    /// SHA-256 of the certificate as colon-separated hex, as the client shows it.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
    {
        return BitConverter.ToString(SHA256.HashData(certificate.RawData)).Replace('-', ':');
    }
}
