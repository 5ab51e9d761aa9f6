/*
 * Routes USB transfers from a session onto a WinUSB device and reports each outcome with a Linux
 * errno-style status. Control requests are serialized through _ep0Gate; some standard requests are
 * answered or emulated locally, and Microsoft OS 1.0 descriptor requests are read from the device,
 * then merged or synthesized when ADB or fastboot interfaces are present. Bulk and interrupt
 * transfers are serialized per pipe through each pipe's Gate. Both paths end in
 * ExecuteOverlappedIoAsync, which starts an overlapped WinUSB call on unmanaged buffers. When the
 * call is pending, freeing those buffers becomes the job of a thread-pool wait callback.
 * MapWin32ToLinuxErrno translates Win32 failures into errno values.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using TorvaLin.Shared;
using static TorvaLin.Shared.UsbDescriptorConstants;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// Backend real de Evteza para Windows. Reutiliza el propio driver WinUSB
/// del dispositivo para rutear transferencias (control, IN, OUT) hacia el
/// dispositivo físico.
/// </summary>
internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
	private sealed partial class Win32EvtezaSession : IEvtezaSession, IAsyncDisposable
	{
		public async Task<EvtezaTransferResult> ControlTransferAsync(EvtezaSetupPacket setup, byte[] outData, uint transferFlags, CancellationToken ct)
		{
			// Disposal is checked here and again once the gate is held, because the session can be
			// disposed while this call waits.
			if (Volatile.Read(ref _disposed) != 0)
			{
				return new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, 0);
			}
			try
			{
				await _ep0Gate.WaitAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Cancellation while waiting for the gate is returned as a connection-reset status
				// instead of an exception.
				return new EvtezaTransferResult(LinuxErrnoConnReset, Array.Empty<byte>(), 0, 0);
			}
			try
			{
				if (Volatile.Read(ref _disposed) != 0)
				{
					return new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, 0);
				}

				// SET_FEATURE(PORT_RESET) sobre el puerto: se reinician todas las tuberías.
				if (setup.RequestType == 0x23 && setup.Request == 3 && setup.Value == 4)
				{
					// The port reset is not forwarded; every pipe is reset on the host side and
					// success is reported.
					ResetAllPipes();
					return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
				}

				// Only requests with RequestKind 0 reach the locally handled cases below; all
				// others go on to the MS OS handling and plain forwarding.
				if (setup.RequestKind == 0)
				{
					// GET_DESCRIPTOR en dispositivos compuestos: lectura raw a través del hub.
					if (_isCompositeChildren && setup.RequestType == 0x80 && setup.Request == 6)
					{
						// wValue carries the descriptor type in its high byte and the index in its
						// low byte, so 0x03EE is string descriptor 0xEE.
						if (TryGetRawDescriptorFromHub(_hubPath, _hubPort, setup.Value, setup.Index, setup.Length, out byte[] rawDescriptor))
						{
							// A vendor code found in the hub-read 0xEE string becomes the code
							// that later MS OS requests must match, and clearing _synthesizedMsOs
							// makes those requests query the device.
							if (setup.Value == 0x03EE && TryExtractMsOsVendorCodeFromString0xEE(rawDescriptor, out byte rawVendorCode))
							{
								_msOsVendorCode = rawVendorCode;
								_synthesizedMsOs = false;
							}
							return new EvtezaTransferResult(0, rawDescriptor, rawDescriptor.Length, 0);
						}
						// If the hub read fails, a 0xEE string with vendor code 0xA5 is
						// synthesized and marked as synthesized, so later wIndex 4 and 5 requests
						// skip the device.
						if (setup.Value == 0x03EE && HasAnyAdbOrFastbootInterface(_interfaces))
						{
							_msOsVendorCode = 0xA5;
							_synthesizedMsOs = true;
							byte[] synthesizedString = BuildMsOsString0xEEDescriptor(setup.Length, 0xA5);
							return new EvtezaTransferResult(0, synthesizedString, synthesizedString.Length, 0);
						}
					}

					// SET_ADDRESS: lo gestiona el host físico.
					if (setup.RequestType == 0 && setup.Request == 5)
					{
						return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
					}

					// SET_CONFIGURATION
					if (setup.RequestType == 0 && setup.Request == 9)
					{
						ushort configValue = setup.Value;
						bool allowOtherConfigs = _isCompositeChildren || _isApple;
						// Accepted values are 0, the active configuration, or, when either flag is
						// set, any value up to _numConfigurations. Example: active 1 of 2 on a
						// plain device rejects 2 with EPIPE. Only _selectedConfig changes; no
						// configuration is sent to the device.
						if (configValue == 0 || configValue == _activeConfig || (allowOtherConfigs && configValue <= _numConfigurations))
						{
							// Value 0 is stored as _activeConfig, so GET_CONFIGURATION never
							// reports 0 afterwards.
							_selectedConfig = configValue == 0 ? _activeConfig : (byte)configValue;
							if (configValue != 0)
							{
								ResetAllPipes();
							}
							return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
						}
						Diag.Note($"evteza: [{BusId}] SET_CONFIGURATION {configValue} rechazado (activa {_activeConfig} de {_numConfigurations})");
						return new EvtezaTransferResult(LinuxErrnoPipe, Array.Empty<byte>(), 0, 0);
					}

					// GET_CONFIGURATION
					if (setup.RequestType == 0x80 && setup.Request == 8 && setup.Length >= 1)
					{
						return new EvtezaTransferResult(0, new byte[] { _selectedConfig }, 1, 0);
					}

					// SET_INTERFACE
					if (setup.RequestType == 0x01 && setup.Request == 11)
					{
						// Only the low byte of wIndex is used, so wIndex 0x0102 selects interface
						// 2.
						byte interfaceNumber = (byte)(setup.Index & 0xFF);
						byte alternateSetting = (byte)(setup.Value & 0xFF);
						if (!_ifaceByNumber.TryGetValue(interfaceNumber, out SafeWinUsbHandle interfaceHandle))
						{
							return new EvtezaTransferResult(LinuxErrnoInval, Array.Empty<byte>(), 0, 0);
						}
						// Pending transfers on every pipe of this interface are aborted before
						// switching; abort exceptions are ignored so the switch still proceeds.
						foreach (var entry in _pipesByAddress.ToArray())
						{
							if (ReferenceEquals(entry.Value.InterfaceHandle, interfaceHandle))
							{
								try
								{
									WinUsb_AbortPipe(entry.Value.InterfaceHandle, entry.Value.PipeId);
								}
								catch
								{
								}
							}
						}
						if (!WinUsb_SetCurrentAlternateSetting(interfaceHandle, alternateSetting))
						{
							return new EvtezaTransferResult(MapWin32ToLinuxErrno(Marshal.GetLastWin32Error()), Array.Empty<byte>(), 0, 0);
						}
						// The pipe map is rebuilt for the new alternate setting so endpoint
						// addresses resolve to the pipes it exposes.
						RegisterInterfacePipes(interfaceHandle, alternateSetting);
						return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
					}

					// GET_INTERFACE
					if (setup.RequestType == 0x81 && setup.Request == 10 && setup.Length >= 1)
					{
						byte queriedInterface = (byte)(setup.Index & 0xFF);
						if (!_ifaceByNumber.TryGetValue(queriedInterface, out SafeWinUsbHandle queriedHandle))
						{
							return new EvtezaTransferResult(LinuxErrnoInval, Array.Empty<byte>(), 0, 0);
						}
						// If WinUSB cannot report the setting, the value from _altByInterface is
						// used, or 0 when none is recorded.
						if (!WinUsb_GetCurrentAlternateSetting(queriedHandle, out byte currentAlt))
						{
							currentAlt = _altByInterface.GetValueOrDefault(queriedInterface, (byte)0);
						}
						return new EvtezaTransferResult(0, new byte[] { currentAlt }, 1, 0);
					}

					// CLEAR_FEATURE(ENDPOINT_HALT)
					if (setup.RequestType == 0x02 && setup.Request == 1 && setup.Value == 0)
					{
						byte endpointAddress = (byte)(setup.Index & 0xFF);
						// Endpoint number 0 has no halt to clear, so the request succeeds without
						// any call.
						if ((endpointAddress & 0x0F) == 0)
						{
							return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
						}
						if (!_pipesByAddress.TryGetValue(endpointAddress, out PipeState haltPipe))
						{
							return new EvtezaTransferResult(LinuxErrnoPipe, Array.Empty<byte>(), 0, 0);
						}
						try
						{
							WinUsb_AbortPipe(haltPipe.InterfaceHandle, haltPipe.PipeId);
						}
						catch
						{
						}
						// In soft mode, a pipe not marked as stalled is not reset. Only its cached
						// short-packet policy is dropped.
						if (_softClearEndpointHalt && Volatile.Read(ref haltPipe.HaltedByStall) == 0)
						{
							lock (_pipeGate)
							{
								// Null matches neither true nor false, so the next OUT transfer
								// writes the policy again.
								haltPipe.ShortPacketTerminate = null;
							}
							return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
						}
						if (!WinUsb_ResetPipe(haltPipe.InterfaceHandle, haltPipe.PipeId))
						{
							int resetError = Marshal.GetLastWin32Error();
							Diag.Note($"evteza: [{BusId}] CLEAR_FEATURE(ENDPOINT_HALT) 0x{endpointAddress:X2} falló (Win32 {resetError})");
							return new EvtezaTransferResult(MapWin32ToLinuxErrno(resetError), Array.Empty<byte>(), 0, resetError);
						}
						// The stall mark is cleared only after WinUSB_ResetPipe succeeds.
						Volatile.Write(ref haltPipe.HaltedByStall, 0);
						lock (_pipeGate)
						{
							haltPipe.ShortPacketTerminate = null;
						}
						return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
					}

					// SET_FEATURE / CLEAR_FEATURE sobre dispositivo o interfaz: se ignoran.
					if ((setup.RequestType == 0 || setup.RequestType == 1) && (setup.Request == 1 || setup.Request == 3))
					{
						return new EvtezaTransferResult(0, Array.Empty<byte>(), 0, 0);
					}
				}

				// Computed once here and used by both MS OS branches and by the 0xEE string
				// fallback after forwarding.
				bool hasAnyAdbOrFastboot = HasAnyAdbOrFastbootInterface(_interfaces);

				// MS OS Extended Compat ID (wIndex 4).
				if (setup.RequestType == 0xC0 && setup.Value == 0 && setup.Index == 4)
				{
					if (!_synthesizedMsOs)
					{
						if (hasAnyAdbOrFastboot)
						{
							byte[] cachedCompat = _cachedMergedMsOsCompatId;
							// The merged reply is reused only for the same bRequest it was built
							// with, truncated to the requested wLength.
							if (cachedCompat != null && cachedCompat.Length > 0 && _cachedMergedMsOsVc == setup.Request)
							{
								int cachedLength = Math.Min((int)setup.Length, cachedCompat.Length);
								return new EvtezaTransferResult(0, cachedCompat[..cachedLength], cachedLength, 0);
							}
						}
						WINUSB_SETUP_PACKET compatPkt = new WINUSB_SETUP_PACKET
						{
							RequestType = setup.RequestType,
							Request = setup.Request,
							Value = setup.Value,
							Index = setup.Index,
							Length = setup.Length
						};
						EvtezaTransferResult deviceCompat = await ExecuteControlOverlappedAsync(_iface0, compatPkt, null, setup.Length, true, ct).ConfigureAwait(false);
						if (deviceCompat.Status == 0)
						{
							int compatLength = Math.Min(deviceCompat.ActualLength, deviceCompat.Data.Length);
							// A valid device reply fixes the vendor code to this bRequest if none
							// was known yet.
							if (IsValidMsOsExtendedCompatId(deviceCompat.Data.AsSpan(0, compatLength)))
							{
								_msOsVendorCode ??= setup.Request;
								if (!hasAnyAdbOrFastboot)
								{
									return deviceCompat;
								}
								// The first four bytes hold the total length. Example: a 16-byte
								// read that reports 40 is read again at 40 bytes so the merge sees
								// every function section; if the re-read fails, the shorter copy
								// is merged.
								uint totalLength = BinaryPrimitives.ReadUInt32LittleEndian(deviceCompat.Data.AsSpan(0, 4));
								byte[] fullDevCompat = deviceCompat.Data.AsSpan(0, compatLength).ToArray();
								if (totalLength > (uint)compatLength && totalLength >= 16u && totalLength <= 4096u)
								{
									WINUSB_SETUP_PACKET fullPkt = compatPkt;
									fullPkt.Length = (ushort)totalLength;
									EvtezaTransferResult fullCompat = await ExecuteControlOverlappedAsync(_iface0, fullPkt, null, (int)totalLength, true, ct).ConfigureAwait(false);
									int fullLength = Math.Min(fullCompat.ActualLength, fullCompat.Data.Length);
									if (fullCompat.Status == 0 && IsValidMsOsExtendedCompatId(fullCompat.Data.AsSpan(0, fullLength)))
									{
										fullDevCompat = fullCompat.Data.AsSpan(0, fullLength).ToArray();
									}
								}
								// The merged descriptor is cached together with its vendor code
								// for the shortcut above.
								byte[] merged = MergeMsOsAdbExtendedCompatIdDescriptor(fullDevCompat, _interfaces);
								_cachedMergedMsOsCompatId = merged;
								_cachedMergedMsOsVc = setup.Request;
								int mergedLength = Math.Min((int)setup.Length, merged.Length);
								return new EvtezaTransferResult(0, merged[..mergedLength], mergedLength, 0);
							}
							// A status-0 reply that is not a valid compat ID is returned unchanged
							// when a different vendor code is already known.
							if (_msOsVendorCode.HasValue && _msOsVendorCode.Value != setup.Request)
							{
								return deviceCompat;
							}
						}
					}
					// Synthesis applies when no vendor code is known or this bRequest matches it;
					// an empty result falls through to plain forwarding.
					if (hasAnyAdbOrFastboot && (!_msOsVendorCode.HasValue || setup.Request == _msOsVendorCode.Value))
					{
						_msOsVendorCode ??= setup.Request;
						_synthesizedMsOs = true;
						byte[] synthesizedCompat = BuildMsOsAdbExtendedCompatIdDescriptor(_interfaces, setup.Length);
						if (synthesizedCompat.Length != 0)
						{
							return new EvtezaTransferResult(0, synthesizedCompat, synthesizedCompat.Length, 0);
						}
					}
				}

				// MS OS Extended Properties (wIndex 5).
				if ((setup.RequestType == 0xC1 || setup.RequestType == 0xC0) && setup.Index == 5 && setup.Value >> 8 == 0)
				{
					// With wIndex 5, the low byte of wValue is the interface number; the high byte
					// must be 0.
					byte targetIfNum = (byte)(setup.Value & 0xFF);
					bool isAdbOrFastboot = IsAdbOrFastbootInterface(_interfaces, targetIfNum);
					// With a known vendor code, bRequest must match it; without one, only ADB or
					// fastboot interfaces are handled here.
					bool matchesVendorCode = _msOsVendorCode.HasValue ? setup.Request == _msOsVendorCode.Value : isAdbOrFastboot;
					if (matchesVendorCode)
					{
						// Only interface 5 with an open handle is queried directly, and only when
						// descriptors are not synthesized.
						if (!_synthesizedMsOs && targetIfNum == 5 && _ifaceByNumber.TryGetValue((byte)5, out SafeWinUsbHandle propertiesHandle))
						{
							WINUSB_SETUP_PACKET propertiesPkt = new WINUSB_SETUP_PACKET
							{
								RequestType = setup.RequestType,
								Request = setup.Request,
								Value = setup.Value,
								Index = setup.Index,
								Length = setup.Length
							};
							EvtezaTransferResult deviceProperties = await ExecuteControlOverlappedAsync(propertiesHandle, propertiesPkt, null, setup.Length, true, ct).ConfigureAwait(false);
							// The device's answer is used only when it holds non-empty properties;
							// otherwise synthesis or forwarding follows.
							if (HasNonEmptyMsOsExtendedProperties(deviceProperties, setup.Length))
							{
								return deviceProperties;
							}
						}
						if (isAdbOrFastboot)
						{
							byte[] synthesizedProperties = BuildMsOsAdbExtendedPropertiesDescriptor(setup.Length);
							return new EvtezaTransferResult(0, synthesizedProperties, synthesizedProperties.Length, 0);
						}
						// Masking with 0xE0 keeps direction and type but sets the recipient to
						// device, so 0xC1 becomes 0xC0.
						if (!_synthesizedMsOs && targetIfNum != 5)
						{
							// Se reenvía con destinatario dispositivo.
							WINUSB_SETUP_PACKET devicePropertiesPkt = new WINUSB_SETUP_PACKET
							{
								RequestType = (byte)(setup.RequestType & 0xE0),
								Request = setup.Request,
								Value = setup.Value,
								Index = setup.Index,
								Length = setup.Length
							};
							return await ExecuteControlOverlappedAsync(_iface0, devicePropertiesPkt, null, setup.Length, true, ct).ConfigureAwait(false);
						}
						// No route applies, so a stall is reported as EPIPE.
						return new EvtezaTransferResult(LinuxErrnoPipe, Array.Empty<byte>(), 0, 0);
					}
				}

				// Ruteo según destinatario: interfaz o endpoint.
				SafeWinUsbHandle target = _iface0;
				// Recipient 1 is an interface and 2 is an endpoint; an unknown interface or
				// endpoint falls back to _iface0.
				if (setup.Recipient == 1)
				{
					if (_ifaceByNumber.TryGetValue((byte)(setup.Index & 0xFF), out SafeWinUsbHandle recipientInterface))
					{
						target = recipientInterface;
					}
				}
				else if (setup.Recipient == 2)
				{
					if (_pipesByAddress.TryGetValue((byte)(setup.Index & 0xFF), out PipeState recipientPipe))
					{
						target = recipientPipe.InterfaceHandle;
					}
				}
				WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET
				{
					RequestType = setup.RequestType,
					Request = setup.Request,
					Value = setup.Value,
					Index = setup.Index,
					Length = setup.Length
				};
				// IN transfers size the buffer from wLength; OUT transfers use the payload length,
				// or 0 when outData is null.
				int transferLength = setup.IsIn ? setup.Length : (outData?.Length ?? 0);
				EvtezaTransferResult result = await ExecuteControlOverlappedAsync(target, packet, setup.IsIn ? null : outData, transferLength, setup.IsIn, ct).ConfigureAwait(false);

				// String descriptor 0xEE (MS OS 1.0).
				if (setup.RequestType == 0x80 && setup.Request == 6 && setup.Value == 0x03EE)
				{
					// A vendor code found in the device's reply is recorded and the reply
					// returned; on failure or no code, a string is synthesized when ADB or
					// fastboot interfaces exist.
					if (result.Status == 0)
					{
						int stringLength = Math.Min(result.ActualLength, result.Data.Length);
						if (TryExtractMsOsVendorCodeFromString0xEE(result.Data.AsSpan(0, stringLength), out byte deviceVendorCode))
						{
							_msOsVendorCode = deviceVendorCode;
							_synthesizedMsOs = false;
							return result;
						}
					}
					if (hasAnyAdbOrFastboot)
					{
						_msOsVendorCode = 0xA5;
						_synthesizedMsOs = true;
						byte[] synthesizedOsString = BuildMsOsString0xEEDescriptor(setup.Length, 0xA5);
						return new EvtezaTransferResult(0, synthesizedOsString, synthesizedOsString.Length, 0);
					}
				}
				return result;
			}
			finally
			{
				// Released on every path, including the early returns inside the try block.
				_ep0Gate.Release();
			}
		}

		public async Task<EvtezaTransferResult> BulkOrInterruptTransferAsync(uint endpointNumber, bool isIn, byte[] outData, int length, uint transferFlags, CancellationToken ct)
		{
			if (Volatile.Read(ref _disposed) != 0)
			{
				return new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, 0);
			}
			// Only the low four bits of the endpoint number are kept, with 0x80 added for IN;
			// endpoint 2 IN becomes 0x82. An unregistered address returns ENODEV.
			byte endpointAddress = (byte)((isIn ? 0x80 : 0) | (int)(endpointNumber & 0x0Fu));
			if (!_pipesByAddress.TryGetValue(endpointAddress, out PipeState pipe))
			{
				return new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, 0);
			}
			try
			{
				// Each pipe has its own gate, so transfers on one pipe run one at a time while
				// different pipes can run concurrently.
				await pipe.Gate.WaitAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				return new EvtezaTransferResult(LinuxErrnoConnReset, Array.Empty<byte>(), 0, 0);
			}
			try
			{
				if (Volatile.Read(ref _disposed) != 0)
				{
					return new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, 0);
				}
				if (!isIn)
				{
					// URB_ZERO_PACKET: se ajusta SHORT_PACKET_TERMINATE en la tubería.
					int outLength = outData?.Length ?? 0;
					// A zero-length packet is needed only when the flag is set and the payload
					// fills whole packets. Example: max packet 512 and 1024 bytes gives true; 1000
					// bytes gives false.
					bool zeroLengthPacket = (transferFlags & 0x40u) != 0u && pipe.MaxPacketSize > 0 && outLength > 0 && outLength % pipe.MaxPacketSize == 0;
					// The policy is written only when it changes, under _pipeGate, which the
					// halt-clearing code also takes before resetting the cached value.
					lock (_pipeGate)
					{
						if (pipe.ShortPacketTerminate != zeroLengthPacket)
						{
							SetBoolPipePolicy(pipe.InterfaceHandle, pipe.PipeId, 1u, zeroLengthPacket);
							pipe.ShortPacketTerminate = zeroLengthPacket;
						}
					}
				}
				// A negative IN length is clamped to 0.
				int bufLen = isIn ? Math.Max(0, length) : (outData?.Length ?? 0);
				EvtezaTransferResult result = await ExecutePipeOverlappedAsync(pipe.InterfaceHandle, pipe.PipeId, isIn, outData, bufLen, ct).ConfigureAwait(false);
				// Only the first failure per pipe is logged, except aborted operations;
				// Interlocked.Exchange on FailureLogged makes sure only one caller logs.
				if (result.Status != 0 && result.Win32Error != 0 && result.Win32Error != ERROR_OPERATION_ABORTED && Interlocked.Exchange(ref pipe.FailureLogged, 1) == 0)
				{
					Diag.Note($"evteza: [{BusId}] primer fallo en tubería 0x{pipe.PipeId:X2} ({(isIn ? "IN" : "OUT")}, {bufLen} B): Win32 {result.Win32Error} -> errno {result.Status}");
				}
				// Success clears the stall mark and EPIPE sets it; other errors leave it
				// unchanged. CLEAR_FEATURE reads this mark in soft mode.
				if (result.Status == 0)
				{
					Volatile.Write(ref pipe.HaltedByStall, 0);
				}
				else if (result.Status == LinuxErrnoPipe)
				{
					Volatile.Write(ref pipe.HaltedByStall, 1);
				}
				// URB_SHORT_NOT_OK: una lectura corta se informa como EREMOTEIO.
				if (result.Status == 0 && isIn && (transferFlags & 0x1u) != 0u && result.ActualLength < bufLen)
				{
					return new EvtezaTransferResult(-121, result.Data, result.ActualLength, 0);
				}
				return result;
			}
			finally
			{
				pipe.Gate.Release();
			}
		}

		private async Task<EvtezaTransferResult> ExecuteControlOverlappedAsync(SafeWinUsbHandle iface, WINUSB_SETUP_PACKET setup, byte[] outData, int bufLen, bool isIn, CancellationToken ct)
		{
			// Control transfers pass no pipe id, so cancellation depends only on CancelIoEx.
			OverlappedStarter starter = (nint buffer, int bufferLength, nint overlapped, out uint transferred) =>
				WinUsb_ControlTransfer(iface, setup, buffer, (uint)bufferLength, out transferred, overlapped);
			return await ExecuteOverlappedIoAsync(iface, null, isIn, outData, bufLen, starter, ct).ConfigureAwait(false);
		}

		private async Task<EvtezaTransferResult> ExecutePipeOverlappedAsync(SafeWinUsbHandle iface, byte pipeId, bool isIn, byte[] outData, int bufLen, CancellationToken ct)
		{
			// The same starter shape serves both directions; isIn chooses between reading and
			// writing the pipe.
			OverlappedStarter starter = (nint buffer, int bufferLength, nint overlapped, out uint transferred) => isIn
				? WinUsb_ReadPipe(iface, pipeId, buffer, (uint)bufferLength, out transferred, overlapped)
				: WinUsb_WritePipe(iface, pipeId, buffer, (uint)bufferLength, out transferred, overlapped);
			return await ExecuteOverlappedIoAsync(iface, pipeId, isIn, outData, bufLen, starter, ct).ConfigureAwait(false);
		}

		private async Task<EvtezaTransferResult> ExecuteOverlappedIoAsync(SafeWinUsbHandle iface, byte? abortPipeId, bool isIn, byte[] outData, int bufLen, OverlappedStarter starter, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{
				return new EvtezaTransferResult(LinuxErrnoConnReset, Array.Empty<byte>(), 0, 0);
			}
			// At least one byte is allocated so a zero-length transfer still has a valid buffer
			// pointer.
			int allocLength = Math.Max(1, bufLen);
			nint bufPtr = Marshal.AllocHGlobal(allocLength);
			nint ovPtr = Marshal.AllocHGlobal(OverlappedStructSize);
			ManualResetEvent evt = null;
			bool cleanupHere = true;
			try
			{
				if (!isIn && outData != null && outData.Length > 0 && bufLen > 0)
				{
					// The OUT payload is copied into the unmanaged buffer, bounded by the
					// allocated size.
					Marshal.Copy(outData, 0, bufPtr, Math.Min(outData.Length, allocLength));
				}
				// The OVERLAPPED block is zeroed before the event handle is written at its offset,
				// so the driver signals that event when the call completes.
				Marshal.Copy(ZeroOverlapped, 0, ovPtr, OverlappedStructSize);
				evt = new ManualResetEvent(false);
				Marshal.WriteIntPtr(ovPtr, OverlappedEventOffset, evt.SafeWaitHandle.DangerousGetHandle());
				// On immediate completion, the result is built here and the finally block frees
				// the memory.
				if (starter(bufPtr, bufLen, ovPtr, out uint transferred))
				{
					byte[] immediateData = ExtractInData(isIn, bufPtr, (int)transferred);
					return new EvtezaTransferResult(0, immediateData, (int)transferred, 0);
				}
				int startError = Marshal.GetLastWin32Error();
				// Any start error other than pending is returned with both the mapped errno and
				// the raw Win32 code.
				if (startError != ERROR_IO_PENDING)
				{
					return new EvtezaTransferResult(MapWin32ToLinuxErrno(startError), Array.Empty<byte>(), 0, startError);
				}

				// La operación queda pendiente: la liberación pasa al callback de finalización.
				cleanupHere = false;
				// Counts pending operations; the completion callback decrements the count.
				Interlocked.Increment(ref _pendingIo);
				var tcs = new TaskCompletionSource<EvtezaTransferResult>(TaskCreationOptions.RunContinuationsAsynchronously);
				var waitState = new OverlappedWaitState();
				ManualResetEvent capturedEvt = evt;
				// The wait never times out and runs once. The callback owns ovPtr, bufPtr and the
				// event from this point.
				RegisteredWaitHandle registeredWait = ThreadPool.RegisterWaitForSingleObject(capturedEvt, (_, _) =>
				{
					try
					{
						// The event is already signalled, so the result is read without waiting.
						if (WinUsb_GetOverlappedResult(iface, ovPtr, out uint completedBytes, false))
						{
							byte[] completedData = ExtractInData(isIn, bufPtr, (int)completedBytes);
							tcs.TrySetResult(new EvtezaTransferResult(0, completedData, (int)completedBytes, 0));
						}
						else
						{
							int completionError = Marshal.GetLastWin32Error();
							tcs.TrySetResult(new EvtezaTransferResult(MapWin32ToLinuxErrno(completionError), Array.Empty<byte>(), 0, completionError));
						}
					}
					catch (Exception)
					{
						// An exception while reading the result is reported as a disconnected
						// device.
						tcs.TrySetResult(new EvtezaTransferResult(LinuxErrnoNoDev, Array.Empty<byte>(), 0, ERROR_DEVICE_NOT_CONNECTED));
					}
					finally
					{
						Interlocked.Decrement(ref _pendingIo);
						CancellationTokenRegistration completedReg;
						// Under the lock, the operation is marked completed and the registrations
						// are taken. The cancel callback checks Completed under the same lock, so
						// it can never use ovPtr after it is freed.
						lock (waitState.Sync)
						{
							waitState.Completed = true;
							waitState.WaitHandle?.Unregister(null);
							waitState.WaitHandle = null;
							completedReg = waitState.CtReg;
							waitState.CtReg = default;
						}
						completedReg.Dispose();
						Marshal.FreeHGlobal(ovPtr);
						Marshal.FreeHGlobal(bufPtr);
						capturedEvt.Dispose();
					}
				}, null, -1, true);
				// Cancellation calls CancelIoEx on the interface's file handle, or on
				// _deviceFiles[0] if none is mapped. When that fails and a pipe id is known, the
				// pipe is aborted as well.
				CancellationTokenRegistration ctReg = ct.Register(() =>
				{
					lock (waitState.Sync)
					{
						if (!waitState.Completed)
						{
							try
							{
								if (!CancelIoEx(_fileByIface.GetValueOrDefault(iface, _deviceFiles[0]), ovPtr) && abortPipeId.HasValue)
								{
									WinUsb_AbortPipe(iface, abortPipeId.Value);
								}
							}
							catch (ObjectDisposedException)
							{
							}
						}
					}
				});
				bool alreadyCompleted;
				// The handles are published only if the callback has not run; if it already ran,
				// it saw null handles, so they are released here.
				lock (waitState.Sync)
				{
					alreadyCompleted = waitState.Completed;
					if (!alreadyCompleted)
					{
						waitState.WaitHandle = registeredWait;
						waitState.CtReg = ctReg;
					}
				}
				if (alreadyCompleted)
				{
					registeredWait.Unregister(null);
					ctReg.Dispose();
				}
				// Cancellation surfaces as a status in the result, never as an exception from this
				// await.
				return await tcs.Task.ConfigureAwait(false);
			}
			finally
			{
				// Memory is freed here only when no overlapped call is left pending.
				if (cleanupHere)
				{
					evt?.Dispose();
					Marshal.FreeHGlobal(ovPtr);
					Marshal.FreeHGlobal(bufPtr);
				}
			}
		}

		private static byte[] ExtractInData(bool isIn, nint bufPtr, int transferred)
		{
			// OUT transfers and zero-byte completions return an empty array; otherwise exactly the
			// transferred bytes are copied.
			if (!isIn || transferred <= 0)
			{
				return Array.Empty<byte>();
			}
			byte[] data = new byte[transferred];
			Marshal.Copy(bufPtr, data, 0, transferred);
			return data;
		}

		/// <summary>
		/// Codes not listed map to EPROTO; 0 stays 0.
		/// </summary>
		private static int MapWin32ToLinuxErrno(int win32Err)
		{
			switch (win32Err)
			{
			case 0:
				return 0;
			case ERROR_OPERATION_ABORTED:
				return LinuxErrnoConnReset;
			case 121: // ERROR_SEM_TIMEOUT
			case 1460: // ERROR_TIMEOUT
				return LinuxErrnoTimedOut;
			case ERROR_GEN_FAILURE: // STALL
				return LinuxErrnoPipe;
			case 2:
			case 21:
			case 22:
			case 433:
			case ERROR_DEVICE_NOT_CONNECTED:
				return LinuxErrnoNoDev;
			case 234: // ERROR_MORE_DATA
				return LinuxErrnoOverflow;
			case 87: // ERROR_INVALID_PARAMETER
				return LinuxErrnoInval;
			default:
				return LinuxErrnoProto;
			}
		}
	}
}
