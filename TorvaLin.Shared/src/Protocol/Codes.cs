namespace TorvaLin.Shared.Protocol;

/// <summary>Códigos de error del protocolo.</summary>
public static class Codes
{
    public const string Ok = "ok";
    public const string InvalidKey = "invalid_key";
    public const string Expired = "expired";
    public const string HwidMismatch = "hwid_mismatch";
    public const string Revoked = "revoked";
    public const string AlreadyUsed = "already_used";
    public const string UsernameTaken = "username_taken";
    public const string UsernameInvalid = "username_invalid";
    public const string NotFound = "not_found";
    public const string Offline = "offline";
    public const string Busy = "busy";
    public const string NotAccepting = "not_accepting";
    public const string Rejected = "rejected";
    public const string Timeout = "timeout";
    /// <summary>
    /// The wire values are the contract: renaming a constant is safe, changing its string is not.
    /// </summary>
    public const string Version = "version";
    public const string RateLimited = "rate_limited";
    public const string TooSoon = "too_soon";
    /// <summary>En espera (gracia): el acceso está abierto pero hoy no se le atiende.</summary>
    public const string Paused = "paused";
    /// <summary>Bloqueado por el técnico que lo abrió: solo él puede llegar.</summary>
    public const string Blocked = "blocked";
    /// <summary>Sin permiso: cuenta inhabilitada, licencia de otro HWID o lista de acceso.</summary>
    public const string NotAllowed = "not_allowed";
    /// <summary>Desconectado por instrucción del administrador de nodos.</summary>
    public const string Kicked = "kicked";

    // Errores del hello y de la cuenta
    public const string BadRequest = "bad_request";
    /// <summary>
    /// ExpectAsync uses this same string as the fallback when an error message lacks a code.
    /// </summary>
    public const string ServerError = "server_error";
    public const string BadCredentials = "bad_credentials";
    public const string Suspended = "suspended";
    public const string TokenInvalid = "token_invalid";

    /// <summary>
    /// Códigos de cuenta/licencia del panel de un nodo → principal: son los que
    /// explican un "no acepta conexiones" para volver a pedir la llamada al
    /// principal (renueva o da de alta la licencia y vuelve a avisar).
    /// </summary>
    public static bool IsAccountError(string code) => code is
        InvalidKey or Expired or Revoked or HwidMismatch or TokenInvalid or Suspended or BadCredentials;
}
