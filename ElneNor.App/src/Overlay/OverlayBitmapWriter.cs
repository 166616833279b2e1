/*
 * Periodically renders a WPF element into a premultiplied BGRA image, crops it to its visible
 * content, and copies it into a fixed-size named shared-memory region. A DispatcherTimer, started
 * by Start, drives CaptureAndWrite, while SetVisible, SetDemoWatermark and Stop rewrite only
 * header words. Every header update bumps the frame counter at offset 20 last. All paths except
 * SetDemoWatermark then pass that same frame number to the NativeOsdProtocolPublisher this writer
 * owns. If the region cannot be created, capture and header updates do nothing.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElneNor.App.Overlay;

/// <summary>
/// Renders a WPF FrameworkElement tree into a pre-multiplied BGRA shared-memory region at
/// ~10 Hz. A native hook reads the region and draws it over the captured game frame.
///
/// Shared memory layout ({Local}ElneNorOverlayBitmap):
///   [0..3]   magic = 'AVPF' (0x41 0x56 0x50 0x46)
///   [4..7]   version u32 = 1; bit 31 = hidden, bit 30 = demo watermark
///   [8..11]  width  u32
///   [12..15] height u32
///   [16..19] stride u32 (width*4, but stored explicitly)
///   [20..23] frame  u32 monotonic frame counter (consumer polls this)
///   [24..27] display corner u32 (0..3)
///   [28..31] packed i16 offsets: low half = x, high half = y
///   [32..]   BGRA payload, premultiplied alpha (PixelFormats.Pbgra32)
/// </summary>
public sealed class OverlayBitmapWriter : IDisposable
{
    private const string ShmName = "Local\\ElneNorOverlayBitmap";
    // Fixed worst-case size; larger layouts are clipped to it.
    private const int MaxW = 4096, MaxH = 2304;
    private const int HeaderSize = 32;
    private const uint Magic = 0x46505641u; // 'AVPF' little-endian
    private const uint ProtocolVersion = 1u;
    // Version word flags: bit 31 = host override (force-hide), bit 30 = demo watermark.
    private const uint HiddenFlag = 0x80000000u;
    private const uint DemoWatermarkFlag = 0x40000000u;

    private readonly FrameworkElement _target;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// These buffers grow to the largest render seen and never shrink; _tightBuffer does the same
    /// for cropped frames.
    /// </summary>
    private byte[] _buffer = Array.Empty<byte>();
    private byte[] _tightBuffer = Array.Empty<byte>();

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;
    private uint _frame;
    /// <summary>
    /// This is mirrored into the hidden bit. Stop sets that bit in its own write without changing
    /// this field.
    /// </summary>
    private bool _visible = true;
    private readonly NativeOsdProtocolPublisher _osdProtocol = new();
    private bool _clipWarned;
    private bool _demoWatermark;

    // Reused across ticks; a cached bitmap with Clear() avoids steady-state allocations.
    private RenderTargetBitmap? _renderBitmap;
    /// <summary>
    /// The value is recomputed on every read, so each header write reflects the current visible and
    /// watermark fields.
    /// </summary>
    private uint HeaderVersion => ProtocolVersion | (_visible ? 0 : HiddenFlag) | (_demoWatermark ? DemoWatermarkFlag : 0);

    public OverlayBitmapWriter(FrameworkElement target, int intervalMs = 100)
    {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        try
        {
            // The region is 37,748,768 bytes: 32 header bytes plus 4096 × 2304 × 4. A failure
            // leaves both handles null.
            _mmf = MemoryMappedFile.CreateOrOpen(ShmName, ShmSize);
            _acc = _mmf.CreateViewAccessor(0, ShmSize);
        }
        catch { _mmf = null; _acc = null; }

        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(intervalMs),
        };
        // Ticks run on the thread of the dispatcher that created the timer, so rendering reaches
        // the element from that thread.
        _timer.Tick += (_, _) => CaptureAndWrite();
    }

    public void Start() => _timer.Start();

    /// <summary>Fine placement offset within the current corner, applied by the native
    /// draw (no recapture). Clamped to ±500 when written.</summary>
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }

    /// <summary>Display corner 0..3, INDEPENDENT of the content bounds.</summary>
    public int Corner { get; set; }

    /// <summary>
    /// Update the host-override hidden flag without a full capture. The native side
    /// skips drawing while the hidden bit is set.
    /// </summary>
    public void SetVisible(bool visible)
    {
        _visible = visible;
        try
        {
            if (_acc == null) return;
            _acc.Write(0, Magic);
            _acc.Write(4, HeaderVersion);
            // Bumping the frame counter makes the header-only change visible to a consumer polling
            // that word.
            _acc.Write(20, unchecked(++_frame));
            // The OSD publisher receives the frame number as its sequence, and its active state
            // follows visibility.
            _osdProtocol.Publish(_frame, visible);
        }
        catch { }
    }

    public void SetDemoWatermark(bool enabled)
    {
        _demoWatermark = enabled;
        try
        {
            if (_acc == null) return;
            _acc.Write(0, Magic);
            _acc.Write(4, HeaderVersion);
            // Unlike SetVisible, this does not notify the OSD publisher of the change.
            _acc.Write(20, unchecked(++_frame));
        }
        catch { }
    }

    public void Stop()
    {
        _timer.Stop();
        try
        {
            if (_acc == null) return;
            // Header-only hide: set the hidden flag and zero the size.
            _acc.Write(0, Magic);
            // Width and height become 0 while the pixel payload is left in place; the next capture
            // after Start rewrites them.
            _acc.Write(4, HeaderVersion | HiddenFlag);
            _acc.Write(8, 0u);
            _acc.Write(12, 0u);
            _acc.Write(20, unchecked(++_frame));
            _osdProtocol.Publish(_frame, false);
        }
        catch { }
    }

    private void CaptureAndWrite()
    {
        if (_acc == null) return;

        // Fractional layout sizes round up, so a 100.2 × 50.0 element becomes a 101 × 50 render.
        int w = (int)Math.Ceiling(_target.ActualWidth);
        int h = (int)Math.Ceiling(_target.ActualHeight);
        if (w <= 0 || h <= 0) return;

        // An oversized target is rendered only up to 4096 × 2304, and the warning is traced once
        // per writer.
        if (w > MaxW || h > MaxH)
        {
            if (!_clipWarned)
            {
                _clipWarned = true;
                System.Diagnostics.Trace.WriteLine($"[ElneNor] Overlay bitmap {w}x{h} exceeds the {MaxW}x{MaxH} shared buffer " +
                    "and will be clipped. Move widgets closer to the layout origin.");
            }
            if (w > MaxW) w = MaxW;
            if (h > MaxH) h = MaxH;
        }

        // Render into a Pbgra32 RenderTargetBitmap and keep it premultiplied.
        RenderTargetBitmap rtb;
        try
        {
            // A new bitmap is allocated only when the pixel size changes; otherwise, Clear erases
            // the previous frame before the next Render.
            if (_renderBitmap == null || _renderBitmap.PixelWidth != w || _renderBitmap.PixelHeight != h)
                _renderBitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb = _renderBitmap;
            rtb.Clear();
            rtb.Render(_target);
        }
        catch
        {
            return; // try again next tick
        }

        int stride = w * 4;
        int size = stride * h;
        if (_buffer.Length < size) _buffer = new byte[size];

        try
        {
            rtb.CopyPixels(_buffer, stride, 0);
        }
        catch
        {
            return;
        }

        // Crop to the visible-content bounding box with a small padding so soft edges are
        // kept. Nothing is written when the rendered target is fully transparent.
        if (!TryGetVisibleBounds(
                _buffer, w, h, stride,
                out int cx, out int cy, out int cw, out int ch))
        {
            return;
        }

        int cropStride = cw * 4;
        int cropSize = cropStride * ch;
        byte[] writeBuf;
        // When the bounds cover the whole render, the full buffer already has the cropped stride
        // and is written directly. Otherwise, each of the ch rows is copied starting at byte cx ×
        // 4 of its source row.
        if (cx == 0 && cy == 0 && cw == w && ch == h)
        {
            writeBuf = _buffer; // full frame — no copy
        }
        else
        {
            if (_tightBuffer.Length < cropSize) _tightBuffer = new byte[cropSize];
            for (int r = 0; r < ch; r++)
                System.Buffer.BlockCopy(_buffer, (cy + r) * stride + cx * 4, _tightBuffer, r * cropStride, cropStride);
            writeBuf = _tightBuffer;
        }

        // Pixels go in before the header, and the frame counter is written last. A poll that sees
        // the new frame therefore finds the image already written.
        _acc.WriteArray(HeaderSize, writeBuf, 0, cropSize);
        _acc.Write(0, Magic);
        _acc.Write(4, HeaderVersion);
        _acc.Write(8, (uint)cw);
        _acc.Write(12, (uint)ch);
        _acc.Write(16, (uint)cropStride);
        // Display corner at [24]; packed i16 user offsets at [28].
        _acc.Write(24, (uint)Corner);
        // Each offset is clamped to ±500 and stored as a 16-bit two's-complement half. For
        // example, OffsetX −10 and OffsetY 20 pack to 0x0014FFF6, and a value of 700 is stored as
        // 500.
        var offPacked = unchecked((ushort)(short)Math.Clamp(OffsetX, -500, 500))
                      | (uint)(unchecked((ushort)(short)Math.Clamp(OffsetY, -500, 500)) << 16);
        _acc.Write(28, offPacked);
        _acc.Write(20, unchecked(++_frame));
        _osdProtocol.Publish(_frame, _visible);
    }

    /// <summary>
    /// Finds the bounding box of pixels whose alpha exceeds 2, widens it by 2 pixels on each side
    /// clamped to the image, and returns false with all zeros when no pixel qualifies. For example,
    /// visible pixels only in columns 10–19 and rows 5–7 of a 100 × 50 image give x 8, y 3, width
    /// 14 and height 7.
    /// </summary>
    private static bool TryGetVisibleBounds(
        byte[] pixels,
        int width,
        int height,
        int stride,
        out int x,
        out int y,
        out int cropWidth,
        out int cropHeight)
    {
        // The sentinels start inverted so the first qualifying pixel sets them; if no pixel
        // qualifies, maxX stays below minX.
        int minX = width, minY = height, maxX = -1, maxY = -1;

        for (int row = 0; row < height; row++)
        {
            int rowOff = row * stride;
            for (int col = 0; col < width; col++)
            {
                // Byte 3 of each BGRA pixel is alpha.
                if (pixels[rowOff + col * 4 + 3] <= 2) continue; // alpha <= 2 counts as invisible
                if (col < minX) minX = col;
                if (col > maxX) maxX = col;
                if (row < minY) minY = row;
                if (row > maxY) maxY = row;
            }
        }

        if (maxX < minX || maxY < minY)
        {
            x = y = cropWidth = cropHeight = 0;
            return false;
        }

        x = Math.Max(0, minX - 2);
        y = Math.Max(0, minY - 2);
        int maxx = Math.Min(width - 1, maxX + 2);
        int maxy = Math.Min(height - 1, maxY + 2);
        cropWidth = maxx - x + 1;
        cropHeight = maxy - y + 1;
        return true;
    }

    /// <summary>
    /// Stops ticks first; afterwards, the nulled accessor makes any remaining call return early,
    /// and the owned OSD publisher is released too.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _acc?.Dispose();
        _mmf?.Dispose();
        _osdProtocol.Dispose();
        _acc = null;
        _mmf = null;
    }

    // BGRA bytes follow the header.
    private static readonly long ShmSize = HeaderSize + (long)MaxW * MaxH * 4;
}
