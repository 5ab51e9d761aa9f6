using System.Buffers.Binary;
using System.Text;

namespace TorvaLin.Shared.UsbIp;

/// Operation-phase header common to every USB/IP control exchange.
/// On the wire, all multi-byte fields are big-endian, and the two 16-bit
/// halves of <c>(version, code)</c> are packed into a single 32-bit word.
public readonly record struct OpHeader(ushort Version, ushort Code, uint Status) {

  /// <summary>
  /// The buffer must hold at least HeaderSize bytes; the version and code halves go in that order,
  /// making up the first 32-bit word.
  /// </summary>
  public void Write(Span<byte> b) {
    BinaryPrimitives.WriteUInt16BigEndian(b, Version);
    BinaryPrimitives.WriteUInt16BigEndian(b[2..], Code);
    BinaryPrimitives.WriteUInt32BigEndian(b[4..], Status);
  }

  public byte[] ToBytes() {
    var b = new byte[UsbIpProto.HeaderSize];
    Write(b);
    return b;
  }

  public static OpHeader Parse(ReadOnlySpan<byte> b) => new(
    BinaryPrimitives.ReadUInt16BigEndian(b),
    BinaryPrimitives.ReadUInt16BigEndian(b[2..]),
    BinaryPrimitives.ReadUInt32BigEndian(b[4..]));

  public static async Task<OpHeader> ReadAsync(Stream s, CancellationToken ct = default) {
    var b = new byte[UsbIpProto.HeaderSize];
    // Throws if the stream ends before all eight header bytes arrive.
    await s.ReadExactlyAsync(b, ct).ConfigureAwait(false);
    return Parse(b);
  }
}

/// One attachable USB device as carried by OP_REP_DEVLIST.
/// C layout (usbip_device): 256-byte path, 32-byte busid, then big-endian
/// busnum/devnum/speed/vendor/product/device-bcd (18 bytes), the four device
/// descriptor numbers (4 bytes) and configuration/interface counts (2 bytes)
/// — 312 bytes, no padding — followed by that many 4-byte interface entries.
public readonly record struct Udev(string Path, string BusId, ushort VendorId, ushort ProductId, int NumInterfaces);

/// Construction, parsing and pure byte translations for the protocol
/// messages. All functions are byte-exact and I/O-free except the stream
/// helpers: header reads/writes and the devlist filter, which works while
/// forwarding bytes and needs no per-byte transform.
public static class UsbIpProto {
  /// Request: list devices.
  public const ushort OpReqDevlist = 0x8005;
  /// Reply: list of devices.
  public const ushort OpRepDevlist = 0x0005;
  /// Request: import one device.
  public const ushort OpReqImport = 0x8003;
  /// Reply: import one device.
  public const ushort OpRepImport = 0x0003;

  /// Reply status: success.
  public const uint StOk = 0;
  /// Reply status: not available.
  public const uint StNa = 1;
  /// Reply status: device busy (exported).
  public const uint StDevBusy = 2;
  /// Reply status: device in error state.
  public const uint StDevErr = 3;
  /// Reply status: device not found.
  public const uint StNoDev = 4;
  /// Reply status: unexpected error.
  public const uint StError = 5;

  /// <summary>
  /// This value is written as a command word, not a small ordinal like the credit and push
  /// constants.
  /// </summary>
  public const uint CmdTurboEnable = 0x504E4454;
  public const uint CmdTurboInCredit = 5;

  public const uint RetTurboPushIn = 6;

  /// USB/IP protocol version.
  public const ushort Version = 0x0111;

  /// Common control header: version + command/status words.
  public const int HeaderSize = 8;
  /// Fixed-size ASCII host-device identifier field.
  public const int BusIdSize = 32;
  /// Fixed-size ASCII sysfs path field.
  public const int PathSize = 256;
  /// <c>usbip_usb_device</c>: path + busid + busnum + devnum + speed + vendor
  /// + product + device-bcd + deviceclass + subclass + protocol +
  /// configurationvalue + num-configurations + num-interfaces. 312 bytes on
  /// the wire.
  public const int UdevSize = 256 + 32 + 4 + 4 + 4 + 2 + 2 + 2 + 1 + 1 + 1 + 1 + 1 + 1;
  /// Per-interface triple: (class, subclass, protocol) + padding.
  public const int InterfaceSize = 4;

  const int MaxDevices = 1024;
  const int MaxInterfaces = 64;

  /// Human message per standard status.
  public static string StatusText(uint st) => st switch {
    StOk => "correcto",
    StNa => "no disponible",
    StDevBusy => "dispositivo ocupado",
    StDevErr => "error del dispositivo",
    StNoDev => "dispositivo no encontrado",
    _ => $"error {st}",
  };

  /// Reads the ASCII busid field (raw bytes kept for forwarding repacks).
  public static async Task<(string BusId, byte[] Raw)> ReadBusIdAsync(Stream s,
      CancellationToken ct = default) {
    var raw = new byte[BusIdSize];
    await s.ReadExactlyAsync(raw, ct).ConfigureAwait(false);
    return (CString(raw), raw);
  }

  /// OP_REQ_IMPORT for a (validated) busid.
  public static byte[] ImportRequest(string busId) {
    var b = new byte[HeaderSize + BusIdSize];
    new OpHeader(Version, OpReqImport, 0).Write(b);
    // At most 31 characters are copied, so the last byte of the 32-byte field stays zero and the
    // busid always ends in a NUL. Characters outside ASCII are replaced by the encoder.
    Encoding.ASCII.GetBytes(busId, 0, Math.Min(busId.Length, BusIdSize - 1))
      .CopyTo(b.AsSpan(HeaderSize));
    return b;
  }

  /// <summary>
  /// Reads a NUL-terminated ASCII field: the leading bytes before the first
  /// NUL, or the whole span decoded when there is none.
  /// </summary>
  public static string CString(ReadOnlySpan<byte> b) {
    // When there is no NUL the whole fixed field is decoded, so a 32-byte busid with no terminator
    // yields 32 characters.
    int i = b.IndexOf((byte)0);
    return Encoding.ASCII.GetString(i >= 0 ? b[..i] : b);
  }

  /// Parses the first <see cref="UdevSize"/> bytes of a <see cref="Udev"/>
  /// record. The remaining <c>NumInterfaces</c> entries are fixed-size and
  /// handled by the caller.
  public static Udev ParseUdev(ReadOnlySpan<byte> b) {
    // Only the fixed record is checked here; interface entries after it are not.
    if (b.Length < UdevSize) throw new InvalidDataException("datos USB incompletos");
    return new Udev(
      Path: CString(b[..PathSize]),
      BusId: CString(b.Slice(PathSize, BusIdSize)),
      VendorId: BinaryPrimitives.ReadUInt16BigEndian(b[(PathSize + BusIdSize + 4 + 4 + 4)..]),
      ProductId: BinaryPrimitives.ReadUInt16BigEndian(b[(PathSize + BusIdSize + 4 + 4 + 4 + 2)..]),
      NumInterfaces: b[UdevSize - 1]);
  }

  /// <summary>
  /// Reads an OP_REP_DEVLIST body from <paramref name="s"/>, keeps only the
  /// entries <paramref name="allowed"/> accepts (given busid, vendor,
  /// product) and returns a new, re-counted reply body.
  /// </summary>
  public static async Task<byte[]> FilterDevlistAsync(Stream s,
      Func<string, ushort, ushort, bool> allowed, CancellationToken ct = default) {
    var nb = new byte[4];
    await s.ReadExactlyAsync(nb, ct).ConfigureAwait(false);
    uint n = BinaryPrimitives.ReadUInt32BigEndian(nb);
    // The count comes from the peer, so it is capped before any per-device read; 1024 devices of
    // at most 568 bytes each bound the reply size.
    if (n > MaxDevices) throw new InvalidDataException($"demasiados dispositivos USB ({n})");
    using var outp = new MemoryStream();
    // The kept count is known only after every entry has been read, so four zero bytes hold its
    // place and are overwritten once the loop ends.
    outp.Write(new byte[4]); // num_exported_device placeholder
    uint kept = 0;
    for (uint i = 0; i < n; i++) {
      var udev = new byte[UdevSize];
      await s.ReadExactlyAsync(udev, ct).ConfigureAwait(false);
      // The last byte of the record is the interface count, the same byte ParseUdev reads at
      // UdevSize - 1; it is read before parsing because the interface entries must be consumed
      // from the stream whether or not the device is kept.
      int nif = udev[311];
      if (nif > MaxInterfaces) throw new InvalidDataException($"demasiadas interfaces USB ({nif})");
      // A count of zero reads nothing; the cap of 64 limits this to 256 bytes per device.
      var ifaces = new byte[nif * InterfaceSize];
      await s.ReadExactlyAsync(ifaces, ct).ConfigureAwait(false);
      var u = ParseUdev(udev);
      if (allowed(u.BusId, u.VendorId, u.ProductId)) {
        kept++;
        outp.Write(udev);
        outp.Write(ifaces);
      }
    }
    var outb = outp.ToArray();
    // The body starts with the count of entries kept, not the remote count; with nothing allowed
    // the result is just four zero bytes.
    BinaryPrimitives.WriteUInt32BigEndian(outb, kept);
    return outb;
  }
}
