/*
 * Builds a list of salted, truncated SHA-256 tags for this PC, each written as "kind:hash", so the
 * machine can be matched again after a reinstall. Collect starts with random marks kept in the
 * registry and two files, creating any missing copy. It then adds the caller's uuid and board, the
 * MachineGuid, serials of non-USB, non-removable disks, and physical MACs. Hardware values are
 * normalized and junk-filtered before hashing. WMI and registry failures are swallowed, so a
 * failing source only yields fewer parts.
 */
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorvaLin.Technician.Services;

/// <summary>
/// Huellas ESTABLES del PC para que reconozca al operador aunque reinstale.
/// Cada parte se devuelve como "clase:hash":
///  - marca grabada en confianza (pc.id + registro)
///  - UUID, placa y MachineGuid
///  - discos fijos (serie SATA; los USB están excluidos: llevan serie del stick)
///  - MACs reales (las virtuales fuera; las del PC sí aguantan reinstalación)
///  - máquina virtual: se anota, no basta para identificar
/// </summary>
public static class Fingerprint
{
    /// <summary>
    /// Caps disks and MACs separately, so at most four of each reach Collect.
    /// </summary>
    const int MaxEach = 4;

    // Series que no identifican: plantillas y relleno de fábrica.
    static readonly HashSet<string> JunkValues = new()
    {
        "NONE", "NOTAPPLICABLE", "123456789", "0123456789",
        "03000200040005000006000700080009",
        "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", "00000000000000000000000000000000",
        "000000000000"
    };

    // Fragmentos típicos de hipervisor en manufacturer/model/serie
    static readonly string[] VirtualSigns =
    {
        "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels",
        "bochs", "virtual machine", "hvm domu", "standard pc (q35", "standard pc (i440fx"
    };

    public static IReadOnlyList<string> Collect(string uuid, string board)
    {
        // Marks go in first and the vm flag last, so the final Take(24) trims from the hardware
        // end.
        var parts = new List<string>();
        // mark:<hash de la mark en limpio>
        parts.AddRange(Marks().Select(m => "mark:" + Hash("mark", m)));
        void add(string kind, string? value)
        {
            // Normalize strips separators and uppercases, e.g. "00:1a-2b.3c 4d" becomes
            // "001A2B3C4D". Anything under four characters or junk is dropped.
            var v = Normalize(value);
            if (v.Length >= 4 && !IsJunk(v)) parts.Add(kind + ":" + Hash(kind, v));
        }
        add("uuid", uuid);
        add("board", board);
        try
        {
            // A missing value or a read error adds nothing: null normalizes to "" and fails the
            // length check.
            add("mguid", Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string);
        }
        catch { }
        foreach (var d in Disks()) add("disk", d);
        foreach (var m in Macs()) add("mac", m);
        // Unhashed and identical on every virtual machine, so it flags the machine but cannot tell
        // two apart.
        if (IsVirtual()) parts.Add("vm:1"); // marcador, no firma
        // Hashes include the kind, so duplicates here come from same-kind values that only
        // differed in case or separators before Normalize.
        return parts.Distinct().Take(24).ToList();
    }

    // Privacidad: cada parte va como sha256("PANDA-PART|kind|valor") truncado:
    // ni una MAC ni la serie del disco quedan en claro.
    static string Hash(string kind, string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes("PANDA-PART|" + kind + "|" + value)))[..32].ToLowerInvariant();

    static string Normalize(string? s)
        => new((s ?? "").Trim().ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-' && c != '.').ToArray());

    /// <summary>
    /// Runs on normalized text, so the list holds values without spaces. "To Be Filled By O.E.M."
    /// becomes "TOBEFILLEDBYOEM" and matches. Any value containing "OEM" is rejected, as is one
    /// repeated character such as "FFFF".
    /// </summary>
    static bool IsJunk(string v) => v.Distinct().Count() <= 1
        || JunkValues.Contains(v)
        || v.Contains("TOBEFILLED", StringComparison.Ordinal)
        || v.Contains("DEFAULTSTRING", StringComparison.Ordinal)
        || v.Contains("OEM", StringComparison.Ordinal)
        || v.Contains("SERIALNUMBER", StringComparison.Ordinal)
        || v.Contains("NOTSPECIFIED", StringComparison.Ordinal);

    // === marca ===

    static List<string> Marks()
    {
        // One per-user location and one machine-wide location. Both are compared with the registry
        // copy.
        var files = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dralavik", "TorvaLin", "pc.id"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Dralavik", "pc.id")
        };
        var reg = ReadMark(() => Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Dralavik\TorvaLin", "Mark", null) as string);
        var fromFiles = files.Select(f => ReadMark(() => File.Exists(f) ? File.ReadAllText(f) : null)).ToList();
        // Registry first, then the files. Distinct valid marks are all returned, and each becomes
        // its own part.
        var all = new[] { reg }.Concat(fromFiles).Where(v => v != null).Select(v => v!).Distinct().ToList();
        // With no readable mark, a new 16 random bytes as 32 lowercase hex is used, which passes
        // IsMark.
        var mark = all.FirstOrDefault()
            ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        if (all.Count == 0) all.Add(mark);
        // Writes only where a mark is absent or invalid. An existing, different mark is left
        // untouched, and write errors are ignored.
        if (reg == null) { try { Registry.SetValue(@"HKEY_CURRENT_USER\Software\Dralavik\TorvaLin", "Mark", mark); } catch { } }
        for (int i = 0; i < files.Length; i++)
            if (fromFiles[i] == null)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(files[i])!); File.WriteAllText(files[i], mark); } catch { }
            }
        return all;
    }

    /// <summary>
    /// A mark is exactly 32 hex characters. Anything else is treated as absent.
    /// </summary>
    static bool IsMark(string? m) => m is { Length: 32 } && m.All(Uri.IsHexDigit);

    static string? ReadMark(Func<string?> f)
    {
        try
        {
            // Trimmed and lowercased first, so a file holding uppercase hex with a trailing
            // newline still counts.
            var v = f()?.Trim().ToLowerInvariant();
            return IsMark(v) ? v : null;
        }
        catch { return null; }
    }

    // === WMI ===

    static IEnumerable<ManagementBaseObject> Query(string sql, string scope = @"root\cimv2")
    {
        var list = new List<ManagementBaseObject>();
        try
        {
            using var s = new ManagementObjectSearcher(scope, sql);
            foreach (ManagementBaseObject o in s.Get()) list.Add(o);
        }
        catch { }
        // Returns whatever was gathered before a failure, or an empty list, never throwing.
        return list;
    }

    static string Str(ManagementBaseObject o, string prop)
    {
        // A null or unreadable property yields "", which the callers' length filters then discard.
        try { return o[prop]?.ToString()?.Trim() ?? ""; } catch { return ""; }
    }

    static List<string> Disks()
    {
        // Solo discos internos: ni USB (clase USB o llegan por USBSTOR) ni
        // removibles en general — los sticks llevan serie propia.
        return Query("SELECT SerialNumber, InterfaceType, MediaType, PNPDeviceID FROM Win32_DiskDrive")
            .Where(o => !Str(o, "InterfaceType").Equals("USB", StringComparison.OrdinalIgnoreCase)
                && !Str(o, "PNPDeviceID").StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)
                && !Str(o, "MediaType").Contains("Removable", StringComparison.OrdinalIgnoreCase))
            .Select(o => Str(o, "SerialNumber"))
            .Where(s => s.Length > 0)
            .Distinct().Take(MaxEach).ToList();
    }

    static List<string> Macs()
    {
        // Preferir MSFT_NetAdapter; si no da nada, Win32_NetworkAdapter (solo PCI).

        var cim = Query("SELECT PermanentAddress, HardwareInterface, Virtual, PnPDeviceID FROM MSFT_NetAdapter",
                @"root\StandardCimv2")
            .Where(o => Str(o, "HardwareInterface").Equals("True", StringComparison.OrdinalIgnoreCase)
                && !Str(o, "Virtual").Equals("True", StringComparison.OrdinalIgnoreCase)
                && !Str(o, "PnPDeviceID").StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
            .Select(o => Str(o, "PermanentAddress"))
            .Where(m => m.Length >= 12)
            .Distinct().Take(MaxEach).ToList();
        // The Win32_NetworkAdapter query runs only when MSFT_NetAdapter gives no usable address.
        if (cim.Count > 0) return cim;
        // Only PCI devices are kept here, which leaves out USB and software adapters.
        var old = Query("SELECT MACAddress, PhysicalAdapter, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE")
            .Where(o => Str(o, "PNPDeviceID").StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
            .Select(o => Str(o, "MACAddress"))
            .Where(m => m.Length >= 12)
            .Distinct().Take(MaxEach).ToList();
        return old;
    }

    static bool IsVirtual()
    {
        // Lowercased so a plain substring test works, e.g. Manufacturer "QEMU" matches "qemu".
        var all = string.Join(" | ",
                Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem")
                    .SelectMany(o => new[] { Str(o, "Manufacturer"), Str(o, "Model") })
                .Concat(Query("SELECT Manufacturer, SerialNumber, Version FROM Win32_BIOS")
                    .SelectMany(o => new[] { Str(o, "Manufacturer"), Str(o, "SerialNumber"), Str(o, "Version") })))
            .ToLowerInvariant();
        return VirtualSigns.Any(s => all.Contains(s));
    }
}
