/*
 * Publishes a double-buffered command block into a 64 KiB named shared-memory mapping alongside
 * the bitmap overlay. Each Publish builds two commands into a reusable 256-byte buffer: a fixed
 * text string, and a sensor value that carries the sequence number. It checksums them with FNV-1a
 * and writes them into whichever of the two slots is not active. Only then does it update the
 * global header to name that slot. Every failure is swallowed, and a failed constructor leaves the
 * view null, so every later Publish does nothing. Flag files under the local application data
 * folder can turn the text and sensor bits off, or turn on periodic deliberately malformed slots.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;

namespace ElneNor.App.Overlay;

/// <summary>
/// V2 overlay pilot: publishes native command specifications beside the OBS bitmap.
/// The writer remains fail-closed: any I/O failure simply leaves the existing OBS path and
/// the native renderer's low-frequency V1 reconnection path in charge.
/// </summary>
internal sealed class NativeOsdProtocolPublisher : IDisposable
{
    /// <summary>Must match the native renderer's pilot mapping.</summary>
    private const string MappingName = "Local\\ElneNorOSDCommands";
    private const int HeaderSize = 64;
    private const long MappingSize = 64L * 1024;
    private const int SlotCount = 2;
    private const int SlotHeaderSize = 32;
    /// <summary>
    /// The header plus two slots fills the mapping exactly: 64 + 2 × (32768 − 32) = 65536 bytes.
    /// Each slot begins with its own 32-byte slot header, which leaves 32704 bytes for payload.
    /// </summary>
    private const int SlotSize = 32 * 1024 - 32;
    private const uint Magic = 0x534F5646; // "FVOS"
    private const uint BitmapBridgeCapability = 1u << 0;
    private const uint AtomicSlotsCapability = 1u << 1;
    private const uint TextCommandsCapability = 1u << 2;
    private const uint SensorValuesCapability = 1u << 3;
    private const uint NoActiveSlot = 0xFFFF_FFFFu;
    private const uint ValidationOnlyFlag = 1u << 1;
    private const ushort CommandVersion = 1;
    private const ushort TextCommand = 1;
    private const ushort SensorValueCommand = 2;
    private const int CommandHeaderSize = 32;
    private const int SensorPayloadSize = 28;
    private static readonly byte[] TitleUtf8 = Encoding.UTF8.GetBytes("FPS Vault Native Pilot");
    private static readonly byte[] SensorLabelUtf8 = Encoding.UTF8.GetBytes("Protocol Sequence");
    private static readonly byte[] SensorUnitUtf8 = Encoding.UTF8.GetBytes("frame");

    /// <summary>
    /// GetInt32 excludes its upper bound, so the id lies in 1..2147483646 and is never 0. It is
    /// fixed for this publisher's lifetime and stamped into every slot at offset 28.
    /// </summary>
    private static uint CreateSessionId() =>
        (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);

    /// <summary>
    /// The text pilot is on unless this flag file exists. The sensor check below follows the same
    /// pattern, while the stress check is inverted and is on only when its file exists.
    /// </summary>
    private static bool IsTextPilotEnabled() =>
        !File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneNor", "disable-osd-text-pilot.flag"));

    private static bool IsSensorPilotEnabled() =>
        !File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneNor", "disable-osd-sensor-pilot.flag"));

    private static bool IsMalformedStressEnabled() =>
        File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneNor", "enable-osd-malformed-stress.flag"));

    private MemoryMappedFile? _mapping;
    private MemoryMappedViewAccessor? _view;
    private uint _activeSlot = NoActiveSlot;
    /// <summary>
    /// This scratch buffer is reused for every publication, and the two commands built by
    /// BuildObservationCommands take up 136 bytes of it.
    /// </summary>
    private readonly byte[] _commandPayload = new byte[256];
    /// <summary>
    /// Each switch is read once, when the field initializers run, so creating or deleting a flag
    /// file later has no effect until a new publisher is constructed.
    /// </summary>
    private readonly bool _textPilotEnabled = IsTextPilotEnabled();
    private readonly bool _sensorPilotEnabled = IsSensorPilotEnabled();
    private readonly bool _malformedStressEnabled = IsMalformedStressEnabled();
    private readonly uint _sessionId = CreateSessionId();

    public NativeOsdProtocolPublisher()
    {
        try
        {
            // CreateOrOpen attaches to an existing mapping of this name if another process made it
            // first, so creation order between processes does not matter.
            _mapping = MemoryMappedFile.CreateOrOpen(MappingName, MappingSize);
            _view = _mapping.CreateViewAccessor(0, MappingSize, MemoryMappedFileAccess.ReadWrite);
            // Keep the V2 mapping discoverable even while the overlay is hidden.
            Publish(0, active: true);
        }
        catch
        {
            // Any failure while creating the mapping or doing the first publication leaves both
            // handles null, and Publish then returns immediately from that point on.
            _view?.Dispose();
            _mapping?.Dispose();
            _view = null;
            _mapping = null;
        }
    }

    public void Publish(uint sequence, bool active)
    {
        if (_view is null) return;
        try
        {
            // _activeSlot starts as NoActiveSlot, so the first publication goes to slot 0 and
            // later ones alternate 1, 0, 1. The slot the header currently names is never the one
            // being rewritten.
            uint nextSlot = (uint)(_activeSlot == 0 ? 1 : 0);
            // Parity changes every 30 sequences: 0–29 give 1, 30–59 give 2, and 60–89 give 1
            // again.
            uint parity = ((sequence / 30u) % 2u) + 1u;
            ulong publishTicks = unchecked((ulong)Environment.TickCount64);
            int slotOffset = HeaderSize + (int)nextSlot * SlotSize;

            int payloadByteSize = BuildObservationCommands(sequence);
            // This is kept separate from the real byte count so the stress injection can declare a
            // size that differs from what is actually written.
            int declaredPayloadSize = payloadByteSize;
            uint checksum = ComputeFnv1a(_commandPayload, payloadByteSize);

            // Stress mode alters one slot in every 20 sequences, cycling through four cases over
            // each 80. Sequence 0 is excluded, so the constructor's initial publication is
            // unaltered. For example, sequence 100 (100 % 80 = 20) gets a checksum that no longer
            // matches its payload.
            if (_malformedStressEnabled && sequence > 0)
            {
                switch (sequence % 80)
                {
                    case 20:
                        checksum ^= 0xA5A5_A5A5u;
                        break;
                    case 40:
                        // This declares a full slot's worth of payload, while only payloadByteSize
                        // bytes are actually written.
                        declaredPayloadSize = SlotSize;
                        break;
                    case 60:
                        // This sets the first command's byte-size field to 4, which is smaller
                        // than its own 32-byte header, then recomputes the checksum so the
                        // checksum still matches the altered bytes.
                        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(4, 4), 4);
                        checksum = ComputeFnv1a(_commandPayload, payloadByteSize);
                        break;
                    case 0:
                        // This replaces the first command's type with 0x7FFF, a value that is
                        // neither of the two command types built here, and again recomputes the
                        // checksum over the altered bytes.
                        BinaryPrimitives.WriteUInt16LittleEndian(_commandPayload.AsSpan(0, 2), 0x7FFF);
                        checksum = ComputeFnv1a(_commandPayload, payloadByteSize);
                        break;
                }
            }

            // Fill the inactive slot first, then flip the active slot header. A reader
            // which races with a publication observes either the old slot or seq mismatch.
            _view.Write(slotOffset + 16, 0u);
            // Slot field 16 was zeroed just above and is set to the sequence only after every
            // other slot field. So while the slot is being filled, its sequences at offsets 0 and
            // 16 differ.
            _view.Write(slotOffset + 0, sequence);
            _view.WriteArray(slotOffset + SlotHeaderSize, _commandPayload, 0, payloadByteSize);
            _view.Write(slotOffset + 4, 2u);
            _view.Write(slotOffset + 8, (uint)declaredPayloadSize);
            _view.Write(slotOffset + 12, checksum);
            // ValidationOnlyFlag marks an active publication. The text bit needs the text pilot,
            // and the sensor bit needs both pilots, so disabling text also removes sensor values.
            // When active is false, the slot flags are 0.
            uint slotFlags = (active ? ValidationOnlyFlag : 0u);
            if (active && _textPilotEnabled)
            {
                slotFlags |= TextCommandsCapability;
            }
            if (active && _textPilotEnabled && _sensorPilotEnabled)
            {
                slotFlags |= SensorValuesCapability;
            }
            _view.Write(slotOffset + 20, slotFlags);
            _view.Write(slotOffset + 24, parity);
            _view.Write(slotOffset + 28, _sessionId);
            _view.Write(slotOffset + 16, sequence);

            // The capability word at offset 20 always advertises all four bits regardless of the
            // pilot switches, while this publication's actual flags are copied to offset 44.
            _view.Write(0, Magic);
            _view.Write(4, 1u);
            _view.Write(8, 0u); // reserved
            _view.Write(12, (uint)HeaderSize);
            _view.Write(16, (uint)MappingSize);
            _view.Write(20, BitmapBridgeCapability | AtomicSlotsCapability
                | TextCommandsCapability | SensorValuesCapability);
            // Pointing the header at the freshly completed slot is the switch-over; the previous
            // slot stays untouched until the next call.
            _view.Write(24, nextSlot);
            _view.Write(32, (uint)SlotCount);
            _view.Write(36, (uint)declaredPayloadSize);
            _view.Write(40, unchecked((uint)Environment.ProcessId));
            _view.Write(44, slotFlags);
            _view.Write(48, parity);
            // The 64-bit tick count is split across two 32-bit words, with the low half at 52 and
            // the high half at 56.
            _view.Write(52, unchecked((uint)publishTicks));
            _view.Write(56, unchecked((uint)(publishTicks >> 32)));
            _view.Write(60, sequence);
            // The header sequence at 28 is written last, after the trailing copy at 60, so while
            // the header is mid-update the two copies differ.
            _view.Write(28, sequence);
            // This is updated only after every write succeeded; if a write throws, the same slot
            // is chosen again on the next call.
            _activeSlot = nextSlot;
        }
        catch
        {
            // Fail closed. OBS output and the native V1 fallback remain independent.
        }
    }

    /// <summary>
    /// Lays out two commands back to back from offset 0 and returns their total length. The title
    /// is 32 + 22 text bytes = 54. The sensor command is 32 + 28 + 17 + 5 = 82 and starts at 54, so
    /// the result is 136. The sensor's value is the sequence converted to a double.
    /// </summary>
    private int BuildObservationCommands(uint sequence)
    {
        int offset = 0;
        int titlePayload = TitleUtf8.Length;
        int titleCommandSize = CommandHeaderSize + titlePayload;
        // This is command id 1 at position (0, 0), and its color argument is the all-ones value
        // NoActiveSlot.
        WriteCommandHeader(offset, TextCommand, (uint)titleCommandSize, 1,
            0f, 0f, NoActiveSlot, (uint)titlePayload);
        TitleUtf8.CopyTo(_commandPayload, offset + CommandHeaderSize);
        offset += titleCommandSize;

        int sensorPayload = SensorPayloadSize + SensorLabelUtf8.Length + SensorUnitUtf8.Length;
        int sensorCommandSize = CommandHeaderSize + sensorPayload;
        // This is command id 2, placed at y 24, below the title.
        WriteCommandHeader(offset, SensorValueCommand, (uint)sensorCommandSize, 2,
            0f, 24f, NoActiveSlot, (uint)sensorPayload);
        int p = offset + CommandHeaderSize;
        BinaryPrimitives.WriteInt64LittleEndian(_commandPayload.AsSpan(p, 8),
            BitConverter.DoubleToInt64Bits(sequence));
        // A fixed 32-bit word goes at payload offset 8, followed by two zero words.
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(p + 8, 4), 0x5052_4F54u);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(p + 12, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(p + 16, 4), 0);
        // The label and unit lengths mark where the trailing bytes split: the label comes first
        // and the unit follows it immediately.
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(p + 20, 4), (uint)SensorLabelUtf8.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(p + 24, 4), (uint)SensorUnitUtf8.Length);
        SensorLabelUtf8.CopyTo(_commandPayload, p + SensorPayloadSize);
        SensorUnitUtf8.CopyTo(_commandPayload, p + SensorPayloadSize + SensorLabelUtf8.Length);
        offset += sensorCommandSize;
        return offset;
    }

    /// <summary>
    /// Fills the 32-byte little-endian command header. Type and version are 16-bit words, followed
    /// by byte size, id, a zero word, x and y as raw float bits, color, and data length.
    /// </summary>
    private void WriteCommandHeader(int offset, ushort type, uint byteSize, uint commandId,
        float x, float y, uint color, uint dataBytes)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_commandPayload.AsSpan(offset, 2), type);
        BinaryPrimitives.WriteUInt16LittleEndian(_commandPayload.AsSpan(offset + 2, 2), CommandVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(offset + 4, 4), byteSize);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(offset + 8, 4), commandId);
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(offset + 12, 4), 0);
        BinaryPrimitives.WriteInt32LittleEndian(_commandPayload.AsSpan(offset + 16, 4),
            BitConverter.SingleToInt32Bits(x));
        BinaryPrimitives.WriteInt32LittleEndian(_commandPayload.AsSpan(offset + 20, 4),
            BitConverter.SingleToInt32Bits(y));
        BinaryPrimitives.WriteUInt32LittleEndian(_commandPayload.AsSpan(offset + 24, 4), color);
        BinaryPrimitives.WriteUInt32LittleEndian(
            _commandPayload.AsSpan(offset + 28, 4), dataBytes);
    }

    /// <summary>
    /// Computes 32-bit FNV-1a over the first count bytes; when count is 0, it returns the offset
    /// basis 2166136261 unchanged.
    /// </summary>
    private static uint ComputeFnv1a(byte[] bytes, int count)
    {
        const uint offset = 2166136261u;
        const uint prime = 16777619u;
        uint hash = offset;
        for (int i = 0; i < count; i++)
        {
            hash ^= bytes[i];
            hash *= prime;
        }
        return hash;
    }

    /// <summary>
    /// Releases the view and mapping. Nulling them makes any later Publish return early instead of
    /// touching a disposed accessor.
    /// </summary>
    public void Dispose()
    {
        _view?.Dispose();
        _mapping?.Dispose();
        _view = null;
        _mapping = null;
    }
}
