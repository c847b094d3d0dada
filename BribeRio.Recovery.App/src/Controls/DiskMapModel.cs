/*
 * Keeps a disk-wide raster of 16384 buckets per category (allocation, scan progress, recovered,
 * carved, bad and copied coverage), each value the fraction of that bucket's bytes covered, along
 * with the volume layout and a short queue of discovered items. Reset sizes and clears it,
 * SetVolumes fills the allocation raster from each volume's allocation data, and AddRange and
 * AddItem add coverage. Each change that calls Touch bumps Version, so a reader can compare
 * versions to see whether anything moved. Two WPF elements draw related views: one item's extents
 * across a byte range joined by arcs, and labelled volume segments along a line.
 */
namespace BribeRio.Recovery.App.Controls;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using BribeRio.Recovery.Core;

public sealed record MapVolume(long Offset, long Length, string Label);

public sealed class DiskMapModel
{
    /// <summary>
    /// The whole disk Length is spread over this fixed number of buckets in every raster.
    /// </summary>
    public const int BucketCount = 16384;
    /// <summary>
    /// Bumped with Interlocked and read with Volatile, so threads see a current value without a
    /// lock.
    /// </summary>
    private int _version;

    /// <summary>
    /// Starts at 1 and Reset never sets it lower, so divisions by Length stay finite.
    /// </summary>
    public long Length { get; private set; } = 1;
    /// <summary>
    /// Example: Length 16,384,000 gives 1000 bytes per bucket; disks under 16384 bytes get 1 byte
    /// per bucket, so only the first Length buckets are used.
    /// </summary>
    public double BucketBytes => Math.Max(1.0, Length / (double)BucketCount);
    /// <summary>
    /// Values run from 0 to 1; SetVolumes overwrites Allocated, and the other rasters accumulate
    /// through AddRange.
    /// </summary>
    public float[] Allocated { get; } = new float[BucketCount];
    public float[] Metadata { get; } = new float[BucketCount];
    public float[] Scanned { get; } = new float[BucketCount];
    public float[] Good { get; } = new float[BucketCount];
    public float[] Partial { get; } = new float[BucketCount];
    public float[] Carved { get; } = new float[BucketCount];
    public float[] Bad { get; } = new float[BucketCount];
    public float[] Copied { get; } = new float[BucketCount];
    public List<MapVolume> Volumes { get; } = new();
    /// <summary>
    /// AddItem stops enqueuing once 64 items are waiting.
    /// </summary>
    public ConcurrentQueue<RecoveredItem> Discoveries { get; } = new();
    /// <summary>
    /// -1 means no head position; Reset restores it.
    /// </summary>
    public long HeadOffset { get; set; } = -1;
    public int Version => Volatile.Read(in _version);
    public bool ImagingMode { get; set; }

    public void Reset(long length)
    {
        // A zero or negative length becomes 1.
        Length = Math.Max(1, length);
        foreach (var a in new[] { Allocated, Metadata, Scanned, Good, Partial, Carved, Bad, Copied })
            Array.Clear(a);
        // Locked because SetVolumes rebuilds the same list under this lock.
        lock (Volumes) Volumes.Clear();
        Discoveries.Clear();
        HeadOffset = -1;
        Touch();
    }

    public void Touch() => Interlocked.Increment(ref _version);

    /// <summary>
    /// Negative offsets map to bucket 0 and offsets past the end to the last bucket; with 1000-byte
    /// buckets, offset 2500 gives bucket 2.
    /// </summary>
    public int BucketOf(long offset) =>
        (int)Math.Clamp(offset / BucketBytes, 0, BucketCount - 1);

    /// <summary>
    /// End is capped at Length, which matters for small disks where BucketBytes was raised to 1 and
    /// buckets reach past the end.
    /// </summary>
    public (long Start, long End) RangeOfBuckets(int first, int lastExclusive) =>
        ((long)(first * BucketBytes), Math.Min(Length, (long)(lastExclusive * BucketBytes)));

    /// <summary>
    /// Adds the coverage of a byte range to the given raster, capping each bucket at 1.
    /// </summary>
    public void AddRange(float[] target, long offset, long length, bool touch = true)
    {
        // Empty ranges and ranges starting past the disk end add nothing.
        if (length <= 0 || offset >= Length) return;
        double bucket = BucketBytes;
        long end = Math.Min(Length, offset + length);
        // The last bucket comes from end - 1, so a range ending exactly on a boundary does not
        // spill into the next bucket.
        for (int b = BucketOf(offset), last = BucketOf(end - 1); b <= last; b++)
        {
            double bs = b * bucket;
            // Intersection of this bucket with the range; with 1000-byte buckets, offset 1500 and
            // length 1000 give 0.5 to bucket 1 and 0.5 to bucket 2.
            double overlap = Math.Min((b + 1) * bucket, end) - Math.Max(bs, offset);
            if (overlap <= 0) continue;
            float v = target[b] + (float)(overlap / bucket);
            // Overlapping ranges are counted twice but the bucket saturates at 1.
            target[b] = v > 1 ? 1 : v;
        }
        // Callers adding many ranges pass touch false and call Touch once afterwards.
        if (touch) Touch();
    }

    /// <summary>
    /// Buckets outside volumes that have allocation data keep their previous Allocated values.
    /// </summary>
    public void SetVolumes(IReadOnlyList<VolumeInfo> volumes)
    {
        lock (Volumes)
        {
            Volumes.Clear();
            foreach (var v in volumes)
                Volumes.Add(new MapVolume(v.Offset, v.Length, v.DisplayName));
        }
        foreach (var v in volumes)
        {
            if (v.Allocation is null) continue;
            double bucket = BucketBytes;
            for (int b = BucketOf(v.Offset), last = BucketOf(v.Offset + v.Length - 1); b <= last; b++)
            {
                // The bucket's byte window is clipped to the volume, so CountAllocatedBytes only
                // sees that volume's bytes.
                long start = Math.Max(v.Offset, (long)(b * bucket));
                long end = Math.Min(v.Offset + v.Length, (long)((b + 1) * bucket));
                if (end <= start) continue;
                long allocatedBytes = v.Allocation.CountAllocatedBytes(start, end - start);
                // Assigned rather than added, so a bucket shared by two volumes keeps the later
                // volume's fraction.
                Allocated[b] = (float)Math.Min(1, allocatedBytes / bucket);
            }
        }
        Touch();
    }

    /// <summary>
    /// Marks the extents of a deleted item in the raster that matches its origin and prospect
    /// and, if requested, queues it as a discovery.
    /// </summary>
    public void AddItem(RecoveredItem item, bool discover)
    {
        // Deep-scan items always go to Carved; otherwise partly or fully overwritten items go to
        // Partial and the rest to Good.
        float[] raster = item.Origin == ItemOrigin.DeepScan
            ? Carved
            : item.Prospect == Prospect.PartlyOverwritten || item.Prospect == Prospect.Overwritten ? Partial : Good;

        // Items that are not deleted mark nothing and are never queued.
        if (!item.IsDeleted) return;

        foreach (var extent in item.Extents)
            if (!extent.IsSparse) AddRange(raster, extent.Offset, extent.Length, touch: false);
        // An item with no extents but a metadata location marks one byte there, so its bucket
        // still shows it.
        if (item.Extents.Length == 0 && item.MetadataOffset >= 0)
            AddRange(raster, item.MetadataOffset, 1, touch: false);

        // AddItem never calls Touch, so Version only changes once the caller does.
        if (discover && Discoveries.Count < 64) Discoveries.Enqueue(item);
    }
}

/// <summary>
/// Draws one item's extents as bars on a track, scaled to the byte window RangeStart to RangeStart
/// plus RangeLength, with a metadata tick and arcs joining successive positions.
/// </summary>
public sealed class ExtentStrip : FrameworkElement
{
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(RecoveredItem), typeof(ExtentStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RangeStartProperty = DependencyProperty.Register(
        nameof(RangeStart), typeof(long), typeof(ExtentStrip),
        new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RangeLengthProperty = DependencyProperty.Register(
        nameof(RangeLength), typeof(long), typeof(ExtentStrip),
        new FrameworkPropertyMetadata(1L, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Track = new SolidColorBrush(Color.FromRgb(236, 238, 241));
    private static readonly Brush NavyBrush = new SolidColorBrush(Color.FromRgb(16, 35, 63));

    public RecoveredItem? Item { get => (RecoveredItem?)GetValue(ItemProperty); set => SetValue(ItemProperty, value); }
    public long RangeStart { get => (long)GetValue(RangeStartProperty); set => SetValue(RangeStartProperty, value); }
    public long RangeLength { get => (long)GetValue(RangeLengthProperty); set => SetValue(RangeLengthProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(0, 46);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        // Below 10 pixels nothing is drawn, not even the track.
        if (w < 10) return;

        dc.DrawRectangle(Track, null, new Rect(0, 30, w, 10));
        var item = Item;
        if (item is null) return;

        long start = RangeStart;
        long len = Math.Max(1, RangeLength);
        // Maps offsets linearly and clamps them, so extents outside the window pile up at the
        // edges; start 0, length 1000 and width 500 put offset 250 at x 125.
        double X(long off) => Math.Clamp((off - start) / (double)len * w, 0, w);

        // Colours follow the same origin and prospect rule as AddItem's raster choice.
        var brush = new SolidColorBrush(item.Origin == ItemOrigin.DeepScan
            ? Color.FromRgb(124, 58, 237)
            : item.Prospect == Prospect.PartlyOverwritten || item.Prospect == Prospect.Overwritten
                ? Color.FromRgb(217, 119, 6)
                : Color.FromRgb(21, 128, 61));

        var xs = new List<double>();
        if (item.MetadataOffset >= 0)
        {
            double mx = X(item.MetadataOffset);
            dc.DrawRectangle(NavyBrush, null, new Rect(mx - 1.5, 28, 3, 14));
            xs.Add(mx);
        }
        foreach (var e in item.Extents)
        {
            if (e.IsSparse) continue;
            // Each extent is at least 3 pixels wide, so tiny extents stay visible.
            double x0 = X(e.Offset), x1 = Math.Max(x0 + 3, X(e.End));
            dc.DrawRectangle(brush, null, new Rect(x0, 30, x1 - x0, 10));
            xs.Add(x0 + 1.5);
            // Anchors stop after 41, which limits how many arcs are drawn.
            if (xs.Count > 40) break;
        }
        var pen = new Pen(brush, 1.4);
        var meta = new Pen(NavyBrush, 1.4) { DashStyle = new DashStyle([2, 2], 0) };
        // Arcs join consecutive anchors; the first is dashed navy when it starts from the metadata
        // tick.
        for (int i = 0; i + 1 < xs.Count; i++)
        {
            double x0 = xs[i], x1 = xs[i + 1];
            if (Math.Abs(x1 - x0) < 1) continue;
            // Height grows from 8 by 0.15 per pixel of distance, capped at 24: 100 pixels apart
            // gives 23.
            double rise = Math.Min(24, 8 + Math.Abs(x1 - x0) * 0.15);
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(new Point(x0, 30), false, false);
                gc.BezierTo(new Point(x0, 30 - rise), new Point(x1, 30 - rise), new Point(x1, 30), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(null, i == 0 && item.MetadataOffset >= 0 ? meta : pen, geo);
        }
    }
}

/// <summary>
/// Draws each volume as a segment along a thin line proportional to Total, labelled with name and
/// size when wide enough.
/// </summary>
public sealed class VolumeBand : FrameworkElement
{
    public static readonly DependencyProperty VolumesProperty = DependencyProperty.Register(
        nameof(Volumes), typeof(System.Collections.IEnumerable), typeof(VolumeBand),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnVolumesChanged));
    public static readonly DependencyProperty TotalProperty = DependencyProperty.Register(
        nameof(Total), typeof(long), typeof(VolumeBand),
        new FrameworkPropertyMetadata(1L, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(51, 65, 85));
    private static readonly Brush Seg = new SolidColorBrush(Color.FromRgb(16, 35, 63));
    private static readonly Brush Gap = new SolidColorBrush(Color.FromRgb(229, 231, 235));

    public System.Collections.IEnumerable? Volumes { get => (System.Collections.IEnumerable?)GetValue(VolumesProperty); set => SetValue(VolumesProperty, value); }
    public long Total { get => (long)GetValue(TotalProperty); set => SetValue(TotalProperty, value); }

    /// <summary>
    /// Moves the collection-change subscription from the old value to the new, so edits to a bound
    /// observable collection trigger a redraw.
    /// </summary>
    private static void OnVolumesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var band = (VolumeBand)d;
        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged removed)
            removed.CollectionChanged -= band.OnCollectionChanged;
        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged added)
            added.CollectionChanged += band.OnCollectionChanged;
    }

    private void OnCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize) => new(0, 30);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        dc.DrawRectangle(Gap, null, new Rect(0, 22, w, 3));
        // The base line is drawn even when nothing is bound.
        if (Volumes is null || Total <= 0) return;

        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Items that are not MapVolume are skipped.
        foreach (var v in Volumes.OfType<MapVolume>())
        {
            double x0 = v.Offset / (double)Total * w;
            // Segments are at least 2 pixels and drawn 1 pixel short, leaving a gap between
            // adjacent volumes.
            double x1 = Math.Max(x0 + 2, (v.Offset + v.Length) / (double)Total * w);
            dc.DrawRectangle(Seg, null, new Rect(x0, 22, x1 - x0 - 1, 3));

            double maxW = x1 - x0 - 4;
            // Under 30 pixels no label is drawn; longer labels are trimmed to one line with an
            // ellipsis.
            if (maxW < 30) continue;
            var text = new FormattedText(
                v.Label + "  ·  " + Fmt.Size(v.Length),
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, 12.0, Ink, pixelsPerDip)
            {
                MaxTextWidth = maxW,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(text, new Point(x0, 2));
        }
    }
}
