/*
 * Holds four bilingual string tables for the shared static class Text: on-screen guides for
 * putting a phone into each connection mode, names for detected device modes, the "what's new"
 * window, and messages about sessions, accounts and connection attempts. Each table is a private
 * static method in this part of the partial class, so only code in the other parts of Text can
 * reach it. Each method returns an array of (key, Spanish, English) tuples, and the key is the
 * only identifier a row has. The key prefixes differ between the tables ("guide.", "mode.", "n.",
 * and "srv." or "end."), so combining the four lists cannot produce a clash between them.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvaLin.Shared
{
    /// <summary>Todo el texto en los dos idiomas: {clave, español, inglés}.</summary>
    public static partial class Text
    {
        /// <summary>
        /// Builds a new array on every call, because the expression body runs the array creation
        /// each time; callers that enumerate it repeatedly should keep the result. There are nine
        /// guides, and each has its own block of keys "guide.&lt;id&gt;.": ".title" is the heading,
        /// written in capitals in both languages, ".short" is a sentence-case label, and ".1", ".2"
        /// and so on are the steps in order. Three guides have three steps and the rest have four,
        /// with no gaps in the numbering. Some steps repeat the same wording under different keys:
        /// "guide.conectar.3" and "guide.aceptar-adb.1" are identical, so each guide can be edited
        /// without affecting another.
        /// </summary>
        static IEnumerable<(string K, string ES, string EN)> GuideTexts() => new (string, string, string)[]
        {
            ("guide.conectar.title", "CONECTA TU TELÉFONO", "CONNECT YOUR PHONE"),
            ("guide.conectar.short", "Conectar el teléfono", "Connect the phone"),
            ("guide.conectar.1", "Usa un cable USB en buen estado (de preferencia el original).", "Use a USB cable in good condition (preferably the original one)."),
            ("guide.conectar.2", "Conéctalo directo a la PC, sin hubs ni extensiones.", "Plug it straight into the PC, without hubs or extension cables."),
            ("guide.conectar.3", "Desbloquea la pantalla del teléfono y déjala encendida.", "Unlock the phone's screen and keep it on."),
            ("guide.depuracion.title", "ACTIVA LA DEPURACIÓN USB", "TURN ON USB DEBUGGING"),
            ("guide.depuracion.short", "Activar la depuración USB", "Turn on USB debugging"),
            ("guide.depuracion.1", "Abre Ajustes › Acerca del teléfono y toca 7 veces «Número de compilación» (si pide tu PIN, escríbelo).", "Open Settings › About phone and tap “Build number” 7 times (if it asks for your PIN, enter it)."),
            ("guide.depuracion.2", "Entra a «Opciones de desarrollador» (en Ajustes › Sistema o Ajustes adicionales).", "Go to “Developer options” (in Settings › System or Additional settings)."),
            ("guide.depuracion.3", "Activa «Depuración USB».", "Turn on “USB debugging”."),
            ("guide.depuracion.4", "Conecta el cable y, en el teléfono, toca «Permitir» (marca «Permitir siempre»).", "Plug in the cable and, on the phone, tap “Allow” (check “Always allow”)."),
            ("guide.aceptar-adb.title", "ACEPTA EN TU TELÉFONO", "ACCEPT ON YOUR PHONE"),
            ("guide.aceptar-adb.short", "Aceptar la depuración", "Accept USB debugging"),
            ("guide.aceptar-adb.1", "Desbloquea la pantalla del teléfono y déjala encendida.", "Unlock the phone's screen and keep it on."),
            ("guide.aceptar-adb.2", "Cuando aparezca «¿Permitir depuración USB?», marca «Permitir siempre» y toca «Permitir».", "When “Allow USB debugging?” appears, check “Always allow” and tap “Allow”."),
            ("guide.aceptar-adb.3", "¿No aparece? Espera unos segundos; si sigue sin salir, desconecta el cable y vuelve a conectarlo.", "Not showing? Wait a few seconds; if it still doesn't appear, unplug the cable and plug it back in."),
            ("guide.fastboot.title", "PON EL TELÉFONO EN FASTBOOT", "PUT THE PHONE IN FASTBOOT"),
            ("guide.fastboot.short", "Modo Fastboot", "Fastboot mode"),
            ("guide.fastboot.1", "Apaga el teléfono por completo.", "Turn the phone off completely."),
            ("guide.fastboot.2", "Mantén presionados Bajar volumen y Encendido.", "Press and hold Volume down and Power."),
            ("guide.fastboot.3", "Suelta cuando veas la palabra FASTBOOT o un menú con letras (puede estar en inglés).", "Let go when you see the word FASTBOOT or a text menu."),
            ("guide.fastboot.4", "Conéctalo con el cable.", "Plug it in with the cable."),
            ("guide.download-samsung.title", "MODO DOWNLOAD · SAMSUNG", "DOWNLOAD MODE · SAMSUNG"),
            ("guide.download-samsung.short", "Modo Download (Samsung)", "Download mode (Samsung)"),
            ("guide.download-samsung.1", "Apaga el teléfono por completo.", "Turn the phone off completely."),
            ("guide.download-samsung.2", "Mantén presionados Subir y Bajar volumen y, sin soltar, conecta el cable.", "Press and hold Volume up and Volume down and, without letting go, plug in the cable."),
            ("guide.download-samsung.3", "En la pantalla azul de advertencia, presiona Subir volumen.", "On the blue warning screen, press Volume up."),
            ("guide.brom-mtk.title", "MODO BROM · MEDIATEK", "BROM MODE · MEDIATEK"),
            ("guide.brom-mtk.short", "Modo BROM (MediaTek)", "BROM mode (MediaTek)"),
            ("guide.brom-mtk.1", "Apaga el teléfono por completo.", "Turn the phone off completely."),
            ("guide.brom-mtk.2", "Mantén presionados Subir y Bajar volumen.", "Press and hold Volume up and Volume down."),
            ("guide.brom-mtk.3", "Sin soltar, conecta el cable. La pantalla se queda negra: es normal.", "Without letting go, plug in the cable. The screen stays black: that's normal."),
            ("guide.brom-mtk.4", "Suelta los botones cuando tu técnico te avise.", "Let go of the buttons when your technician tells you."),
            ("guide.edl.title", "MODO EDL · QUALCOMM", "EDL MODE · QUALCOMM"),
            ("guide.edl.short", "Modo EDL (Qualcomm)", "EDL mode (Qualcomm)"),
            ("guide.edl.1", "Apaga el teléfono por completo.", "Turn the phone off completely."),
            ("guide.edl.2", "Mantén presionados Subir y Bajar volumen y, sin soltar, conecta el cable.", "Press and hold Volume up and Volume down and, without letting go, plug in the cable."),
            ("guide.edl.3", "La pantalla se queda negra: es normal. En algunos modelos lo activa tu técnico.", "The screen stays black: that's normal. On some models your technician activates it."),
            ("guide.dfu-iphone.title", "MODO DFU · IPHONE", "DFU MODE · IPHONE"),
            ("guide.dfu-iphone.short", "Modo DFU (iPhone)", "DFU mode (iPhone)"),
            ("guide.dfu-iphone.1", "Conecta el iPhone a la PC. Presiona y suelta Subir volumen; luego, Bajar volumen.", "Connect the iPhone to the PC. Press and release Volume up, then Volume down."),
            ("guide.dfu-iphone.2", "Mantén el botón lateral hasta que la pantalla se ponga negra.", "Hold the side button until the screen goes black."),
            ("guide.dfu-iphone.3", "Sin soltar el lateral, mantén también Bajar volumen durante 5 segundos.", "Without releasing the side button, also hold Volume down for 5 seconds."),
            ("guide.dfu-iphone.4", "Suelta solo el lateral y sigue con Bajar volumen 10 segundos más. Si la pantalla sigue negra, ya está.", "Release only the side button and keep holding Volume down 10 more seconds. If the screen stays black, it's done."),
            ("guide.no-desconectar.title", "NO LO DESCONECTES", "DON'T UNPLUG IT"),
            ("guide.no-desconectar.short", "No desconectar", "Don't unplug"),
            ("guide.no-desconectar.1", "Tu técnico está trabajando en el dispositivo.", "Your technician is working on the device."),
            ("guide.no-desconectar.2", "No desconectes el cable ni presiones botones.", "Don't unplug the cable or press any buttons."),
            ("guide.no-desconectar.3", "No apagues ni suspendas esta PC hasta que tu técnico te avise.", "Don't turn off or put this PC to sleep until your technician tells you."),
        };

        /// <summary>
        /// Maps each device-mode key to a readable name, and, like the other tables, returns a
        /// fresh array on every call. "mode.phone" contains the named placeholder {brand} in both
        /// columns, at the end in Spanish ("Teléfono {brand}") and at the start in English
        /// ("{brand} phone"). A named slot allows the two languages to order the words differently,
        /// which joining strings in a fixed order would not. "mode.phone.android" is the same idea
        /// with the brand already filled in. The three "mode.label.*" rows are short capitalised
        /// category tags, not mode names, and the table has twenty-three rows in all.
        /// </summary>
        static IEnumerable<(string K, string ES, string EN)> Modes() => new (string, string, string)[]
        {
            ("mode.adb", "Depuración USB (ADB)", "USB debugging (ADB)"),
            ("mode.fastboot", "Modo Fastboot", "Fastboot mode"),
            ("mode.edl", "Modo EDL 9008 (Qualcomm)", "EDL 9008 mode (Qualcomm)"),
            ("mode.diag", "Modo diagnóstico (Qualcomm)", "Diagnostic mode (Qualcomm)"),
            ("mode.brom", "Modo BROM (MediaTek)", "BROM mode (MediaTek)"),
            ("mode.preloader", "Modo Preloader (MediaTek)", "Preloader mode (MediaTek)"),
            ("mode.mtkda", "Modo descarga (MediaTek)", "Download mode (MediaTek)"),
            ("mode.meta", "Modo META (MediaTek)", "META mode (MediaTek)"),
            ("mode.samsung", "Modo Download (Samsung)", "Download mode (Samsung)"),
            ("mode.unisoc", "Modo descarga (Unisoc)", "Download mode (Unisoc)"),
            ("mode.dfu", "Modo DFU (iPhone)", "DFU mode (iPhone)"),
            ("mode.recovery", "Modo recuperación (iPhone)", "Recovery mode (iPhone)"),
            ("mode.apple", "iPhone / iPad", "iPhone / iPad"),
            ("mode.mtp", "Archivos (MTP)", "Files (MTP)"),
            ("mode.storage", "Almacenamiento USB", "USB storage"),
            ("mode.serial", "Puerto serie", "Serial port"),
            ("mode.phone", "Teléfono {brand}", "{brand} phone"),
            ("mode.phone.android", "Teléfono Android", "Android phone"),
            ("mode.input", "Teclado o ratón", "Keyboard or mouse"),
            ("mode.usb", "Dispositivo USB", "USB device"),
            ("mode.label.storage", "MEMORIA", "STORAGE"),
            ("mode.label.phone", "TELÉFONO", "PHONE"),
            ("mode.label.input", "ENTRADA", "INPUT"),
        };

        /// <summary>
        /// Supplies the "what's new" window. It starts with the general rows: the heading,
        /// subtitle, version labels, the three change-kind tags ("n.kind.new", "n.kind.improved",
        /// "n.kind.fixed") and the button and tip texts. After them come entries keyed
        /// "n.&lt;number&gt;.&lt;t|c&gt;.&lt;topic&gt;", each with a matching ".title" and ".text".
        /// Judging by their wording, "t" rows speak to the technician and "c" rows to the customer.
        /// "n.datefmt" is a .NET custom date pattern: "d" is the day without a leading zero, "MMMM"
        /// is the full month name, "yyyy" is the four-digit year, and the quoted 'de' is printed
        /// literally. So the Spanish pattern gives "day de month de year" and the English one gives
        /// "month day, year".
        /// </summary>
        static IEnumerable<(string K, string ES, string EN)> NewsTexts() => new (string, string, string)[]
        {
            ("n.title", "NOVEDADES", "WHAT'S NEW"),
            ("n.subtitle", "Esto es lo que cambió en tu programa.", "Here is what changed in your program."),
            ("n.version", "VERSIÓN", "VERSION"),
            ("n.release", "VERSIÓN {version}", "VERSION {version}"),
            ("n.datefmt", "d 'de' MMMM 'de' yyyy", "MMMM d, yyyy"),
            ("n.kind.new", "NUEVO", "NEW"),
            ("n.kind.improved", "MEJORA", "IMPROVED"),
            ("n.kind.fixed", "ARREGLO", "FIXED"),
            ("n.never", "NO VOLVER A MOSTRAR", "DON'T SHOW AGAIN"),
            ("n.never.tip", "No verás más estas novedades. La ventana vuelve cuando una versión nueva traiga cambios.", "You won't see these again. The window comes back when a new version brings changes."),
            ("n.close.tip", "Cerrar por ahora: volverá a salir la próxima vez que abras el programa.", "Close for now: it will show again the next time you open the program."),
            ("n.hint", "Esta ventana sale al abrir el programa mientras no la desactives.", "This window appears when the program opens until you turn it off."),
            // Versión 1.1.14 — pestaña SOPORTE (pantalla, teclas, Administrador de dispositivos).
            ("n.114.t.screen.title", "Ve y controla la PC de tu cliente", "See and control your customer's PC"),
            ("n.114.t.screen.text", "Pantalla nítida, con tu ratón y tu teclado. El cliente lo permite con un solo toque y puede cortarlo cuando quiera.", "A sharp picture, with your mouse and keyboard. The customer allows it with a single tap and can stop it at any time."),
            ("n.114.t.devmgr.title", "Administrador de dispositivos con un clic", "Device Manager in one click"),
            ("n.114.t.devmgr.text", "Un botón en la ventana de pantalla lo abre en la PC del cliente: mira al instante cómo detecta Windows el teléfono.", "A button in the screen window opens it on the customer's PC: see right away how Windows detects the phone."),
            ("n.114.t.keys.title", "Enviar teclas", "Send keys"),
            ("n.114.t.keys.text", "Alt + Tab, la tecla Windows o el Administrador de tareas, desde el menú ENVIAR TECLAS… de la ventana de pantalla.", "Alt + Tab, the Windows key or Task Manager, from the SEND KEYS… menu in the screen window."),
            ("n.114.t.usb.title", "Conexión USB más estable", "A more stable USB connection"),
            ("n.114.t.usb.text", "Mejoras en el Motor USB Pandonymus: menos cortes al montar el teléfono y cuando cambia de modo.", "Improvements to the Pandonymus USB Engine: fewer drops when mounting the phone and when it changes mode."),
            ("n.114.c.screen.title", "Tu técnico puede ver y usar tu PC, solo si tú lo permites", "Your technician can see and use your PC, only if you allow it"),
            ("n.114.c.screen.text", "Te lo pide y tú decides con un toque en PERMITIR. Pulsa DEJAR DE COMPARTIR cuando quieras. Nada se graba.", "They ask, and you decide with one tap on ALLOW. Press STOP SHARING whenever you want. Nothing is recorded."),
            ("n.114.c.update.title", "Actualizaciones más seguras y rápidas", "Safer, faster updates"),
            ("n.114.c.update.text", "El programa se pone al día solo al abrirlo y revisa cada descarga antes de usarla.", "The program updates itself when you open it and checks every download before using it."),
            // Versión 1.1.15 — copiar y pegar entre PC.
            ("n.115.t.clipboard.title", "Copia y pega entre las dos PC", "Copy and paste between both PCs"),
            ("n.115.t.clipboard.text", "Texto, imágenes y archivos: copia en una PC y pega en la otra mientras ves la pantalla de tu cliente.", "Text, images and files: copy on one PC and paste on the other while you view your customer's screen."),
            ("n.115.t.drop.title", "Arrastra archivos a la PC de tu cliente", "Drag files to your customer's PC"),
            ("n.115.t.drop.text", "Suelta un archivo sobre la ventana de pantalla y llega a su PC.", "Drop a file on the screen window and it lands on their PC."),
            ("n.115.c.transfer.title", "Tu técnico puede pasarte archivos y texto copiado mientras te ayuda", "Your technician can send you files and copied text while helping you"),
            ("n.115.c.transfer.text", "Solo mientras compartes tu pantalla con él. Al dejar de compartir, se termina.", "Only while you share your screen with them. When you stop sharing, it ends."),
        };

        /// <summary>
        /// Holds server-side messages and the session-ending reasons ("end.*"). Placeholders in
        /// braces ({user}, {when}, {n}, {site}, {date}, {credits}, {have}, {pc}, {net}, {version})
        /// appear in both columns of a row, so whatever fills them applies the same way in either
        /// language. "{net}" appears twice in each column of "srv.profile.social". "@{user}" puts a
        /// literal @ before the name. Keys ending in ".at" repeat their base message and add a
        /// {site} slot. "srv.minute" is a fixed singular, while "srv.minutes" takes {n}, so a count
        /// of 1 gives "1 minute" and a count of 5 gives "5 minutes".
        /// </summary>
        static IEnumerable<(string K, string ES, string EN)> Server() => new (string, string, string)[]
        {
            ("srv.offline", "@{user} no está conectado en este momento. Avísale y vuelve a intentarlo cuando esté en línea.", "@{user} is not online right now. Let them know and try again when they're online."),
            ("srv.notaccepting", "@{user} no está aceptando conexiones ahora. Avísale y vuelve a intentarlo.", "@{user} is not accepting connections right now. Let them know and try again."),
            ("srv.busy", "@{user} está ocupado en este momento. Espera unos minutos y vuelve a pulsar CONECTAR.", "@{user} is busy right now. Wait a few minutes and press CONNECT again."),
            ("srv.unavailable", "@{user} no está disponible por ahora. Avísale a tu técnico.", "@{user} is not available right now. Let your technician know."),
            ("srv.unavailable.now", "@{user} no está disponible en este momento.", "@{user} is not available right now."),
            ("srv.notfound", "No existe ningún técnico con el usuario @{user}. Revisa que esté bien escrito.", "There is no technician with the username @{user}. Check that it's spelled correctly."),
            ("srv.timeout", "@{user} no respondió a tiempo. Intenta de nuevo.", "@{user} didn't answer in time. Try again."),
            ("srv.rejected", "@{user} rechazó la conexión.", "@{user} declined the connection."),
            ("srv.gone", "@{user} se desconectó. Vuelve a intentarlo en un momento.", "@{user} disconnected. Try again in a moment."),
            ("srv.paused.rejected", "@{user} rechazó tus últimas solicitudes. Podrás volver a intentarlo en {when}.", "@{user} declined your last requests. You can try again in {when}."),
            ("srv.paused.attempts", "Hiciste muchos intentos seguidos. Podrás volver a intentarlo en {when}.", "You made too many attempts in a row. You can try again in {when}."),
            ("srv.minute", "1 minuto", "1 minute"),
            ("srv.minutes", "{n} minutos", "{n} minutes"),
            ("srv.version.customer", "Necesitas la versión nueva de TorvaLin Cliente para conectarte.", "You need the new version of TorvaLin Client to connect."),
            ("srv.version.customer.at", "Necesitas la versión nueva de TorvaLin Cliente para conectarte. Descárgala en {site}.", "You need the new version of TorvaLin Client to connect. Download it at {site}."),
            ("srv.version.tech", "Necesitas la versión nueva de TorvaLin Técnico para conectarte.", "You need the new version of TorvaLin Technician to connect."),
            ("srv.version.tech.at", "Necesitas la versión nueva de TorvaLin Técnico para conectarte. Descárgala en {site}.", "You need the new version of TorvaLin Technician to connect. Download it at {site}."),
            ("srv.version.old", "Tu versión de TorvaLin es antigua. Descarga la nueva desde el enlace de tu técnico.", "Your version of TorvaLin is outdated. Download the new one from your technician's link."),
            ("srv.version.old.at", "Tu versión de TorvaLin es antigua. Descarga la nueva en {site}.", "Your version of TorvaLin is outdated. Download the new one at {site}."),
            ("srv.rate.invalid", "Calificación no válida.", "Invalid rating."),
            ("srv.rate.nosession", "No se encontró esa sesión.", "That session was not found."),
            ("srv.rate.thanks", "¡Gracias por calificar!", "Thanks for your rating!"),
            ("srv.chat.slow", "Vas muy rápido: espera unos segundos antes de enviar otro mensaje.", "You're going too fast: wait a few seconds before sending another message."),
            ("srv.kicked", "Se abrió TorvaLin con tu cuenta en otro lugar.", "TorvaLin was opened with your account somewhere else."),
            ("srv.notice.spam", "Un cliente mandó muchas solicitudes seguidas: sus intentos quedan en pausa {when}.", "A customer sent many requests in a row: their attempts are paused for {when}."),
            ("srv.nosession", "No hay una sesión activa.", "There is no active session."),
            ("srv.nochannel", "El cliente no abrió el canal de datos.", "The customer did not open the data channel."),
            ("srv.badchannel", "Canal desconocido o expirado.", "Unknown or expired channel."),
            ("srv.profile.phone", "El WhatsApp debe tener entre 8 y 15 dígitos, con lada.", "The WhatsApp number must have 8 to 15 digits, including the country code."),
            ("srv.profile.saved", "Perfil guardado.", "Profile saved."),
            ("srv.profile.social", "Revisa tu {net}: escribe tu usuario o pega el enlace de tu perfil de {net}.", "Check your {net}: type your username or paste the link to your {net} profile."),
            ("srv.profile.photo.bad", "No se pudo leer esa imagen. Usa una foto o logo en JPG o PNG.", "That image couldn't be read. Use a JPG or PNG photo or logo."),
            ("srv.profile.photo.saved", "Foto actualizada.", "Photo updated."),
            ("srv.profile.photo.removed", "Foto quitada.", "Photo removed."),
            ("srv.acc.panel", "el sitio de TorvaLin", "the TorvaLin website"),
            ("srv.acc.limited", "Demasiados intentos fallidos. Espera unos minutos y vuelve a intentarlo.", "Too many failed attempts. Wait a few minutes and try again."),
            ("srv.acc.badpc", "No se pudo identificar esta PC. Cierra y vuelve a abrir TorvaLin.", "This PC could not be identified. Close and reopen TorvaLin."),
            ("srv.acc.bad", "Usuario, correo o contraseña incorrectos.", "Wrong username, email or password."),
            ("srv.acc.suspended", "Tu cuenta está suspendida. Habla con tu distribuidor.", "Your account is suspended. Contact your distributor."),
            ("srv.acc.notime", "Tu cuenta no tiene tiempo activo. Compra tu licencia en {site} o con tu distribuidor.", "Your account has no active time. Buy your license at {site} or from your distributor."),
            ("srv.acc.expired", "Tu cuenta venció el {date}. Compra tu licencia en {site} o con tu distribuidor para seguir.", "Your account expired on {date}. Buy your license at {site} or from your distributor to continue."),
            ("srv.acc.gift.used", "La prueba gratis es una por persona y por PC, y para esta ya se usó. Compra tu licencia en {site} o con tu distribuidor.", "The free trial is one per person and per PC, and it was already used for this one. Buy your license at {site} or from your distributor."),
            ("srv.acc.anotherpc", "otra PC", "another PC"),
            ("srv.acc.otherpc.now", "Tu cuenta está ligada a otra PC ({pc}). Entra a {site} → Mi cuenta y pulsa «Restablecer HWID» (ahora es gratis); después vuelve a entrar aquí.", "Your account is linked to another PC ({pc}). Go to {site} → My account and press “Reset HWID” (it's free right now); then sign in here again."),
            ("srv.acc.otherpc.wait", "Tu cuenta está ligada a otra PC ({pc}). En {site} → Mi cuenta puedes restablecerla gratis desde el {date}, o ya mismo por {credits} créditos.", "Your account is linked to another PC ({pc}). At {site} → My account you can reset it for free from {date}, or right now for {credits} credits."),
            ("srv.acc.session", "Tu sesión terminó. Vuelve a entrar con tu usuario y contraseña.", "Your session ended. Sign in again with your username and password."),
            ("srv.acc.update.rebind", "Para pasar tu cuenta a esta PC desde aquí, TorvaLin necesita la versión {version}.", "To switch your account to this PC from here, TorvaLin needs version {version}."),
            ("srv.acc.update.rebind.at", "Para pasar tu cuenta a esta PC desde aquí, TorvaLin necesita la versión {version} (si no se descarga sola, bájala de {site}).", "To switch your account to this PC from here, TorvaLin needs version {version} (if it doesn't download by itself, get it from {site})."),
            ("srv.acc.updated", "TorvaLin ya está actualizado. Entra otra vez con tu contraseña: podrás pasar tu cuenta a esta PC aquí mismo.", "TorvaLin is up to date. Sign in again with your password: you can switch your account to this PC right here."),
            ("srv.acc.hwidreset", "Se restableció la PC de tu cuenta. Vuelve a entrar para ligarla a esta PC.", "Your account's PC was reset. Sign in again to link it to this PC."),
            ("srv.acc.passreset", "Tu contraseña fue restablecida. Entra con la contraseña nueva.", "Your password was reset. Sign in with the new password."),
            ("srv.acc.deleted", "Tu cuenta fue eliminada.", "Your account was deleted."),
            ("srv.acc.update", "TorvaLin ahora funciona con cuentas de usuario: hay que actualizar el programa (si no se actualiza solo, descárgalo del sitio de TorvaLin).", "TorvaLin now works with user accounts: the program needs to be updated (if it doesn't update by itself, download it from the TorvaLin website)."),
            ("srv.acc.nolink", "El sitio de la cuenta no está disponible en este servidor.", "The account website is not available on this server."),
            ("srv.acc.email.invalid", "Escribe un correo válido.", "Enter a valid email."),
            ("srv.acc.email.taken", "Ese correo ya tiene una cuenta. Entra con él o usa otro.", "That email already has an account. Sign in with it or use another one."),
            ("srv.acc.username.invalid", "El @usuario debe tener de 3 a 20 letras, números, punto o guion bajo.", "The @username must have 3 to 20 letters, numbers, dots or underscores."),
            ("srv.acc.username.taken", "@{user} ya está en uso. Elige otro.", "@{user} is already taken. Choose another one."),
            ("srv.acc.password.short", "La contraseña debe tener al menos {n} caracteres.", "The password must have at least {n} characters."),
            ("srv.acc.password.long", "La contraseña es demasiado larga.", "The password is too long."),
            ("srv.acc.password.wrong", "La contraseña actual no es correcta.", "The current password is not correct."),
            ("srv.acc.password.changed", "Contraseña cambiada.", "Password changed."),
            ("srv.acc.badhwid", "El HWID no es válido: cópialo completo desde la ventana de entrada del programa.", "The HWID is not valid: copy it in full from the program's sign-in window."),
            ("srv.acc.missing", "Esa cuenta ya no existe.", "That account no longer exists."),
            ("srv.acc.hwid.none", "Tu cuenta no está ligada a ninguna PC: se ligará a la próxima donde entres.", "Your account isn't linked to any PC: it will be linked to the next one you sign in on."),
            ("srv.acc.hwid.wait", "Podrás restablecerla gratis desde el {date}, o ya mismo por {credits} créditos.", "You can reset it for free from {date}, or right now for {credits} credits."),
            ("srv.acc.hwid.credits", "El cambio rápido cuesta {credits} créditos y tienes {have}.", "The quick change costs {credits} credits and you have {have}."),
            ("srv.acc.hwid.done", "Listo: tu cuenta quedó libre. Entra en el programa desde la PC que quieras usar y quedará ligada a ella.", "Done: your account is free. Sign in to the program on the PC you want to use and it will be linked to it."),
            // Motivos de fin de sesión.
            ("end.tech", "El técnico terminó la sesión.", "The technician ended the session."),
            ("end.tech.gone", "El técnico se desconectó.", "The technician disconnected."),
            ("end.customer", "El cliente terminó la sesión.", "The customer ended the session."),
            ("end.customer.gone", "El cliente se desconectó.", "The customer disconnected."),
            ("end.customer.cancelled", "El cliente canceló.", "The customer cancelled."),
            ("end.admin", "El administrador terminó la sesión.", "The administrator ended the session."),
            ("srv.screen.notallowed", "El cliente no ha permitido ver su pantalla.", "The customer has not allowed their screen to be seen."),
        };
    }
}
