/*
 * Pure matching helpers used by the polling loop, the Win32 backend and the elevated path, with no
 * OS calls. They decide whether a node's ancestor chain runs through the USB/IP controller, detect
 * the ADB and Fastboot interface classes, check and merge interface GUID lists, validate instance
 * ID syntax, and group snapshots into VirtualUsbTarget records.
 */
using System.Text.RegularExpressions;

namespace TorvaLin.Agent.Technician;

public static partial class TechUsbPnp
{
    /// <summary>
    /// Agrupa los nodos ADB/Fastboot virtuales por VID:PID:serial.
    /// </summary>
    internal static IReadOnlyList<VirtualUsbTarget> ExtractVirtualUsbTargets(IReadOnlyList<UsbDevNodeSnapshot> nodes)
    {
        var targets = new Dictionary<string, VirtualUsbTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            if (!IsVirtualUsbIpAncestry(node.Ancestors))
                continue;

            // Group 1 is the VID, group 2 the PID, an optional MI_xx marks one interface of a
            // composite device, and group 3 is everything after the backslash.
            var match = Regex.Match(node.InstanceId,
                @"^USB\\VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})(?:&MI_[0-9A-Fa-f]{2})?\\(.+)$",
                RegexOptions.CultureInvariant);
            if (!match.Success)
                continue;

            var vid = match.Groups[1].Value.ToLowerInvariant();
            var pid = match.Groups[2].Value.ToLowerInvariant();
            var tail = match.Groups[3].Value;
            var isInterface = node.InstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase);

            // El serial es el sufijo del nodo compuesto (o del padre, para una interfaz MI_).
            string? serial = null;
            // Example: USB\VID_1234&PID_ABCD\XYZ123 gives the serial "XYZ123". For an MI_
            // interface whose own tail contains '&', the serial comes from the suffix of the
            // immediate parent (Ancestors[0]), and only if that suffix has no '&'.
            if (!isInterface && !tail.Contains('&'))
            {
                serial = tail;
            }
            else if (isInterface && node.Ancestors.Count > 0)
            {
                var parentMatch = Regex.Match(node.Ancestors[0].InstanceId,
                    @"^USB\\VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}\\(.+)$",
                    RegexOptions.CultureInvariant);
                if (parentMatch.Success && !parentMatch.Groups[1].Value.Contains('&'))
                    serial = parentMatch.Groups[1].Value;
            }

            var hasAdb = HasInterfaceClass(node.HardwareIds, "Class_FF&SubClass_42&Prot_01")
                || HasInterfaceClass(node.CompatibleIds, "Class_FF&SubClass_42&Prot_01");
            var hasFastboot = HasInterfaceClass(node.HardwareIds, "Class_FF&SubClass_42&Prot_03")
                || HasInterfaceClass(node.CompatibleIds, "Class_FF&SubClass_42&Prot_03");
            if (!hasAdb && !hasFastboot)
                continue;

            // When no serial is known, the key falls back to the node's own tail. Two interfaces
            // without a serial therefore stay separate targets.
            var key = $"{vid}:{pid}:{serial ?? tail}";
            if (targets.TryGetValue(key, out var existing))
            {
                // Merging ORs the ADB and Fastboot flags and keeps the first non-null serial. One
                // device exposing both interfaces ends up as a single target with both flags set.
                targets[key] = new VirtualUsbTarget(vid, pid, existing.Serial ?? serial,
                    existing.HasAdb | hasAdb, existing.HasFastboot | hasFastboot);
            }
            else
            {
                targets[key] = new VirtualUsbTarget(vid, pid, serial, hasAdb, hasFastboot);
            }
        }
        // The result follows dictionary enumeration order, which callers should not rely on.
        return targets.Values.ToList();
    }

    private static bool HasInterfaceClass(IReadOnlyList<string> ids, string token)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (ids[i].Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    internal static bool IsAdbOrFastbootInterface(IReadOnlyList<string> hardwareIds, IReadOnlyList<string> compatibleIds)
    {
        // La firma canónica es "Class_FF&SubClass_42&Prot_01" (ADB) o
        // "Class_FF&SubClass_42&Prot_03" (Fastboot), en Compatible o Hardware IDs.
        return MatchesAdbOrFastboot(compatibleIds) || MatchesAdbOrFastboot(hardwareIds);
    }

    private static bool MatchesAdbOrFastboot(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            // This is a substring match, so the token is found inside longer IDs such as a
            // USB\Class_… compatible ID.
            if (id.Contains("Class_FF&SubClass_42&Prot_01", StringComparison.OrdinalIgnoreCase)
                || id.Contains("Class_FF&SubClass_42&Prot_03", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The singular value is checked before the list. Values are trimmed and parsed with
    /// Guid.TryParse, so case and surrounding braces do not matter.
    /// </summary>
    internal static bool HasAdbFastbootGuid(IReadOnlyList<string> multiGuids, string? singleGuid)
    {
        if (!string.IsNullOrWhiteSpace(singleGuid) &&
            Guid.TryParse(singleGuid.Trim(), out var single)
            && single == AdbFastbootGuid)
        {
            return true;
        }

        foreach (var g in multiGuids)
        {
            if (Guid.TryParse(g.Trim(), out var gg) && gg == AdbFastbootGuid)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Une los GUIDs existentes preservando cada valor tal cual (carácter a carácter)
    /// con el GUID ADB/Fastboot agregado al final si no está presente.
    /// </summary>
    internal static string[] BuildMergedInterfaceGuids(IReadOnlyList<string> existingMulti, string? existingSingle)
    {
        // Parseable values are deduplicated by GUID and keep the first spelling seen. Unparseable
        // values are deduplicated case-insensitively by text. For example, two spellings of the
        // same GUID plus an unrelated singular GUID give those two distinct values, followed by
        // AdbFastbootGuidString.
        var result = new List<string>();
        var seen = new HashSet<Guid>();

        foreach (var g in existingMulti)
        {
            var trimmed = g.Trim();
            if (trimmed.Length == 0) continue;
            if (Guid.TryParse(trimmed, out var parsed))
            {
                if (seen.Add(parsed))
                    result.Add(trimmed);
            }
            else
            {
                // Valor no parseable como GUID: se preserva sin duplicarlo.
                if (!result.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    result.Add(trimmed);
            }
        }

        if (!string.IsNullOrWhiteSpace(existingSingle))
        {
            var trimmed = existingSingle.Trim();
            // An unparseable singular value is dropped, because WriteDeviceInterfaceGuids deletes
            // that value after writing the list.
            if (Guid.TryParse(trimmed, out var parsed) && seen.Add(parsed))
                result.Add(trimmed);
        }

        // The ADB/Fastboot GUID is appended last, and only when no existing value already parsed
        // to it.
        if (seen.Add(AdbFastbootGuid))
            result.Add(AdbFastbootGuidString);

        return result.ToArray();
    }

    /// <summary>
    /// Only a value of exactly two zero bytes counts. Any other type, length or content is left
    /// alone.
    /// </summary>
    internal static bool IsPoisonedOsvc(object? value) =>
        value is byte[] bytes && bytes.Length == 2 && bytes[0] == 0 && bytes[1] == 0;

    /// <summary>
    /// The suffix character set excludes backslashes and whitespace, so an ID that passes has
    /// exactly the three-part shape USB\VID_xxxx&amp;PID_yyyy[&amp;MI_zz]\suffix.
    /// </summary>
    [GeneratedRegex(@"^USB\\VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})(?:&MI_[0-9A-Fa-f]{2})?\\[A-Za-z0-9&_.\-:+@=]+$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidUsbInstanceIdRe();

    /// <summary>Valida que el InstanceId es seguro y formalmente USB\VID_xxxx&amp;PID_yyyy\serial.</summary>
    internal static bool IsValidUsbInstanceId(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return false;
        return ValidUsbInstanceIdRe().IsMatch(instanceId);
    }

    /// <summary>
    /// True solo si la cadena de ancestros pasa por el controlador USB/IP virtual
    /// y no por un bus físico (PCI/ACPI). Compartido entre las pasadas normales
    /// y la ruta elevada.
    /// </summary>
    internal static bool IsVirtualUsbIpAncestry(IReadOnlyList<AncestorInfo> ancestors)
    {
        // Walks nearest-first. Any ancestor whose instance ID or hardware ID starts with PCI\ or
        // ACPI\ rejects the chain at once, even after the controller was found. Example: [hub,
        // USBIP controller, root] returns true, and the same chain with a PCI\ ancestor returns
        // false.
        var hasVhciController = false;
        for (var i = 0; i < ancestors.Count; i++)
        {
            var anc = ancestors[i];
            if (IsPhysicalBusId(anc.InstanceId))
                return false;
            for (var h = 0; h < anc.HardwareIds.Count; h++)
            {
                if (IsPhysicalBusId(anc.HardwareIds[h]))
                    return false;
            }
            // The controller can be recognized by instance ID, by service name, or by hardware ID.
            // Hardware IDs are scanned only while the controller has not yet been found.
            if (IsUsbIpControllerId(anc.InstanceId) || IsUsbIpService(anc.Service))
                hasVhciController = true;
            if (!hasVhciController)
            {
                for (var h = 0; h < anc.HardwareIds.Count; h++)
                {
                    if (IsUsbIpControllerId(anc.HardwareIds[h]))
                    {
                        hasVhciController = true;
                        break;
                    }
                }
            }
        }
        return hasVhciController;
    }

    private static bool IsPhysicalBusId(string id)
    {
        return !string.IsNullOrWhiteSpace(id)
               && (id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)
                   || id.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsUsbIpService(string svc)
    {
        if (string.IsNullOrWhiteSpace(svc))
            return false;
        // usbip2_filter es un filtro: su sola presencia no prueba un nodo virtual.
        if (svc.Equals("usbip2_filter", StringComparison.OrdinalIgnoreCase))
            return false;
        // Every explicit name except vhci_ude is already covered by the "usbip" prefix test.
        // usbip2_filter was excluded above, before this test could match it.
        return svc.Equals("usbip2_ude", StringComparison.OrdinalIgnoreCase)
               || svc.Equals("vhci_ude", StringComparison.OrdinalIgnoreCase)
               || svc.Equals("usbip_vhci", StringComparison.OrdinalIgnoreCase)
               || svc.StartsWith("usbip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raíz del árbol virtual del driver USB/IP: cualquier ID que contenga "USBIP".
    /// </summary>
    private static bool IsUsbIpControllerId(string id)
    {
        // The match is a case-insensitive substring search, so "USBIP" anywhere in the ID counts.
        if (string.IsNullOrWhiteSpace(id))
            return false;
        return id.Contains("USBIP", StringComparison.OrdinalIgnoreCase);
    }
}
