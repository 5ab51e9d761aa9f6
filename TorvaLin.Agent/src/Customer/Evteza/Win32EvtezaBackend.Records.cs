/*
 * Declares the private data shapes the Win32 backend works with. Two immutable records describe
 * USB devices and hubs found through Plug and Play enumeration, and a value snapshot holds a
 * port's connection details. PipeState carries per-pipe state, and the session class carries its
 * per-device fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TorvaLin.Agent.Customer.Evteza;

internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    private sealed record PnpUsbRecord(
        string InstanceId,
        uint DevInst,
        uint ParentDevInst,
        uint Address,
        string DriverKeyName,
        string Service,
        string Description,
        string FriendlyName);

    private sealed record HubRecord(
        string HubPath,
        string InstanceId,
        uint DevInst,
        uint ParentDevInst,
        bool IsRootHub,
        int NumberOfPorts);

    /// <summary>
    /// Being a readonly record struct, a snapshot is copied by value and cannot change after it is
    /// built, and two snapshots compare equal when every field matches.
    /// </summary>
    private readonly record struct ConnectionInfoSnapshot(
        ushort VendorId,
        ushort ProductId,
        ushort BcdDevice,
        byte DeviceClass,
        byte DeviceSubClass,
        byte DeviceProtocol,
        byte IManufacturer,
        byte IProduct,
        byte NumConfigurations,
        byte ConfigurationValue,
        byte RawSpeed,
        bool IsHub,
        ushort DeviceAddress,
        uint ConnectionStatus);

    private sealed class PipeState
    {
        /// <summary>
        /// Initial and maximum count are both 1, so at most one caller holds the gate at a time,
        /// and each acquire must be paired with a release.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// These are public fields rather than properties, so they can be passed by ref, which a
        /// property cannot.
        /// </summary>
        public int FailureLogged;
        public int HaltedByStall;

        public SafeWinUsbHandle InterfaceHandle { get; }
        public byte PipeId { get; }
        public int PipeType { get; }
        public ushort MaxPacketSize { get; }

        // For OUT pipes: whether we must send a ZLP after a packet whose length is a multiple of MPS.
        // Some devices require this; others don't tolerate it. We probe once and reuse.
        public bool? ShortPacketTerminate { get; set; }

        /// <summary>
        /// Only the fixed identity of the pipe is set here; Gate comes from its initializer, and
        /// ShortPacketTerminate starts null, meaning not yet probed.
        /// </summary>
        public PipeState(SafeWinUsbHandle iface, byte pipeId, int pipeType, ushort mps)
        {
            InterfaceHandle = iface;
            PipeId = pipeId;
            PipeType = pipeType;
            MaxPacketSize = mps;
        }
    }

    private sealed partial class Win32EvtezaSession : IEvtezaSession, IAsyncDisposable
    {
        private readonly SafeWinUsbHandle _iface0;
        private readonly string _hubPath;
        private readonly uint _hubPort;
        private readonly bool _isCompositeChildren;
        private readonly bool _isApple;
        private readonly bool _softClearEndpointHalt;

        private byte _activeConfig;

        private readonly byte _numConfigurations;

        // Serializes ALL control transfers per session (prevents pipe-zero races with transfers).
        private int _pendingIo;

        public string BusId { get; }
        private readonly IReadOnlyList<EvtezaInterfaceInfo> _interfaces;

        private byte _selectedConfig; // for Selected policy

        /// <summary>
        /// Null means no vendor code is known, which stays distinct from every real code from 0 to
        /// 255.
        /// </summary>
        private byte? _msOsVendorCode;
        private bool _synthesizedMsOs;
        private byte[]? _cachedMergedMsOsCompatId;
        private byte? _cachedMergedMsOsVc;
        private int _disposed;
    }
}
