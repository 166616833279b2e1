/*
 * Reads the shared MAHM sensor table from a named memory mapping and turns each usable entry into
 * a SensorReading. Poll opens the mapping afresh on every call and checks the header signature,
 * version, sizes and entry count. It then walks the fixed-size entries, decoding name and units
 * with ReadAnsi and choosing category and kind with Classify. Nothing is held open between polls,
 * so IsAvailable is the only state carried from one poll to the next.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using ElneNor.Core.Models;

namespace ElneNor.Core.Sensors;

// Afterburner ka mapped sensor table padho (MAHM layout). Afterburner chal raha ho tab hi mapping hoti hai.
// Layout (v2.0):
//   0: "MAHM" (4 bytes)   4: version uint (hi word 2)   8: header size    12: entry count   16: entry size
//   entries @ header size: szName[260] szUnits[260] data(f32 @1300) gpu(u32 @1316) srcId(u32 @1320)
public sealed class AfterburnerSharedMemoryProvider : ISensorProvider, IIntervalSensorProvider
{
    private const uint SigMahm = 0x4D41484D; // 'MAHM'
    private const int MaxPath = 260;
    private const int EntryNameOff = 0;
    private const int EntryUnitsOff = 260;
    private const int EntryDataOff = 1300;
    private const int EntryGpuOff = 1316;
    private const int EntrySrcIdOff = 1320;
    /// <summary>
    /// Smallest entry size accepted: the source id field starts at 1320 and its four bytes end at
    /// 1324, so a smaller reported size would put that read past the entry.
    /// </summary>
    private const int MinEntrySize = 1324;
    /// <summary>
    /// A GPU field holding this value gives "g" in the id and no GPU prefix in the label.
    /// </summary>
    private const uint GlobalGpu = 0xFFFFFFFFu;

    public int PreferredIntervalMs => 1000;

    public string Name => "MSIAfterburner";
    public bool IsAvailable { get; private set; }

    public void Initialize() { /* mapping har poll pe fresh kholte hain: file baad mein bhi aa sakti hai */ }

    public IReadOnlyList<SensorReading> Poll()
    {
        MemoryMappedFile? mmf = null;
        // Names are tried in order and the first one that opens is used; a failure on one name
        // moves on to the next.
        foreach (var name in new[] { "MAHMSharedMemory", @"Local\MAHMSharedMemory", @"Global\MAHMSharedMemory" })
        {
            try { mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read); }
            catch { continue; }
            break;
        }
        if (mmf is null) { IsAvailable = false; return Array.Empty<SensorReading>(); }
        try
        {
            // The using declaration disposes the mapping at the end of this call, so each poll
            // releases it before returning.
            using var view = mmf;
            using var acc = view.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            var cap = acc.Capacity;
            if (cap < 32) return Array.Empty<SensorReading>();
            if (acc.ReadUInt32(0) != SigMahm) return Array.Empty<SensorReading>();
            if (acc.ReadUInt32(4) >> 16 < 2) return Array.Empty<SensorReading>();
            long headerSize = acc.ReadUInt32(8);
            int count = (int)acc.ReadUInt32(12);
            long entrySize = acc.ReadUInt32(16);
            if (headerSize < 20 || entrySize < MinEntrySize || count <= 0 || count > 4096)
                return Array.Empty<SensorReading>();

            var list = new List<SensorReading>(count);
            var bufName = new byte[MaxPath];
            var bufUnits = new byte[MaxPath];
            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < count; i++)
            {
                // Entries sit back to back after the header. With a header size of 32 and an entry
                // size of 1324, entry 2 starts at 32 + 2 × 1324 = 2680. An entry that would run
                // past the view capacity ends the walk.
                long off = headerSize + i * entrySize;
                if (off + entrySize > cap) break;

                var hwName = ReadAnsi(acc, off + EntryNameOff, bufName);
                if (hwName.Length == 0) continue;
                var units = ReadAnsi(acc, off + EntryUnitsOff, bufUnits);
                var value = acc.ReadSingle(off + EntryDataOff);
                // Non-finite values and entries holding float.MaxValue are dropped instead of
                // being reported.
                if (!float.IsFinite(value) || value == float.MaxValue) continue;

                var gpu = acc.ReadUInt32(off + EntryGpuOff);
                var srcId = acc.ReadUInt32(off + EntrySrcIdOff);

                var (cat, kind) = Classify(srcId, units);
                var gpuPart = gpu == GlobalGpu ? "g" : gpu.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var id = $"mahm/{gpuPart}/{srcId:x}";
                // Ids take the form mahm/<gpu>/<source id in hex>, so gpu 0 with source 0x30 gives
                // mahm/0/30. A repeated id gets the loop index appended, as in mahm/0/30/5, which
                // keeps ids unique within one poll.
                if (!usedIds.Add(id)) id = $"{id}/{i}"; // dedupe: (source,GPU) ek hi row, phir bhi safety

                // Per-GPU entries get a prefix unless the name already starts with GPU, so gpu 1
                // with "Core clock" becomes "GPU1 Core clock".
                var label = gpu != GlobalGpu && !hwName.StartsWith("GPU", StringComparison.OrdinalIgnoreCase)
                    ? $"GPU{gpu} {hwName}"
                    : hwName;

                list.Add(new SensorReading(id, "MSI Afterburner", label, cat, kind, value, units));
            }
            IsAvailable = list.Count > 0;
            return list;
        }
        catch
        {
            IsAvailable = false;
            return Array.Empty<SensorReading>();
        }
    }

    /// <summary>
    /// Reads the whole fixed 260-byte field into a buffer the caller reuses across entries. It cuts
    /// at the first zero byte, or keeps all 260 bytes if there is none, then decodes one byte per
    /// character as Latin-1 and trims whitespace.
    /// </summary>
    private static string ReadAnsi(MemoryMappedViewAccessor acc, long offset, byte[] buf)
    {
        acc.ReadArray(offset, buf, 0, buf.Length);
        int len = Array.IndexOf(buf, (byte)0);
        if (len < 0) len = buf.Length;
        return len == 0 ? string.Empty : Encoding.Latin1.GetString(buf, 0, len).Trim();
    }

    private static (SensorCategory, SensorKind) Classify(uint srcId, string units)
    {
        // Units are compared in lower case, so "°C" and "C" both give Temperature.
        SensorKind kind = units.ToLowerInvariant() switch
        {
            "°c" or "c" => SensorKind.Temperature,
            "mhz" or "ghz" => SensorKind.Clock,
            "%" => SensorKind.Load,
            "v" => SensorKind.Voltage,
            "w" => SensorKind.Power,
            "rpm" => SensorKind.FanRpm,
            "mb" or "gb" => SensorKind.Data,
            _ => SensorKind.Other,
        };

        // Source id ranges are checked from top to bottom and anything unmatched falls to Gpu. An
        // RPM unit then forces Fan, so source 200 with units "RPM" ends up as Fan with kind
        // FanRpm.
        SensorCategory cat = srcId switch
        {
            >= 80 and <= 86 => SensorCategory.Other,
            128 or 144 or 160 or 256 or 241 => SensorCategory.Cpu,
            >= 145 and <= 147 or 243 => SensorCategory.Memory,
            242 => SensorCategory.Motherboard,
            >= 16 and <= 21 => SensorCategory.Fan,
            _ => SensorCategory.Gpu,
        };
        if (kind == SensorKind.FanRpm)
            cat = SensorCategory.Fan;
        return (cat, kind);
    }

    public void Dispose() { }
}
