using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaLin.Tests;

/// <summary>The tests' own self-signed certificate, its SHA-256 pin, and loopback peers (TLS with it, or plain TCP).</summary>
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

    /// <summary>A loopback TLS server on a port the OS picks; each client is handed to <paramref name="serve"/>.</summary>
    public static (int Port, TcpListener Listener) Serve(Func<SslStream, Task> serve)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using var ssl = new SslStream(c.GetStream());
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(Cert);
                        await serve(ssl);
                    }
                    catch { }
                });
            }
        });
        return (((IPEndPoint)l.LocalEndpoint).Port, l);
    }

    /// <summary>Both ends of one loopback TCP connection.</summary>
    public static async Task<(NetworkStream A, NetworkStream B)> TcpPair()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var a = new TcpClient();
        await a.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        var b = await l.AcceptTcpClientAsync();
        l.Stop();
        return (a.GetStream(), b.GetStream());
    }
}
