using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaLin.Shared.Net;

/// <summary>
/// TLS connections to the servers. A server is trusted by its pinned SHA-256 certificate
/// fingerprint, not by a certificate chain; a mismatch throws <see cref="ServerIdentityException"/>.
/// </summary>
public static class Tls
{
    /// <summary>Limit for one server in <see cref="ConnectAnyAsync"/> before the next is tried.</summary>
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// TCP connect and TLS handshake with <paramref name="host"/>. With a <paramref name="fingerprint"/>
    /// the certificate must match it. Without one any certificate is accepted: that is only for
    /// timing a handshake (NodeProbe), nothing may be sent over such a stream.
    /// </summary>
    public static async Task<SslStream> DialAsync(string host, int port, CancellationToken ct, string? fingerprint = null)
    {
        var tcp = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        var mismatch = false;
        try
        {
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
            {
                if (fingerprint == null) return true;
                mismatch = !Matches(cert, fingerprint);
                return !mismatch;
            });
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct).ConfigureAwait(false);
            return ssl;
        }
        catch (Exception e)
        {
            Pipe.Close(ssl);
            tcp.Dispose();
            if (mismatch && e is AuthenticationException)
                throw new ServerIdentityException($"el certificado de {host}:{port} no es el esperado");
            throw;
        }
    }

    /// <summary>Connects to <paramref name="ep"/>, whose certificate must match its fingerprint.</summary>
    public static async Task<Stream> ConnectAsync(ServerEndpoint ep, CancellationToken ct) =>
        await DialAsync(ep.Host, ep.Port, ct, ep.Fingerprint ?? "").ConfigureAwait(false);

    /// <summary>
    /// Connects to the first server that answers, trying <paramref name="preferred"/> first (the one
    /// used last) and then the list in order. When all fail, a certificate mismatch is reported
    /// before any other error.
    /// </summary>
    public static async Task<(Stream Stream, ServerEndpoint Endpoint)> ConnectAnyAsync(
        IReadOnlyList<ServerEndpoint> servers, ServerEndpoint? preferred, CancellationToken ct)
    {
        var order = preferred != null && servers.Contains(preferred)
            ? servers.Where(s => s != preferred).Prepend(preferred)
            : servers;
        Exception? error = null;
        foreach (var ep in order)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attempt.CancelAfter(AttemptTimeout);
            try { return (await ConnectAsync(ep, attempt.Token).ConfigureAwait(false), ep); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                if (error is not ServerIdentityException) error = e;
            }
        }
        ct.ThrowIfCancellationRequested();
        throw error ?? new IOException("no hay servidores configurados");
    }

    /// <summary>SHA-256 of the certificate against the pinned value; case and ':' separators are ignored.</summary>
    private static bool Matches(X509Certificate? cert, string fingerprint)
    {
        if (cert == null) return false;
        var want = fingerprint.Replace(":", "").Trim();
        var got = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
        return want.Length == got.Length && string.Equals(want, got, StringComparison.OrdinalIgnoreCase);
    }
}
