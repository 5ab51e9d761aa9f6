using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaLin.Shared.Protocol;

/// <summary>
/// WebSocket role the client announces on connect.
/// </summary>
public static class Role
{
    /// <summary>
    /// Role strings are matched exactly against what the client announces, so renaming one breaks
    /// every peer still sending the old value.
    /// </summary>
    public const string Tech = "tech";
    /// <summary>
    /// Each role pairs with a "-data" role so a connection can carry bulk traffic beside its
    /// control socket.
    /// </summary>
    public const string TechData = "tech-data";
    public const string Customer = "customer";
    public const string CustomerData = "customer-data"; // customer file-transfer socket
    // A forwarding node: sits between client and server and only relays bytes.
    public const string Node = "node";
}

/// <summary>
/// Message discriminators, kept readable in logs.
/// </summary>
public static class MsgType
{
    // ---- Support control channel.
    public const string Hello = "hello";
    /// <summary>
    /// Discriminators travel on the wire and stay readable in logs; changing a value is a protocol
    /// break, not a rename.
    /// </summary>
    public const string Welcome = "welcome";
    public const string Error = "error";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Notice = "notice";
    public const string Ok = "ok";

    // auth / identity
    public const string Login = "login";
    /// <summary>
    /// Login carries the request and LoginResult the reply; other auth messages keep this separate
    /// request and result naming.
    /// </summary>
    public const string LoginResult = "login_result";
    public const string Rebind = "rebind";
    public const string AccountLink = "account_link";
    public const string Logout = "logout";
    public const string Activate = "activate";
    public const string Renew = "renew";
    public const string Release = "release";
    public const string SetLang = "set_lang";
    public const string SetAccepting = "set_accepting";

    // the classic request / answer / session dialog
    public const string Request = "request";
    public const string RequestCancelled = "request_cancelled";
    public const string Answer = "answer";
    public const string Waiting = "waiting";
    public const string SessionStarted = "session_started";
    public const string SessionEnded = "session_ended";
    /// <summary>
    /// EndSession asks for an end, while SessionEnded reports that one happened.
    /// </summary>
    public const string EndSession = "end_session";

    public const string Devices = "devices";
    public const string Open = "open";
    public const string Chat = "chat";
    public const string Guide = "guide";
    public const string DeviceRequest = "device_request";
    public const string DeviceAnswer = "device_answer";
    public const string ScreenRequest = "screen_request";
    public const string ScreenAnswer = "screen_answer";
    public const string ScreenStop = "screen_stop";
    public const string Rate = "rate";
    public const string RateResult = "rate_result";
    public const string Rated = "rated";

    // ---- chain mode: the tech's node cascade and the ring that carries the session.
    public const string Probe = "probe";
    public const string Nodes = "nodes";
    public const string NodePings = "node_pings";
    public const string SessionNode = "session_node";
    public const string NodeTech = "node_tech";
    public const string NodeAccept = "node_accept";
    public const string NodeRefuse = "node_refuse";
    public const string NodeClose = "node_close";
    public const string NodeBytes = "node_bytes";
    public const string TechCard = "tech_card";
    public const string TechCardResult = "tech_card_result";
}
