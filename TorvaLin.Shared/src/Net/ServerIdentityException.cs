using System.Security.Authentication;

namespace TorvaLin.Shared.Net;

/// <summary>The server's certificate does not match the pinned fingerprint.</summary>
public sealed class ServerIdentityException(string message) : AuthenticationException(message);
