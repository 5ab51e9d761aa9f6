using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>Finding a node's WinUSB interface, its USB children and the nodes the agent left bound.</summary>
internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>
    /// The interface GUIDs under which a node's WinUSB interface may be published, read from its
    /// device key: the agent's own first, then the node's other GUIDs.
    /// </summary>
    private static Guid[] BuildCandidateInterfaceGuids(string instanceId)
        => MergeCandidateInterfaceGuids(ReadNonPandaInterfaceGuids(instanceId, out _));

    /// <summary>
    /// The agent's GUID followed by the parseable, distinct others in their order; text that is
    /// not a GUID is skipped.
    /// </summary>
    internal static Guid[] MergeCandidateInterfaceGuids(string[]? deviceGuids)
    {
        var candidates = new List<Guid> { PandaInterfaceGuid };
        foreach (var text in deviceGuids ?? [])
        {
            if (Guid.TryParse(text, out var guid) && !candidates.Contains(guid))
                candidates.Add(guid);
        }
        return candidates.ToArray();
    }

    /// <summary>
    /// The node's interface GUIDs other than the agent's, or null when none is left;
    /// <paramref name="hadPandaGuid"/> says whether the agent's GUID was among them.
    /// </summary>
    private static string[]? ReadNonPandaInterfaceGuids(string instanceId, out bool hadPandaGuid)
    {
        hadPandaGuid = false;
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return null;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref data)) return null;
            var guids = ReadDeviceInterfaceGuids(h, ref data);
            if (guids is null) return null;
            var others = guids.Where(g => !Guid.TryParse(g, out var parsed) || parsed != PandaInterfaceGuid).ToArray();
            hadPandaGuid = others.Length != guids.Length;
            return others.Length > 0 ? others : null;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    /// <summary>The device path of the first present interface of the node under any of the GUIDs, in order.</summary>
    private static string? TryFindDeviceInterfacePath(string instanceId, Guid[] guids)
    {
        foreach (var candidate in guids)
        {
            var guid = candidate;
            // With DIGCF_DEVICEINTERFACE the enumerator is the instance id, so only this node's
            // interfaces are listed.
            var h = SetupDiGetClassDevsW(ref guid, instanceId, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (h == InvalidHandleValue) continue;
            try
            {
                var ifData = SP_DEVICE_INTERFACE_DATA.Create();
                for (uint i = 0; SetupDiEnumDeviceInterfaces(h, IntPtr.Zero, ref guid, i, ref ifData); i++)
                {
                    var devInfo = SP_DEVINFO_DATA.Create();
                    var path = GetDeviceInterfaceDetailPath(h, ref ifData, ref devInfo);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(h);
            }
        }
        return null;
    }

    /// <summary>Instance ids of the node's present USB children (the usbccgp MIxx functions).</summary>
    private static List<string> GetPresentChildUsbInstanceIds(string instanceId)
    {
        var ids = new List<string>();
        if (CM_Locate_DevNodeW(out var dev, instanceId, 0) != CR_SUCCESS
            || CM_Get_Child(out var child, dev, 0) != CR_SUCCESS)
            return ids;
        var sb = new StringBuilder(512);
        do
        {
            sb.Clear();
            if (CM_Get_Device_IDW(child, sb, sb.Capacity, 0) == CR_SUCCESS)
            {
                var id = sb.ToString();
                if (id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) ids.Add(id);
            }
        } while (CM_Get_Sibling(out child, child, 0) == CR_SUCCESS);
        return ids;
    }

    /// <summary>
    /// Present USB nodes that carry the agent's interface GUID, whatever their service: the purge
    /// puts their GUIDs back and, when WinUSB is still bound, their driver.
    /// </summary>
    private static List<string> FindPandaBoundInstanceIds()
    {
        var ids = new List<string>();
        var devInfo = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (devInfo == InvalidHandleValue) return ids;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            for (uint i = 0; SetupDiEnumDeviceInfo(devInfo, i, ref data); i++)
            {
                var guids = ReadDeviceInterfaceGuids(devInfo, ref data);
                if (guids is null || !guids.Any(g => Guid.TryParse(g, out var gg) && gg == PandaInterfaceGuid)) continue;
                var id = GetDeviceInstanceId(devInfo, ref data);
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            }
        }
        finally
        {
            _ = SetupDiDestroyDeviceInfoList(devInfo);
        }
        return ids;
    }
}
