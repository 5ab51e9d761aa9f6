/*
 * Keeps a two-language message catalog, tracks the language in use for the whole process, and
 * turns message keys into finished text. Build runs once, from the static field initializer. It
 * merges the section methods' (key, Spanish, English) tuples into one dictionary and throws on a
 * repeated key. T reads the active language and hands off to For. For picks the Spanish or English
 * column, then fills {name} placeholders from arguments given as alternating names and values,
 * formatting each value with that language's culture. Set is the only writer of the active
 * language and raises Changed after storing it, so listeners can redraw with the new text. Parse
 * and FromSystem map culture names to Lang.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorvaLin.Shared;

/// <summary>Catálogo de textos del producto — una línea por mensaje, en los dos idiomas del técnico y el cliente.</summary>
public static partial class Text
{
    /// <summary>
    /// Culture names used only by Culture to format placeholder values. If the runtime cannot
    /// supply them, formatting falls back to the invariant culture.
    /// </summary>
    public const string CultureForEs = "es-MX";
    /// <summary>
    /// Paired with CultureForEs: any non-Spanish Lang formats its numbers and dates with this
    /// culture.
    /// </summary>
    public const string CultureForEn = "en-US";

    /// <summary>Tabla de textos. Clave → (español, inglés).</summary>
    static readonly Dictionary<string, (string Es, string En)> Catalog = Build();

    /// <summary>
    /// Process-wide active language. It starts as Spanish until Set is called, and T reads it on
    /// every call.
    /// </summary>
    static Lang _current = Lang.Es;

    /// <summary>
    /// Read-only view of the active language. Changes go through Set, so Changed stays in step with
    /// the value.
    /// </summary>
    public static Lang Current => _current;

    /// <summary>Se dispara al cambiar el idioma activo.</summary>
    public static event Action? Changed;

    /// <summary>Cambia el idioma activo. Solo avisa si de verdad cambia.</summary>
    public static void Set(Lang lang)
    {
        // Setting the same language again returns before anything changes. For example,
        // Set(Lang.Es) while already in Spanish raises no Changed, so listeners do no useless
        // redraw.
        if (_current == lang) return;
        // The value is stored before the event fires, so a handler that reads Current or calls T
        // already sees the new language.
        _current = lang;
        // With no subscribers the null-conditional call does nothing. Handlers run synchronously
        // on the caller's thread. If one throws, the exception leaves Set with _current already
        // switched.
        Changed?.Invoke();
    }

    /// <summary>"es", "es-MX", "ES-es"… → Español; cualquier otra cosa → English.</summary>
    public static Lang Parse(string? code)
    {
        // A null code stays null. Anything else is trimmed and lower-cased with invariant rules,
        // so "  ES-es " becomes "es-es" before the checks below.
        var c = code?.Trim().ToLowerInvariant();
        // Null, empty or whitespace-only input counts as Spanish, because trimming turns "   "
        // into an empty string.
        if (string.IsNullOrEmpty(c)) return Lang.Es;
        // Only an exact "es", or a prefix "es-" or "es_", gives Spanish. Examples: "es_MX" is
        // Spanish, while "en-US", "est" and "spanish" all fall through to English.
        return c == "es" || c.StartsWith("es-", StringComparison.Ordinal) ||
               c.StartsWith("es_", StringComparison.Ordinal) ? Lang.Es : Lang.En;
    }

    /// <summary>Idioma inicial: el del sistema.</summary>
    public static Lang FromSystem() => Parse(CultureInfo.CurrentUICulture.Name);

    /// <summary>
    /// Two-letter code for a Lang. Any value other than Lang.Es reports "en", matching how For
    /// treats any value other than Lang.En as Spanish only for the two defined members.
    /// </summary>
    public static string Code(Lang lang) => lang == Lang.Es ? "es" : "en";
    /// <summary>
    /// Each language's name written in that language, so a user can recognise their own option in a
    /// language switch whatever language is active.
    /// </summary>
    public static string Native(Lang lang) => lang == Lang.Es ? "Español" : "English";
    /// <summary>
    /// Swaps between the two languages. Any value other than Lang.Es yields Spanish.
    /// </summary>
    public static Lang Other(Lang lang) => lang == Lang.Es ? Lang.En : Lang.Es;

    /// <summary>
    /// Resolves the culture For uses to turn placeholder values into text, chosen by the requested
    /// language rather than the active one.
    /// </summary>
    public static CultureInfo Culture(Lang lang)
    {
        // GetCultureInfo throws CultureNotFoundException when the runtime has no data for the
        // name. Catching it keeps message formatting working with invariant rules instead of
        // failing the lookup.
        try { return CultureInfo.GetCultureInfo(lang == Lang.Es ? CultureForEs : CultureForEn); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>
    /// Texto traducido al idioma activo. Los argumentos se meten donde vaya {nombre}
    /// y salen ya dichos en ESE idioma, así que no hay mensajes armados concatenando
    /// trozos traducidos (eso no lo ordena un verbo ni el género de un sustantivo).
    /// Una clave que no está en el catálogo sale igual, y bien visible: el texto que
    /// falta se encuentra probando la propia app, no leyéndola.
    /// </summary>
    public static string T(string key, params object?[] args) => For(_current, key, args);

    /// <summary>Texto en un idioma concreto (fondos, que no llevan el idioma de la interfaz).</summary>
    public static string For(Lang lang, string key, params object?[] args)
    {
        // An unknown key comes back unchanged and its arguments are ignored. For example,
        // For(Lang.En, "x.unknown", "n", 1) returns "x.unknown", which makes a missing entry
        // visible on screen.
        if (!Catalog.TryGetValue(key, out var pair)) return key;
        // Lang.En reads the English column and every other value reads the Spanish one.
        var s = lang == Lang.En ? pair.En : pair.Es;
        // With no arguments the template is returned as stored, so any {name} placeholder in it
        // stays literal.
        if (args.Length == 0) return s;
        // The culture is looked up only when there is something to format, and it follows lang. A
        // background message built in English therefore gets English number formatting even while
        // the interface is in Spanish.
        var cul = Culture(lang);
        // Arguments are read in pairs: a placeholder name, then its value. With an odd count the
        // last name has no value and is skipped, because the loop needs i + 1 inside the array.
        // Each Replace swaps every occurrence of "{name}". A placeholder with no matching pair
        // stays literal. Example: For(Lang.En, "a.file.in", "name", "log.txt", "size", "2 KB")
        // gives "Your technician sent you log.txt (2 KB).". A null value becomes an empty string
        // through Convert.ToString.
        for (var i = 0; i + 1 < args.Length; i += 2)
            s = s.Replace("{" + args[i] + "}", Convert.ToString(args[i + 1], cul));
        // The result is a new string. The catalog entry itself is never modified, since strings
        // are immutable and Replace returns copies.
        return s;
    }

    /// <summary>Indica si el catálogo conoce la clave.</summary>
    public static bool Has(string key) => Catalog.ContainsKey(key);

    /// <summary>Pares clave → (es, en) del catálogo entero.</summary>
    public static IReadOnlyDictionary<string, (string Es, string En)> All => Catalog;

    /// <summary>Construye el catálogo juntando las secciones, con validación de colisiones: dos secciones con la misma clave serían dos entradas en el mismo diccionario, y el segundo caso se truncaría en silencio.</summary>
    private static Dictionary<string, (string Es, string En)> Build()
    {
        // The sections are read in this order. When two share a key, the one listed earlier is
        // stored and the later one triggers the exception. Each section method returns a fresh
        // array, so nothing is shared between calls.
        var sections = new IEnumerable<(string Key, string Es, string En)>[]
        {
            Common(), Customer(), Modes(), GuideTexts(), Server(), Technician(), Agent(), Site(), NewsTexts(),
        };
        // Ordinal comparison makes keys case-sensitive and culture-independent: "a.connecting" and
        // "A.connecting" are different keys, and lookups behave the same under any system culture.
        var set = new Dictionary<string, (string Es, string En)>(StringComparer.Ordinal);
        // TryAdd returns false for a key already present, and the exception names that key. Build
        // runs from the static initializer of Catalog. A repeated key therefore surfaces as a
        // TypeInitializationException the first time any member of Text is used, and the type
        // stays unusable for the rest of the process.
        foreach (var section in sections)
            foreach (var (key, es, en) in section)
                if (!set.TryAdd(key, (es, en)))
                    throw new InvalidOperationException("Clave de texto repetida: " + key);
        // The same dictionary instance becomes Catalog and is later exposed by All. All only
        // narrows its static type to read-only, and nothing in Text writes to it after Build
        // returns.
        return set;
    }

    /// <summary>
    /// Messages for the customer-side program, keyed with the "a." prefix. The tuples are
    /// positional (key, Spanish, English), so swapping the two texts would show the wrong language
    /// without Build noticing. A placeholder must appear under the same name in both columns,
    /// because one argument list serves either language. The names here include {user}, {device},
    /// {product}, {windows}, {build}, {need}, {release}, {version}, {node}, {name}, {size},
    /// {count}, {code} and {log}. Some entries, such as the Windows requirement texts, are complete
    /// phrases meant to be passed as another message's value. Each language then stays grammatical
    /// without joining translated fragments.
    /// </summary>
    private static IEnumerable<(string Key, string Es, string En)> Agent() => new (string, string, string)[]
    {
        ("a.connecting", "Conectando con @{user}…", "Connecting to @{user}…"),
        ("a.waiting", "Esperando que @{user} acepte la conexión…", "Waiting for @{user} to accept the connection…"),
        ("a.connected", "Conectado con @{user}.", "Connected to @{user}."),
        ("a.newversion", "Hay una versión nueva de TorvaLin (v{version}). Puedes actualizar al terminar.",
            "A new version of TorvaLin is available (v{version}). You can update when you finish."),
        ("a.lost", "Se perdió la conexión con el servidor.", "The connection to the server was lost."),
        ("a.servererror", "El servidor tuvo un problema. Pulsa REINTENTAR CONEXIÓN; si sigue igual, avisa a tu técnico.",
            "The server had a problem. Press RETRY CONNECTION; if it keeps happening, tell your technician."),
        ("a.noconnect", "No se pudo conectar. Revisa tu internet y pulsa REINTENTAR CONEXIÓN. Si sigue igual, avisa a tu técnico.",
            "Could not connect. Check your internet and press RETRY CONNECTION. If it keeps happening, tell your technician."),
        ("a.youended", "La terminaste tú.", "You ended it."),
        ("a.youended.log", "Terminaste la sesión.", "You ended the session."),
        ("a.cancelled", "Cancelaste la conexión.", "You cancelled the connection."),
        ("a.released", "Tus USB volvieron a tu PC y ya no queda nada compartido. Ya puedes desconectar tu teléfono.",
            "Your USB devices are back on your PC and nothing is shared anymore. You can unplug your phone now."),
        ("a.cantrate", "Esta sesión no se puede calificar.", "This session cannot be rated."),
        ("a.held", "{device} quedó retenido en esta PC hasta que tu técnico lo use. No lo desconectes.",
            "{device} is held on this PC until your technician uses it. Don't unplug it."),
        ("a.inuse", "Tu técnico está usando {device}. No lo desconectes hasta que te avise.",
            "Your technician is using {device}. Don't unplug it until they tell you."),
        ("a.freed", "Tu técnico liberó {device}.", "Your technician released {device}."),
        ("a.phoneshared", "Tu técnico ya puede usar {device} durante esta sesión.",
            "Your technician can now use {device} during this session."),
        ("a.request", "Tu técnico pide usar {device}. Responde PERMITIR o NO.",
            "Your technician asks to use {device}. Answer ALLOW or NO."),
        ("a.request.allowed", "Permitiste usar {device} durante esta sesión.",
            "You allowed {device} for this session."),
        ("a.request.denied", "No permitiste usar {device}.", "You did not allow {device}."),
        ("a.captured", "{device} quedó reservado para tu técnico: mientras dure la sesión, esta PC no lo usa.",
            "{device} is now reserved for your technician: this PC won't use it during the session."),
        ("a.capturefail", "Esta PC no pudo reservar {device} para tu técnico. Si tu técnico no lo puede usar, desconéctalo y vuelve a conectarlo.",
            "This PC could not reserve {device} for your technician. If your technician can't use it, unplug it and plug it back in."),
        ("a.phonefreed", "Se liberó el teléfono para que tu técnico pueda usarlo.",
            "The phone was released so your technician can use it."),
        ("a.prepfail", "No se pudo preparar {device} para tu técnico. Desconéctalo y vuelve a conectarlo.",
            "Could not prepare {device} for your technician. Unplug it and plug it back in."),
        ("a.portfail", "No se pudo preparar un USB para tu técnico. Si tu técnico no lo ve, reinicia la PC.",
            "A USB device could not be prepared for your technician. If your technician can't see it, restart the PC."),
        ("a.unsharefail", "Un USB no pudo volver a tu PC. Vuelve solo al reiniciar la PC.",
            "A USB device could not return to your PC. It comes back by itself when you restart the PC."),
        ("a.gone", "{device} ya no está conectado: tu técnico puede volver a pedirlo cuando lo conectes.",
            "{device} is no longer connected: your technician can ask for it again once you plug it in."),
        ("a.motorfail", "El Motor USB de esta PC no respondió y tu técnico no pudo usar el dispositivo. Si se repite, reinicia la PC.",
            "This PC's USB Engine did not respond and your technician could not use the device. If it happens again, restart the PC."),
        ("a.devicefallback", "Dispositivo USB", "USB device"),
        ("a.blocked.port", "Se bloqueó una petición de un USB que no estás compartiendo.",
            "A request for a USB device you are not sharing was blocked."),
        ("a.blocked.device", "Se bloqueó el uso de un dispositivo que no compartiste.",
            "Use of a device you did not share was blocked."),
        ("a.blocked.other", "Se bloqueó un intento de usar un dispositivo que no compartiste.",
            "An attempt to use a device you did not share was blocked."),
        ("a.identity", "{node} no es el servidor esperado: su certificado no coincide.",
            "{node} is not the expected server: its certificate does not match."),
        ("a.probe.fail", "No se pudo llegar al servidor. Revisa tu conexión a internet.",
            "Could not reach the server. Check your internet connection."),
        ("a.rate.ok", "¡Gracias por calificar!", "Thanks for your rating!"),
        ("a.rate.fail", "No se pudo enviar la calificación.", "The rating could not be sent."),
        ("a.rate.net", "No se pudo enviar la calificación. Revisa tu internet e inténtalo de nuevo.",
            "The rating could not be sent. Check your internet and try again."),
        ("a.update.later", "No se pudo descargar ahora. Inténtalo en unos minutos.",
            "Could not download right now. Try again in a few minutes."),
        ("a.update.corrupt", "La descarga llegó incompleta o dañada. Inténtalo de nuevo.",
            "The download arrived incomplete or damaged. Try again."),
        ("a.win.need.tech", "Windows 10 versión 1903 o más nuevo (o Windows 11)",
            "Windows 10 version 1903 or newer (or Windows 11)"),
        ("a.win.need.tech.arm", "Windows 11", "Windows 11"),
        ("a.win.need.customer", "Windows 10 versión 1809 o más nuevo (o Windows 11)",
            "Windows 10 version 1809 or newer (or Windows 11)"),
        ("a.win.old.tech", "Esta PC tiene {windows}, compilación {build}, y el {product} necesita {need}. Actualiza Windows con Windows Update o usa otra PC.",
            "This PC has {windows}, build {build}, and the {product} needs {need}. Update Windows with Windows Update or use another PC."),
        ("a.win.old.customer", "Esta PC tiene {windows}, demasiado antiguo para TorvaLin (necesita {need}). Actualízala con Windows Update o usa otra PC.",
            "This PC has {windows}, which is too old for TorvaLin (it needs {need}). Update it with Windows Update or use another PC."),
        ("a.win.before10", "una versión de Windows anterior a Windows 10 ({version})",
            "a version of Windows older than Windows 10 ({version})"),
        ("a.win.10", "Windows 10 versión {release}", "Windows 10 version {release}"),
        ("a.win.10.server2016", "Windows 10 versión 1607 (o Windows Server 2016)",
            "Windows 10 version 1607 (or Windows Server 2016)"),
        ("a.win.10.server2019", "Windows 10 versión 1809 (o Windows Server 2019)",
            "Windows 10 version 1809 (or Windows Server 2019)"),
        ("a.install.customer", "Instalando el {product}… (solo esta vez)", "Installing the {product}… (only this once)"),
        ("a.remove.customer", "Quitando el {product} de esta PC…", "Removing the {product} from this PC…"),
        ("a.remove.customer.fail", "No se pudo quitar el {product}.", "The {product} could not be removed."),
        ("a.install.customer.fail", "La instalación del {product} no terminó. Reinicia la PC y pulsa CONECTAR otra vez. Si sigue igual, avisa a tu técnico.",
            "The {product} installation did not finish. Restart the PC and press CONNECT again. If it keeps happening, tell your technician."),
        ("a.install.tech", "Instalando el {product}… acepta el permiso de Windows.", "Installing the {product}… accept the Windows permission prompt."),
        ("a.install.nostart", "No se pudo iniciar la instalación.", "The installation could not be started."),
        ("a.install.denied", "Se canceló el permiso de Windows. Pulsa INSTALAR otra vez y acepta.",
            "The Windows permission prompt was cancelled. Press INSTALL again and accept."),
        ("a.install.timeout", "La instalación tardó demasiado. Reinicia la PC y pulsa INSTALAR otra vez.",
            "The installation took too long. Restart the PC and press INSTALL again."),
        ("a.install.oldwin", "Esta versión de Windows es muy antigua para el {product}: necesita Windows 10 versión 1903 o más nuevo (o Windows 11). Actualiza Windows o usa otra PC.",
            "This version of Windows is too old for the {product}: it needs Windows 10 version 1903 or newer (or Windows 11). Update Windows or use another PC."),
        ("a.install.code", "La instalación no terminó (código {code}). Detalle para soporte: {log}",
            "The installation did not finish (code {code}). Details for support: {log}"),
        ("a.install.noarm", "Esta versión de TorvaLin no trae el {product} para equipos ARM.", "This version of TorvaLin does not include the {product} for ARM devices."),
        ("a.install.missing", "Esta versión de TorvaLin no trae el {product}. Vuelve a descargarlo desde el sitio de TorvaLin o desde el enlace de tu técnico.",
            "This version of TorvaLin does not include the {product}. Download it again from the TorvaLin website or your technician's link."),
        ("a.screen.asked", "Tu técnico pide ver tu pantalla. Responde PERMITIR o NO.",
            "Your technician asks to see your screen. Answer ALLOW or NO."),
        ("a.screen.allowed", "Permitiste que tu técnico vea tu pantalla.", "You allowed your technician to see your screen."),
        ("a.screen.denied", "No permitiste que vea tu pantalla.", "You did not allow your screen to be seen."),
        ("a.screen.stopped.you", "Dejaste de compartir tu pantalla.", "You stopped sharing your screen."),
        ("a.screen.stopped.tech", "Tu técnico dejó de ver tu pantalla.", "Your technician stopped viewing your screen."),
        ("a.control.asked", "Tu técnico pide usar tu ratón y tu teclado. Responde PERMITIR o NO.",
            "Your technician asks to use your mouse and keyboard. Answer ALLOW or NO."),
        ("a.control.allowed", "Permitiste que tu técnico use tu ratón y tu teclado.",
            "You allowed your technician to use your mouse and keyboard."),
        ("a.control.denied", "No permitiste el control de tu PC.", "You did not allow control of your PC."),
        ("a.control.stopped", "Tu técnico ya no controla tu PC.", "Your technician no longer controls your PC."),
        ("a.screen.asked.both", "Tu técnico pide ver y controlar tu pantalla. Responde PERMITIR o NO.",
            "Your technician asks to see and control your screen. Answer ALLOW or NO."),
        ("a.screen.allowed.both", "Permitiste que tu técnico vea y controle tu pantalla.",
            "You allowed your technician to see and control your screen."),
        ("a.screen.action.devmgr", "Tu técnico abrió el Administrador de dispositivos de Windows.",
            "Your technician opened the Windows Device Manager."),
        ("a.clip.on", "Mientras dure el control, lo que copien tu técnico o tú (texto, imágenes y archivos) se puede pegar en la otra PC.",
            "While control lasts, what you or your technician copy (text, images and files) can be pasted on the other PC."),
        ("a.clip.text.in", "Tu técnico pasó un texto copiado a tu PC.", "Your technician passed copied text to your PC."),
        ("a.clip.text.out", "Un texto que copiaste pasó a la PC de tu técnico.", "Text you copied was passed to your technician's PC."),
        ("a.clip.image.in", "Tu técnico pasó una imagen copiada a tu PC.", "Your technician passed a copied image to your PC."),
        ("a.clip.image.out", "Una imagen que copiaste pasó a la PC de tu técnico.", "An image you copied was passed to your technician's PC."),
        ("a.file.in", "Tu técnico te envió {name} ({size}).", "Your technician sent you {name} ({size})."),
        ("a.file.in.many", "Tu técnico te envió {count} archivos ({size}).", "Your technician sent you {count} files ({size})."),
        ("a.file.in.failed", "No se pudo recibir {name}.", "{name} could not be received."),
        ("a.file.out", "Tu técnico recibió {name} ({size}) de tu PC.",
            "Your technician received {name} ({size}) from your PC."),
        ("a.file.out.many", "Tu técnico recibió {count} archivos ({size}) de tu PC.",
            "Your technician received {count} files ({size}) from your PC."),
        ("a.file.out.failed", "No se pudo enviar {name} a tu técnico.", "{name} could not be sent to your technician."),
        ("a.file.folder", "Lo que te envió tu técnico está en Descargas › TorvaLin.",
            "What your technician sent is in Downloads › TorvaLin."),
        ("a.file.pasted", "Tu técnico pegó {name} en tu PC.", "Your technician pasted {name} on your PC."),
        ("a.file.cancelled", "Se canceló la copia de archivos.", "The file copy was cancelled."),
        ("a.file.nospace", "No hay espacio en tu disco para lo que quiere enviarte tu técnico.",
            "There is not enough space on your disk for what your technician wants to send you."),
        ("a.file.paused", "La copia de archivos espera mientras tu técnico trabaja con tu teléfono.",
            "The file copy waits while your technician works on your phone."),
        ("a.file.resumed", "La copia de archivos continúa.", "The file copy continues."),
    };

    /// <summary>
    /// Texts shared by several screens: buttons, the language menu, connection and USB meters,
    /// signal quality labels, chat, rating, crash reports and the about and legal-notice panel. The
    /// prefixes are common., meter., link., chat., rating., crash. and about. Entries whose text is
    /// identical in both languages, like "{h} h {m} min", still need both columns, because For
    /// always picks one of the two. Embedded "\n" characters give line breaks inside tooltips and
    /// the crash report. The about.copy entries carry third-party notices.
    /// </summary>
    private static IEnumerable<(string Key, string Es, string En)> Common() => new (string, string, string)[]
    {
        // Botones y menú de idioma
        ("common.close", "CERRAR", "CLOSE"),
        ("common.close.tip", "Cerrar", "Close"),
        ("common.cancel", "CANCELAR", "CANCEL"),
        ("common.minimize", "Minimizar", "Minimize"),
        ("common.maximize", "Maximizar", "Maximize"),
        ("common.about.tip", "Acerca de y avisos legales", "About and legal notices"),
        ("common.lang.tip", "Cambiar el idioma", "Change the language"),
        ("common.lang.switched", "Idioma: español.", "Language: English."),
        ("common.product", "Motor USB Dralavik", "Dralavik USB Engine"),
        ("common.motor", "Motor USB", "USB Engine"),
        ("common.motor.footer", "Motor USB ›", "USB Engine ›"),
        ("common.duration.h", "{h} h {m} min", "{h} h {m} min"),
        // Medidores (conexión y USB)
        ("meter.signal", "SEÑAL CON EL SERVIDOR", "SIGNAL TO THE SERVER"),
        ("meter.usb", "USB ·", "USB ·"),
        ("meter.nothing", "NADA EN USO", "NOTHING IN USE"),
        ("meter.nothing.mounted", "NADA MONTADO", "NOTHING MOUNTED"),
        ("meter.transferring", "TRANSFIRIENDO", "TRANSFERRING"),
        ("meter.idle", "EN REPOSO", "IDLE"),
        ("meter.tip.latency", "Tiempo de respuesta del servidor: {ms} ms · variación ±{jitter} ms · sin respuesta: {loss} %.\nCon menos de 80 ms el USB responde como si estuviera conectado ahí mismo.",
            "Server response time: {ms} ms · variation ±{jitter} ms · no response: {loss} %.\nUnder 80 ms the USB device responds as if it were plugged in right there."),
        ("meter.tip.measuring", "Midiendo la conexión con el servidor…", "Measuring the connection to the server…"),
        ("meter.tip.nosignal", "El servidor dejó de responder. Revisa tu internet; el programa se reconecta solo.",
            "The server stopped responding. Check your internet; the program reconnects by itself."),
        ("meter.tip.nolatency", "El servidor no mide el tiempo de respuesta.", "The server does not report its response time."),
        ("link.nodata", "SIN DATOS", "NO DATA"),
        ("link.measuring", "MIDIENDO…", "MEASURING…"),
        ("link.nosignal", "SIN SEÑAL", "NO SIGNAL"),
        ("link.excellent", "EXCELENTE", "EXCELLENT"),
        ("link.good", "BUENA", "GOOD"),
        ("link.fair", "REGULAR", "FAIR"),
        ("link.weak", "DÉBIL", "WEAK"),
        // Chat con el técnico
        ("chat.send.tip", "Enviar (Enter)", "Send (Enter)"),
        ("chat.placeholder", "Escribe un mensaje…", "Type a message…"),
        ("chat.nosession", "No hay una sesión activa: el mensaje no se envió.", "There is no active session: the message was not sent."),
        ("chat.wait", "Espera un momento.", "Please wait a moment."),
        // Calificación
        ("rating.name", "Calificación de 1 a 5 estrellas", "Rating from 1 to 5 stars"),
        // Error inesperado
        ("crash.details", "Ocurrió un error inesperado y se guardó en:\n{path}\n\n{error}",
            "An unexpected error occurred and was saved to:\n{path}\n\n{error}"),
        ("crash.simple", "TorvaLin tuvo un error inesperado. Se guardó un informe para tu técnico. Si algo deja de responder, cierra y vuelve a abrir el programa.",
            "TorvaLin ran into an unexpected error. A report was saved for your technician. If something stops responding, close and reopen the program."),
        // Acerca de y avisos legales
        ("about.title", "Acerca de TorvaLin", "About TorvaLin"),
        ("about.role", "ACERCA DE", "ABOUT"),
        ("about.version", "versión", "version"),
        ("about.build", "compilación {commit}", "build {commit}"),
        ("about.build.local", "compilación local", "local build"),
        ("about.tagline", "Soporte USB remoto para técnicos de celulares.", "Remote USB support for phone repair technicians."),
        ("about.legal", "AVISOS LEGALES", "LEGAL NOTICES"),
        ("about.legal.intro", "TorvaLin incluye este software de terceros, cada uno con su propia licencia:",
            "TorvaLin includes this third-party software, each with its own license:"),
        ("about.source", "› CÓDIGO FUENTE", "› SOURCE CODE"),
        ("about.license.show", "› VER LICENCIA", "› VIEW LICENSE"),
        ("about.license.hide", "› OCULTAR LICENCIA", "› HIDE LICENSE"),
        ("about.use.customer", "Base del {product} en la PC del cliente", "Basis of the {product} on the customer's PC"),
        ("about.use.customer.session", "{product} de las sesiones en la PC del cliente", "{product} for sessions on the customer's PC"),
        ("about.copy.usbipd.mod", "Copyright © 2020 Tomás Ferrer y colaboradores; cambio de Dralavik: un dispositivo ya reservado se entrega sin desconectarlo y reconectarlo al montarlo. Su código y el cambio están en el enlace.",
            "Copyright © 2020 Tomás Ferrer and contributors; change by Dralavik: a device that is already reserved is handed over without unplugging and replugging it when mounted. Its source code and the change are at the link."),
        ("about.use.tech", "Base del {product} en la PC del técnico", "Basis of the {product} on the technician's PC"),
        ("about.use.font", "Tipografía de la interfaz", "Interface typeface"),
        ("about.copy.usbipd", "Copyright © 2020 Tomás Ferrer y colaboradores. Se incluye su instalador sin modificar.",
            "Copyright © 2020 Tomás Ferrer and contributors. Its installer is included unmodified."),
        ("about.copy.usbipwin2", "Copyright © 2021-2026, Iván Morales <ivan.morales@mail.example>. Se incluye su instalador sin modificar.",
            "Copyright © 2021-2026, Iván Morales <ivan.morales@mail.example>. Its installer is included unmodified."),
        ("about.copy.rajdhani", "Copyright © 2014, Indian Type Foundry (info@indiantypefoundry.com).",
            "Copyright © 2014, Indian Type Foundry (info@indiantypefoundry.com)."),
        ("about.copy.sharetech", "Copyright © 2012, Carrois Type Design, Pedro Salas, con el nombre reservado «Share».",
            "Copyright © 2012, Carrois Type Design, Pedro Salas, with Reserved Font Name “Share”."),
    };
}
