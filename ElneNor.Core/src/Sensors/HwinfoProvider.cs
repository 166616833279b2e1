/*
 * Exposes sensor readings from HWiNFO's shared-memory map as SensorReading lists. Initialize or a
 * later Poll opens the map read-only and checks its signature. Poll then walks the header's group
 * and element tables through ReadAll, which uses ReadAnsi for fixed-width text and Map for kind
 * and category. Any read failure calls Release, which nulls the shared map handles so the next
 * Poll retries the connection at most once every five seconds.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using ElneNor.Core.Models;

namespace ElneNor.Core.Sensors;

/// <summary>
/// Lee el mapa de memoria de HWiNFO (HWiNFO_SENS_SM2) cuando HWiNFO está
/// abierto.
/// </summary>
public sealed class HwinfoProvider : ISensorProvider, IDisposable
{
    private const string MapName = "Global\\HWiNFO_SENS_SM2";
    private const uint Signature = 0x53695748; // "HWiS"

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private long _lastAttempt;

    public string Name => "HWiNFO";
    public bool IsActive { get; private set; }

    public void Initialize() => TryConnect();

    private bool TryConnect()
    {
        try
        {
            _mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // A map without the expected signature at offset 0 is treated as absent, so the
            // handles are released instead of kept.
            if (_view.ReadUInt32(0) != Signature)
            {
                Release();
                return false;
            }
            IsActive = true;
            return true;
        }
        catch
        {
            Release();
            return false;
        }
    }

    public IReadOnlyList<SensorReading> Poll()
    {
        if (_view is null)
        {
            long now = Environment.TickCount64;
            // While disconnected, reconnect attempts are limited to one per 5000 ms of
            // TickCount64, and calls in between return an empty list.
            if (now - _lastAttempt < 5000) return Array.Empty<SensorReading>();
            _lastAttempt = now;
            if (!TryConnect()) return Array.Empty<SensorReading>();
        }

        try
        {
            return ReadAll();
        }
        catch
        {
            // A failed read drops the handles so the next Poll goes through the reconnect path.
            Release();
            return Array.Empty<SensorReading>();
        }
    }

    private IReadOnlyList<SensorReading> ReadAll()
    {
        var v = _view!;
        // Cabecera: offsets de secciones de grupos y de lecturas.
        uint groupsOff = v.ReadUInt32(24);
        uint groupSize = v.ReadUInt32(28);
        uint groupCount = v.ReadUInt32(32);
        uint elemsOff = v.ReadUInt32(36);
        uint elemSize = v.ReadUInt32(40);
        uint elemCount = v.ReadUInt32(44);

        // An element count of zero or above 4000 is treated as an unusable header and yields no
        // readings.
        if (elemCount == 0 || elemCount > 4000) return Array.Empty<SensorReading>();

        const int nameLen = 128;

        // Nombres de grupo (cadenas de 128 bytes)
        var groups = new string[groupCount];
        for (uint g = 0; g < groupCount; g++)
        {
            uint off = groupsOff + g * groupSize;
            string u = ReadAnsi(off + 8 + nameLen, nameLen);
            // Each group record holds two 128-byte names at off+8 and off+136, and the second is
            // used unless it is empty.
            groups[g] = u.Length > 0 ? u : ReadAnsi(off + 8, nameLen);
        }

        var list = new List<SensorReading>((int)elemCount);
        for (uint i = 0; i < elemCount; i++)
        {
            // Element layout: type at +0, group index at +4, index at +8, names at +12 and +140,
            // unit at +268 and a double value at +284. For example, elemsOff 1000, elemSize 300
            // and i 2 give off 1600, with the value at 1884.
            uint off = elemsOff + i * elemSize;
            uint type = v.ReadUInt32(off);
            uint groupIdx = v.ReadUInt32(off + 4);
            uint index = v.ReadUInt32(off + 8);
            string label = ReadAnsi(off + 12 + nameLen, nameLen);
            if (label.Length == 0) label = ReadAnsi(off + 12, nameLen);
            string unit = ReadAnsi(off + 12 + nameLen * 2, 16);
            double value = v.ReadDouble(off + 12 + nameLen * 2 + 16);

            var (kind, category) = Map(type, unit);
            // A group index outside the group table falls back to the label HWiNFO.
            string group = groupIdx < groupCount ? groups[groupIdx] : "HWiNFO";
            list.Add(new SensorReading(
                Id: $"hwinfo/{groupIdx}/{index}",
                HardwareName: $"[HWiNFO] {group}",
                SensorName: label,
                Category: category,
                Kind: kind,
                Value: (float)value,
                Unit: unit));
        }
        return list;
    }

    private static (SensorKind, SensorCategory) Map(uint type, string unit)
    {
        // Types not listed, such as 0 or 4, map to Other.
        SensorKind kind = type switch
        {
            1 => SensorKind.Temperature,
            2 => SensorKind.Voltage,
            3 => SensorKind.FanRpm,
            5 => SensorKind.Power,
            6 => SensorKind.Clock,
            7 => SensorKind.Usage,
            _ => SensorKind.Other,
        };
        // Only type 3 lands in Fan; every other type, including unmapped ones, goes to Sys.
        var cat = type == 3 ? SensorCategory.Fan : SensorCategory.Sys;
        return (kind, cat);
    }

    private string ReadAnsi(long offset, int max)
    {
        var buf = new byte[max];
        _view!.ReadArray(offset, buf, 0, max);
        // Text ends at the first zero byte, or spans all max bytes if there is none, and
        // surrounding whitespace is then trimmed.
        int len = Array.IndexOf(buf, (byte)0);
        return Encoding.ASCII.GetString(buf, 0, len < 0 ? max : len).Trim();
    }

    private void Release()
    {
        _view?.Dispose();
        // Fields are nulled after disposal so that Poll's null check sees the disconnected state.
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
        IsActive = false;
    }

    public void Dispose() => Release();
}
