using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaLin.Shared
{
    /// <summary>
    /// Identifica el MODO de un USB por su VID/PID y su descripción: Fastboot, MTK BROM o
    /// PRELOADER, Qualcomm EDL 9008, Samsung Download, Unisoc, ADB, iPhone DFU o RECOVERY…
    /// Solo lo CONOCE; no toca ni bloquea nada.
    ///
    /// Un VID/PID conocido manda antes que la descripción.
    /// </summary>
    public static partial class UsbModes
    {
        /// <summary>PID de iPhone/iPad/iPod: 4 dígitos hexadecimales.</summary>
        private static bool IsAppleMobilePid(string pid)
            => pid.Length == 4
               && ushort.TryParse(pid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
               && (value is 0x1220 or 0x1222 or 0x1227 or 0x1280 or 0x1281
                   || value is >= 0x1290 and <= 0x12BF);
        [GeneratedRegex(@"\badb\b")] private static partial Regex AdbRe();
        [GeneratedRegex(@"\(com\d+\)")] private static partial Regex ComPortRe();

        /// <summary>¿Es un modo de servicio de verdad (interfaz técnica)?</summary>
        public static bool IsService(UsbKind k) => k switch
        {
            UsbKind.QualcommEdl or UsbKind.QualcommDiag or
            UsbKind.MediaTekBrom or UsbKind.MediaTekPreloader or
            UsbKind.MediaTekDownload or UsbKind.MediaTekMeta or
            UsbKind.SamsungDownload or UsbKind.UnisocDownload or
            UsbKind.AppleDfu or UsbKind.AppleRecovery => true,
            _ => false
        };

        /// <summary>Puede existir un instante y luego reaparecer con otro uso legítimo.</summary>
        public static bool IsFleeting(UsbKind k)
            => k is UsbKind.MediaTekBrom or UsbKind.MediaTekPreloader
               || k == UsbKind.UnisocDownload;

        /// <summary>
        /// No usar USB Turbo con Samsung Download.
        /// </summary>
        public static bool AvoidsUsbTurbo(UsbKind k) => k == UsbKind.SamsungDownload;

        /// <summary>
        /// Limpiar el halt del endpoint de forma suave (Samsung Download).
        /// </summary>
        public static bool SoftClearEndpointHalt(UsbKind k)
            => k == UsbKind.SamsungDownload;

        /// <summary>¿Puede presentarse como ADB ejecutable?</summary>
        public static bool MayRunAdb(UsbKind k) => k is UsbKind.Adb or UsbKind.Mtp or UsbKind.Phone;

        /// <summary>
        /// ¿Es el USB de un teléfono/tablet en el modo que sea, aunque hoy no lo veamos bien
        /// (celular con la pantalla rota)? Sirve para no dejar atrás a un equipo que sí está
        /// ahí solo porque Windows lo vio en una clase genérica.
        /// </summary>
        public static bool IsPhoneMode(UsbKind k)
            => MayRunAdb(k) || IsService(k) || k is UsbKind.Fastboot or UsbKind.Apple or UsbKind.Serial;

        public static UsbMode Detect(string? vid, string? pid, string? description)
        {
            var v = (vid ?? "").ToLowerInvariant();
            var p = (pid ?? "").ToLowerInvariant();
            var d = Simplify(description);

            // An exact VID/PID match wins over any description, so a device renamed by Windows
            // keeps its mode. Keys are lowercase, which is why vid and pid are lowered first; a
            // "05C6"/"9008" pair still finds EDL 9008.
            if (KnownIds.TryGetValue((v, p), out var exact)) return Mode(exact, v);
            // Fastboot is checked before the ADB and service words, so a description naming both a
            // bootloader and something else is reported as Fastboot.
            if (d.Contains("fastboot") || d.Contains("bootloader")) return Mode(UsbKind.Fastboot, v);

            // Word boundaries keep "adb" from matching inside longer words such as "qdloader";
            // "sideload" counts as ADB too.
            if (AdbRe().IsMatch(d) || d.Contains("sideload")) return Mode(UsbKind.Adb, v);
            if (d.Contains("qdloader") || d.Contains("qhsusb")) return Mode(UsbKind.QualcommEdl, v);
            if (d.Contains("preloader")) return Mode(UsbKind.MediaTekPreloader, v);
            if (d.Contains("brom") || d.Contains("bootrom")) return Mode(UsbKind.MediaTekBrom, v);
            if (d.Contains("da usb vcom")) return Mode(UsbKind.MediaTekDownload, v);
            // A bare "vcom" means META only under the MediaTek VID; elsewhere it falls through to
            // the serial check further down. "da usb vcom" was caught one line earlier as MediaTek
            // DA.
            if (v == "0e8d" && d.Contains("vcom")) return Mode(UsbKind.MediaTekMeta, v);
            if (d.Contains("spreadtrum") || d.Contains("sprd") || d.Contains("unisoc")) return Mode(UsbKind.UnisocDownload, v);
            // "diagnostic" alone is not enough: the VID must be Qualcomm or a known phone maker,
            // so a diagnostic port from another vendor keeps falling through.
            if ((v == "05c6" || PhoneBrands.ContainsKey(v)) && d.Contains("diagnostic")) return Mode(UsbKind.QualcommDiag, v);

            // Apple, antes de los modos de teléfono.
            if (v == "05ac" && (IsAppleMobilePid(p)
                || d.Contains("iphone") || d.Contains("ipad") || d.Contains("ipod")
                || d.Contains("apple mobile") || d.Contains("iboot") || d.Contains("usbmux")))
            {
                // Inside this branch "iboot" also means recovery, unlike the generic Apple branch
                // below, which only looks for "recovery".
                return Mode(d.Contains("dfu") ? UsbKind.AppleDfu
                          : d.Contains("recovery") || d.Contains("iboot") ? UsbKind.AppleRecovery
                          : UsbKind.Apple, v);
            }

            // Tethering Android por USB: identidad propia de modo teléfono/módem.
            if ((d.Contains("rndis") || d.Contains("tethering"))
                && (PhoneBrands.ContainsKey(v) || d.Contains("android")))
                return Mode(UsbKind.Phone, v);

            // Lo que claramente no es un teléfono queda como USB genérico.
            if (NotAPhone.Any(d.Contains)) return Mode(UsbKind.Usb, v);

            // Con una palabra de material privado no se confía en el VID del fabricante.
            var private_ = PrivateWords.Any(d.Contains);

            // Apple se identifica aunque Windows lo llame con un nombre genérico.
            if (v == "05ac" && !private_
                && !d.Contains("keyboard") && !d.Contains("teclado")
                && !d.Contains("mouse") && !d.Contains("trackpad")
                && !d.Contains("headset") && !d.Contains("display") && !d.Contains("studio"))
            {
                // Reached only when the description has no private word and no accessory word, so
                // an Apple keyboard or camera is not shown as a phone.
                return Mode(d.Contains("dfu") ? UsbKind.AppleDfu
                          : d.Contains("recovery") ? UsbKind.AppleRecovery
                          : UsbKind.Apple, v);
            }

            // Checked before storage and serial, so a phone exposing MTP or PTP is not mistaken
            // for a plain disk.
            if (d.Contains("mtp") || d.Contains("ptp")) return Mode(UsbKind.Mtp, v);
            if (d.Contains("mass storage") || d.Contains("almacenamiento") ||
                d.Contains("armazenamento") || d.Contains("usb storage") ||
                d.Contains("disk drive") || d.Contains("unidad de disco") ||
                d.Contains("unidade de disco"))
                return Mode(UsbKind.Storage, v);

            // Puertos serie genéricos. VID antes que nombre: Windows suele renombrar un CH340.
            if (SerialVendors.Contains(v) || ComPortRe().IsMatch(d) ||
                d.Contains("serial") || d.Contains("serie") || d.Contains("uart") ||
                d.Contains("vcom"))
                return Mode(UsbKind.Serial, v);

            // Periféricos de entrada.
            if (d.Contains("keyboard") || d.Contains("teclado") || d.Contains("mouse") ||
                d.Contains("raton") || d.Contains("input device") ||
                d.Contains("dispositivo de entrada") || d.Contains("receiver") ||
                d.Contains("receptor") || d.Contains(" hid"))
                return Mode(UsbKind.Input, v);

            // Si no es ninguna de las clases de arriba y el VID sí es de un fabricante
            // de teléfonos, se ve como teléfono.
            if (!private_ && PhoneBrands.ContainsKey(v)) return Mode(UsbKind.Phone, v);
            // A description saying "android" under an unknown VID still counts as a phone unless a
            // private word appeared. Anything left over becomes generic USB, including an empty
            // description with an unknown VID.
            if (!private_ && d.Contains("android")) return Mode(UsbKind.Phone, v);
            return Mode(UsbKind.Usb, v);
        }

        /// <summary>
        /// ¿Es material privado? Dispositivos virtuales, almacenamiento, entrada, cámaras,
        /// escáneres de huella, lectores de tarjetas y aparatos que no son un teléfono.
        /// </summary>
        public static bool IsPrivate(string? vid, string? pid, string? description)
        {
            // Hypervisor VIDs are private before anything else, whatever the description says.
            var v = (vid ?? "").ToLowerInvariant();
            if (VmVendors.Contains(v)) return true;
            var kind = Detect(vid, pid, description).Kind;
            // Storage and input are always private, even under a phone maker's VID.
            if (kind is UsbKind.Storage or UsbKind.Input) return true;
            // A phone mode is not private, except Serial, which is only exempt under a phone
            // maker's VID. A CH340 adapter therefore falls through to the word lists below.
            if (IsPhoneMode(kind) && (kind != UsbKind.Serial || IsPhoneVendor(vid))) return false;
            var d = Simplify(description);
            return NotAPhone.Any(d.Contains) || PrivateWords.Any(d.Contains);
        }

        /// <summary>¿Lo fabrica/firma un conocido fabricante de teléfonos?</summary>
        public static bool IsPhoneVendor(string? vid)
            => vid != null && PhoneBrands.ContainsKey(vid.ToLowerInvariant());

        /// <summary>
        /// vid must already be lowercase, as Detect passes it, for the brand lookup. The "Android"
        /// entry (Google's VID) gets the generic Android phone text instead of a brand name.
        /// </summary>
        private static UsbMode Mode(UsbKind kind, string vid) => kind switch
        {
            UsbKind.Adb => new(kind, "ADB", Text.T("mode.adb")),
            UsbKind.Fastboot => new(kind, "FASTBOOT", Text.T("mode.fastboot")),
            UsbKind.QualcommEdl => new(kind, "EDL 9008", Text.T("mode.edl")),
            UsbKind.QualcommDiag => new(kind, "DIAG", Text.T("mode.diag")),
            UsbKind.MediaTekBrom => new(kind, "BROM", Text.T("mode.brom")),
            UsbKind.MediaTekPreloader => new(kind, "PRELOADER", Text.T("mode.preloader")),
            UsbKind.MediaTekDownload => new(kind, "MTK DA", Text.T("mode.mtkda")),
            UsbKind.MediaTekMeta => new(kind, "META", Text.T("mode.meta")),
            UsbKind.SamsungDownload => new(kind, "DOWNLOAD", Text.T("mode.samsung")),
            UsbKind.UnisocDownload => new(kind, "SPD", Text.T("mode.unisoc")),
            UsbKind.AppleDfu => new(kind, "DFU", Text.T("mode.dfu")),
            UsbKind.AppleRecovery => new(kind, "RECOVERY", Text.T("mode.recovery")),
            UsbKind.Apple => new(kind, "APPLE", Text.T("mode.apple")),
            UsbKind.Mtp => new(kind, "MTP", Text.T("mode.mtp")),
            UsbKind.Storage => new(kind, Text.T("mode.label.storage"), Text.T("mode.storage")),
            UsbKind.Serial => new(kind, "COM", Text.T("mode.serial")),
            UsbKind.Phone => new(kind,
                Text.T("mode.label.phone"),
                PhoneBrands.TryGetValue(vid, out var brand) && brand != "Android"
                    ? Text.T("mode.phone", "brand", brand)
                    : Text.T("mode.phone.android")),
            UsbKind.Input => new(kind, Text.T("mode.label.input"), Text.T("mode.input")),
            _ => new(kind, "USB", Text.T("mode.usb"))
        };

        /// <summary>Minúsculas y sin tildes, con un espacio a cada lado, para casar sin depender del idioma.</summary>
        private static string Simplify(string? s)
        {
            // FormD splits letters from their accents so the marks can be dropped. For example,
            // "Cámara" becomes " camara ", which matches the lists written without accents.
            var stripped = new StringBuilder();
            foreach (var c in (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    stripped.Append(c);
            // The padding spaces let " hub" and " hid" match a word at the very start, and let \b
            // patterns behave the same at either end.
            return " " + stripped.ToString().Normalize(NormalizationForm.FormC) + " ";
        }

        // VID/PID conocidos.
        private static readonly Dictionary<(string V, string P), UsbKind> KnownIds = new()
        {
            [("05c6", "9006")] = UsbKind.QualcommEdl,
            [("05c6", "9008")] = UsbKind.QualcommEdl,
            [("05c6", "900e")] = UsbKind.QualcommDiag,
            [("05c6", "901d")] = UsbKind.QualcommDiag,
            [("05c6", "9025")] = UsbKind.QualcommDiag,
            [("05c6", "9039")] = UsbKind.QualcommDiag,
            [("05c6", "9091")] = UsbKind.QualcommDiag,
            [("05c6", "9092")] = UsbKind.QualcommDiag,
            [("05c6", "90b6")] = UsbKind.QualcommDiag,
            [("05c6", "90db")] = UsbKind.QualcommDiag,
            [("22d9", "276c")] = UsbKind.QualcommDiag,  // OPPO Diag
            [("0e8d", "0003")] = UsbKind.MediaTekBrom,
            [("0e8d", "0006")] = UsbKind.MediaTekBrom,
            [("0e8d", "2000")] = UsbKind.MediaTekPreloader,
            [("0e8d", "20ff")] = UsbKind.MediaTekPreloader,
            [("0e8d", "2001")] = UsbKind.MediaTekDownload,
            [("0e8d", "2005")] = UsbKind.MediaTekDownload,
            [("0e8d", "2006")] = UsbKind.MediaTekDownload,
            [("0e8d", "2004")] = UsbKind.MediaTekMeta,
            [("0e8d", "2007")] = UsbKind.MediaTekMeta,
            [("0e8d", "200a")] = UsbKind.MediaTekMeta,
            [("0e8d", "200d")] = UsbKind.MediaTekMeta,
            [("0e8d", "200e")] = UsbKind.MediaTekMeta,
            [("0e8d", "2012")] = UsbKind.MediaTekMeta,
            [("0e8d", "2014")] = UsbKind.MediaTekMeta,
            [("0e8d", "202d")] = UsbKind.MediaTekMeta,
            [("0e8d", "2040")] = UsbKind.MediaTekMeta,
            [("04e8", "6601")] = UsbKind.SamsungDownload,
            [("04e8", "685d")] = UsbKind.SamsungDownload,
            [("04e8", "685e")] = UsbKind.SamsungDownload,
            [("04e8", "68c3")] = UsbKind.SamsungDownload,
            [("1782", "3d00")] = UsbKind.UnisocDownload,  // SPRD
            [("1782", "4d00")] = UsbKind.UnisocDownload,
            [("1782", "4d03")] = UsbKind.UnisocDownload,
            [("1782", "4d10")] = UsbKind.UnisocDownload,
            [("1782", "4d11")] = UsbKind.UnisocDownload,
            [("1782", "4d12")] = UsbKind.UnisocDownload,
            [("1782", "4d13")] = UsbKind.UnisocDownload,
            [("1782", "4d14")] = UsbKind.UnisocDownload,
            [("1782", "4d15")] = UsbKind.UnisocDownload,
            // Huawei/Honor.
            [("12d1", "3609")] = UsbKind.Serial,
            [("05ac", "1222")] = UsbKind.AppleDfu,
            [("05ac", "1227")] = UsbKind.AppleDfu,
            [("05ac", "1280")] = UsbKind.AppleRecovery,
            [("05ac", "1281")] = UsbKind.AppleRecovery,
            [("18d1", "d00d")] = UsbKind.Fastboot,      // Google
            [("18d1", "d001")] = UsbKind.Adb,           // Google
            // Fastboot por VID/PID de fabricante: un fastbootd o un bootloader USB 3 no
            // siempre dicen "bootloader" en su descripción.
            [("18d1", "4ee0")] = UsbKind.Fastboot,      // Pixel, bootloader clásico
            [("2717", "ff08")] = UsbKind.Fastboot,      // Xiaomi
            [("2717", "ff80")] = UsbKind.Fastboot,      // Xiaomi (USB 3)
            [("22b8", "2e80")] = UsbKind.Fastboot,      // Motorola
            [("12d1", "107e")] = UsbKind.Fastboot,      // Huawei/Honor USB 3
            [("12d1", "1057")] = UsbKind.Fastboot,      // Huawei/Honor fastbootd
            [("0fce", "0dde")] = UsbKind.Fastboot,      // Sony USB 3
            [("0fce", "adde")] = UsbKind.Fastboot,      // Sony
            [("0fce", "b00b")] = UsbKind.Fastboot,      // Sony
            [("0b05", "4daf")] = UsbKind.Fastboot,      // ASUS ZenFone
            [("1782", "d001")] = UsbKind.Fastboot,      // Unisoc
        };

        // Firma USB asignada a fabricantes de móviles.
        private static readonly Dictionary<string, string> PhoneBrands = new()
        {
            ["04e8"] = "Samsung", ["18d1"] = "Android", ["2717"] = "Xiaomi",
            ["22b8"] = "Motorola", ["12d1"] = "Huawei", ["3381"] = "Honor",
            ["339b"] = "Honor", ["19d2"] = "ZTE", ["2a70"] = "OnePlus",
            ["0bb4"] = "HTC", ["1004"] = "LG", ["0fce"] = "Sony", ["2d95"] = "Vivo",
            ["22d9"] = "OPPO", ["17ef"] = "Lenovo", ["05c6"] = "Qualcomm",
            ["0e8d"] = "MediaTek", ["1782"] = "Unisoc", ["2b0e"] = "Transsion",
            ["2fa3"] = "Transsion", ["3185"] = "Transsion", ["346b"] = "Transsion",
            ["1bbb"] = "TCL", ["2e04"] = "Nokia", ["0421"] = "Nokia", ["109b"] = "Hisense",
            ["2a45"] = "Meizu", ["2b7e"] = "Nothing", ["2b4c"] = "Nothing",
            ["29a9"] = "Nubia", ["0b05"] = "ASUS", ["2e24"] = "BlackShark",
            ["2ae5"] = "Fairphone",
            ["2207"] = "Rockchip", ["1f3a"] = "Allwinner",
        };

        // Vendors de puentes USB-serie conocidos.
        private static readonly HashSet<string> SerialVendors = new()
        {
            "0403",  // FTDI
            "067b",  // Prolific
            "1a86",  // CH340/CH341
            "10c4",  // Silicon Labs CP210x
        };

        // Hypervisor: un dispositivo virtual no es un dispositivo real.
        private static readonly HashSet<string> VmVendors = new()
        {
            "203a",  // Parallels
            "0e0f",  // VMware
            "80ee",  // VirtualBox
            "0627",  // QEMU
        };

        // Aparatos que no son un teléfono aunque compartan VID con uno (audífonos, altavoces).
        private static readonly string[] NotAPhone =
        [
            "integrated camera", "camara integrada", "webcam", "web cam",
            "camara web", "fingerprint", "huella", " hub", "bluetooth", "audio",
            "headset", "speaker", "printer", "impresora", "scanner", "escaner",
            "ethernet", "wireless", "wi-fi", "wlan", "dock", "monitor"
        ];

        // Material privado: cámaras, micrófonos, biometría, lectores de tarjetas y pantallas
        // táctiles, aunque salgan de un vendor de teléfonos.
        private static readonly string[] PrivateWords =
        [
            "camera", "camara", "video", "microphone", "microfono", "biometric",
            "biometrico", "controlvault", "card reader", "lector de tarjetas",
            "sd card", "touchpad", "trackpad", "touch screen", "pantalla tactil",
        ];
    }
}
