/*
 * Plain mutable holder for session data: token, Username, Login, Hwid string and optional expiry.
 */
namespace TorvaLin.Technician.Services;

public sealed class SessionCache
{
    public string Token { get; set; } = "";
    public string Username { get; set; } = "";
    public string Login { get; set; } = "";
    public string Hwid { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
}
