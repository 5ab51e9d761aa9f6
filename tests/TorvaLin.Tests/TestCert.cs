using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaLin.Tests;

/// <summary>The tests' own self-signed certificate for their loopback TLS peers, and its SHA-256 pin.</summary>
static class TestCert
{
    public static readonly X509Certificate2 Cert = Make();
    public static readonly string Pin = Convert.ToHexString(SHA256.HashData(Cert.RawData));

    static X509Certificate2 Make()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var c = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
    }
}
