using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorvaLin.Technician.Services;

/// <summary>
/// Huella del PC (SHA-256, 64 hex).
/// 1) Partes estables del hardware (Win32_Processor ProcessorId, Win32_BaseBoard
///    SerialNumber + Product, Win32_ComputerSystemProduct UUID).
/// 2) Sin serie de placa ni UUID: MachineGuid (registro) como salt.
/// 3) Si no se lee nada del hardware y hay una huella guardada válida: se reutiliza.
/// Parts: huellas por partes (Fingerprint), calculadas al pedirlas.
/// </summary>
public sealed class Hwid
{
    /// <summary>
    /// Compared only after lowercasing and only as whole values, so a serial that merely contains
    /// one of these words still counts as real.
    /// </summary>
    static readonly string[] Junk =
    {
        "to be filled by o.e.m.", "default string", "none", "not specified", "not applicable",
        "system serial number", "base board serial number", "0", "00000000", "123456789",
        "o.e.m.", "oem"
    };

    readonly Lazy<IReadOnlyList<string>> _parts;

    public string Full { get; }
    public string Display { get; }
    public IReadOnlyList<string> Parts => _parts.Value;

    /// <summary>
    /// Full must hold at least 16 characters or Display throws. Parts are computed only when first
    /// read, from the UUID and board kept here.
    /// </summary>
    Hwid(string full, string uuid = "", string board = "")
    {
        _parts = new Lazy<IReadOnlyList<string>>(() => Fingerprint.Collect(uuid, board));
        Full = full;
        var u = full.ToUpperInvariant();
        // Display uses the first 16 hex characters in four groups, e.g. "ab12cd34ef56..." gives
        // "PANDA-AB12-CD34-EF56-...".
        Display = $"PANDA-{u.Substring(0, 4)}-{u.Substring(4, 4)}-{u.Substring(8, 4)}-{u.Substring(12, 4)}";
    }

    /// <summary>
    /// 64 hex. Prioridad hardware (+ machineGuid si faltan placa y UUID); si el WMI
    /// no devuelve nada, la huella guardada que se pase (si es válida).
    /// </summary>
    public static Hwid Compute(string? fallback = null)
    {
        // El WMI tarda al arrancar (más en CPUs lentas): hasta 3 intentos antes de rendirse.
        string cpu = "", board = "", model = "", uuid = "";
        for (int attempt = 0; attempt < 3; attempt++)
        {
            cpu = Wmi("Win32_Processor", "ProcessorId");
            board = Wmi("Win32_BaseBoard", "SerialNumber");
            model = Wmi("Win32_BaseBoard", "Product");
            uuid = Wmi("Win32_ComputerSystemProduct", "UUID");
            // Model alone does not stop the retries. With nothing read, this waits about 3 seconds
            // in total, including one sleep after the last attempt.
            if (cpu.Length + board.Length + uuid.Length > 0) break;
            Thread.Sleep(1000);
        }

        // No se pudo leer el hardware, pero ya había una huella guardada: mantenerla.
        if (cpu.Length + board.Length + model.Length + uuid.Length == 0 && fallback is { Length: 64 })
            return new Hwid(fallback, "", "");

        // Sin serie de placa ni UUID, el MachineGuid (registro) distingue
        // máquinas con el mismo hardware genérico.
        string raw = $"PANDA|cpu={cpu}|board={board}|model={model}|uuid={uuid}";
        // MachineGuid is mixed in only when both board serial and UUID are missing. A null
        // registry value appends nothing after "machine=".
        if (board.Length == 0 && uuid.Length == 0)
            raw += "|machine=" + (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid", null) as string);

        return new Hwid(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant(), uuid, board);
    }

    static string Wmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
            foreach (ManagementObject mo in s.Get())
            {
                var v = mo[prop]?.ToString()?.Trim();
                // Values made of one repeated character, like "0000", are rejected too.
                if (!string.IsNullOrEmpty(v) && !Junk.Contains(v.ToLowerInvariant()) && v.Distinct().Count() > 1)
                    return v;
            }
        }
        catch { }
        // Any WMI failure reads as an empty value, the same as no value.
        return "";
    }
}
