namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Tunnel message. Every message has "type".
/// </summary>
public sealed class Msg
{
    public string Type { get; set; } = "";
    public int? Version { get; set; }
    public string? Role { get; set; }

    // Авторизация по лицензии.
    public string? License { get; set; }
    public string? Hwid { get; set; }

    // Пароль: Parts — кусочки, Password — целиком.
    public List<string>? Parts { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// Credits, Cost and FreeAt are nullable like every field here, so one Msg shape serves all
    /// message types and absent fields stay null.
    /// </summary>
    public int? Credits { get; set; }            // остаток у текущего клиента
    public string? Mode { get; set; }
    public int? Cost { get; set; }               // сколько списывает подключение
    public DateTimeOffset? FreeAt { get; set; }
    public bool? MustChangePassword { get; set; }

    // update
    public string? Url { get; set; }

    // license info
    public string? Username { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }

    // rent / release by name
    public string? Target { get; set; }
    public string? Name { get; set; }
    public string? Note { get; set; }

    // USB/IP host
    public string? Host { get; set; }

    // whether the provider accepts
    public bool? Accepting { get; set; }
    public bool? Accept { get; set; }

    // block:true blocks, block:false unblocks
    public bool? Block { get; set; }

    // device and request ids
    public string? DeviceId { get; set; }
    public string? RequestId { get; set; }

    // session / release
    public string? SessionId { get; set; }
    public string? BusId { get; set; }

    // data stream
    public string? Stream { get; set; }

    // timeout
    public int? TimeoutSeconds { get; set; }

    // peer shown to the user
    public PeerInfo? Peer { get; set; }

    /// <summary>
    /// Devices and the other list fields stay null when not sent, which is distinct from an empty
    /// list.
    /// </summary>
    public List<DeviceInfo>? Devices { get; set; }

    // app update: version, language
    public string? AppVersion { get; set; }
    public string? Lang { get; set; }
    public string? LatestVersion { get; set; }
    public string? MinVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>Контакт для жалоб (WhatsApp).</summary>
    public string? Whatsapp { get; set; }
    /// <summary>Страница автора.</summary>
    public string? ProfileUrl { get; set; }

    // timestamp
    public long? Ts { get; set; }

    // text notices
    public string? Text { get; set; }
    public DateTimeOffset? At { get; set; }

    // guide
    public string? Guide { get; set; }

    // seller ratings: stars, session token, optional review
    public int? Stars { get; set; }
    public string? Token { get; set; }
    public string? Review { get; set; }

    // seller profile: rating, status, photo, city, badges
    public double? Rating { get; set; }
    public int? Ratings { get; set; }
    public int? Sessions { get; set; }
    public string? Status { get; set; }
    public string? Photo { get; set; }
    public string? City { get; set; }
    public List<string>? Badges { get; set; }

    // error: {"type":"error","code":"...","message":"..."}
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? Reason { get; set; }
    public bool? Fatal { get; set; }

    // feature flags, for example {"features":["queue"]}
    public List<string>? Features { get; set; }

    // data nodes
    public DataNode? Node { get; set; }

    public List<DataNode>? Nodes { get; set; }

    // latency by node key, ms
    public Dictionary<string, int>? Pings { get; set; }

    // node connection details
    public string? Conn { get; set; }
    public int? Port { get; set; }
    public string? Fingerprint { get; set; }

    // traffic
    public long? Up { get; set; }
    public long? Down { get; set; }

    /// <summary>
    /// Fatal is set only when true, so a non-fatal error carries null instead of false; readers
    /// should treat a missing Fatal as non-fatal.
    /// </summary>
    public static Msg Err(string code, string message, bool fatal = false) =>
        new() { Type = "error", Code = code, Message = message, Fatal = fatal ? true : null };
}

/// <summary>An error with a code (error message of the tunnel protocol).</summary>
public sealed class RemoteException(string code, string message, bool fatal)
    : Exception(message)
{
    /// <summary>
    /// Code and Fatal mirror the Code and Fatal fields of an error Msg.
    /// </summary>
    public string Code { get; } = code;
    public bool Fatal { get; } = fatal;
}
