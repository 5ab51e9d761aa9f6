using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaLin.Shared.Protocol;

/// <summary>Protocolo JSON de una línea por mensaje (TLS ya da el cifrado/autenticidad).</summary>
public static class Proto
{
    public const int Version = 1;
    /// <summary>
    /// 256 KiB per line; both readers reject longer messages.
    /// </summary>
    public const int MaxLine = 256 * 1024;
    public const int MaxChat = 500;

    /// <summary>El servidor sabe pasar identidad y llamada a los nodos de datos.</summary>
    public const string FeatureDataNode = "data_node";

    /// <summary>El link de USB manda la leida en cuanto se mete el movil: el
    /// procedimiento empieza con la lectura ya hecha, en vez de tardar mirando
    /// a este lado. Solo lo anuncian los links nuevos: a los viejos no se les
    /// manda lo que no entienden.</summary>
    public const string FeatureUsbPrefetch = "usb_prefetch";

    /// <summary>
    /// MTK BROM/Preloader: el Harmony hace la espera del preloader como el DCT
    /// (mantiene enganchado el handshake con hs_func=0). Sin esto, el estandar
    /// de la herramienta sigue. Solo los links nuevos lo pueden aceptar.
    /// </summary>
    public const string FeatureMtkHold = "mtk_hold";

    /// <summary>Más de un técnico con el mismo móvil a la vez, cada uno con su
    /// IP y su llamada. El link nuevo no espera dos veces el mismo dato.</summary>
    public const string FeatureMultiSession = "multi_session";

    /// <summary>Más de un usbip contra el mismo link: el móvil que arranca
    /// tiene que llegar aunque el otro siga leyendo.</summary>
    public const string FeatureMuxTunnel = "mux_tunnel";

    /// <summary>Túnel de peticiones largas: una lectura se reabre por su cuenta
    /// en vez de morir cuando el agente contesta sin más datos.</summary>
    public const string FeatureUsbTurbo = "usb_turbo";

    /// <summary>El teléfono comparte su pantalla y el ratón del técnico.</summary>
    public const string FeatureScreen = "screen";

    /// <summary>Control remoto: el técnico envía toques/teclas. Sin este intercambio
    /// explícito el modo control queda desactivado incluso si alguien lo nombra.</summary>
    public const string FeatureScreenControl = "screen_control";

    /// <summary>El teléfono pide compartir su pantalla con el mouse del PC de soporte.</summary>
    public const string DataModeScreen = "screen";

    /// <summary>Sesiones simultaneas por teléfono, por técnico y en total
    /// (técnico+teléfono): el servidor no acepta la 21ª. Reserva del protocolo:
    /// el cliente tiene los mismos números puestos.</summary>
    public const int MaxSessions = 20;

    /// <summary>
    /// Caller decides how this name is used; nothing here refers to it.
    /// </summary>
    public const string MainNode = "NODO-01";

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Cada cuánto manda cada extremo un ping de la conexión de control.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Cada cuánto se mide la calidad del enlace activamente. El extremo que
    /// activa la medición manda un ping con marca de tiempo cada
    /// <see cref="ProbeInterval"/>; mientras mide, ese ping sustituye al
    /// keepalive de <see cref="PingInterval"/>.
    /// </summary>
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    /// <summary>Sin un solo byte en este tiempo la conexión se da por muerta
    /// (el par envía su propio ping cada <see cref="PingInterval"/>).</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(65);
}
