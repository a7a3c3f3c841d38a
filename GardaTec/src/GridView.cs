/*
 * Keeps one shared horizontal value range and a stack of vertical bands in step with the host's
 * band and series definitions, and turns pointer input into hovering, selection, panning and
 * zooming. GridView builds a Band for each host band definition, and each Band builds a SeriesView
 * for each data source. Series and bands cache extents, fitted ranges and renderers, and a data
 * change travels upward through Band.OnSeriesChanged and InvalidateRange into Notify. Notify
 * raises Changed, then compares the visible range and each band's effective range with their last
 * values; if any moved, it clears pointer state and raises a second Changed. The requested range
 * is either unset, a fixed window, or a trailing window measured back from the end of the content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.Core.Tools;

public class GridView : IDisposable
{
	/// <summary>
	/// Bit flags that combine. SnapToSteps, Symmetric and IncludeZero shape the content's
	/// horizontal range in AlignRect. NiceSteps, SymmetricRange and IncludeZeroRange shape each
	/// band's vertical range in AlignGraphRect.
	/// </summary>
	[Flags]
	public enum LayoutFlags
	{
		None = 0,
		SnapToSteps = 1,
		Symmetric = 2,
		IncludeZero = 4,
		NiceSteps = 8,
		SymmetricRange = 16,
		IncludeZeroRange = 32,
	}

	/// <summary>
	/// When this is null, MeasurePerformance returns null, and a C# using statement accepts null,
	/// so the measured blocks just run untimed.
	/// </summary>
	private RebuildProfiler mProfiler;
	private Band[] mBands;
	private GridLayout mLayout;
	private double mZoom;
	public readonly ChartTheme Theme;
	private ChartHost mHost;
	public readonly PointerController Pointer;
	public readonly HoverState Hover;
	private GridSettings mSettings;
	/// <summary>
	/// Aligned union of all series' horizontal extents; null means it is recomputed on the next
	/// read of TotalContentRange.
	/// </summary>
	private ValueRange? mRangeCache;
	/// <summary>
	/// The visible range seen by the previous Notify, used to tell whether the range moved since
	/// then.
	/// </summary>
	private ValueRange mLastVisibleRange;

	public readonly int[] TickSteps = new int[] { 1, 2, 5, 10 };
	private LayoutFlags mFlags = LayoutFlags.NiceSteps;
	/// <summary>
	/// Both ends NaN, the starting value, means no request. A set min with a NaN max means a
	/// trailing window whose min is a length. Anything else is a fixed window.
	/// </summary>
	private ValueRange mRequestedRange = new ValueRange(double.NaN, double.NaN);

	private IDisposable MeasurePerformance(string area)
	{
		return mProfiler?.Begin(area);
	}

	public LayoutFlags Flags
	{
		get
		{
			return mFlags;
		}
		// Flags decide how cached ranges are aligned, so a new value drops those caches and
		// notifies listeners; setting the same value does nothing.
		set
		{
			if (value == mFlags)
				return;
			mFlags = value;
			ResetTimeRelatedCaches();
			Notify(new GraphEventArgs.StatusEventArgs());
		}
	}

	/// <summary>
	/// Steps run in this order: widen to take in zero, then make the range symmetric, then snap.
	/// For example, 2..7 with IncludeZero becomes 0..7; -3..7 with Symmetric becomes -7..7.
	/// </summary>
	ValueRange AlignRect(ValueRange range)
	{
		if (range.IsEmpty())
			return range;
		double min = range.GetMin(), max = range.GetMax();
		if ((Flags & LayoutFlags.IncludeZero) != 0)
		{
			min = Math.Min(0, min);
			max = Math.Max(0, max);
		}
		if ((Flags & LayoutFlags.Symmetric) != 0)
		{
			double size = Math.Max(Math.Abs(min), Math.Abs(max));
			min = -size; max = size;
		}
		if ((Flags & LayoutFlags.SnapToSteps) != 0)
			NiceScale.NiceRange(ref min, ref max, TickSteps);
		return new ValueRange(min, max);
	}

	/// <summary>
	/// Same steps as AlignRect but applied to band ranges with the *Range flags. NiceSteps is set
	/// by default, so band ranges are rounded through NiceScale unless the flag is cleared.
	/// </summary>
	ValueRange AlignGraphRect(ValueRange range)
	{
		if (range.IsEmpty())
			return range;
		double min = range.GetMin(), max = range.GetMax();
		if ((Flags & LayoutFlags.IncludeZeroRange) != 0)
		{
			min = Math.Min(0, min);
			max = Math.Max(0, max);
		}
		if ((Flags & LayoutFlags.SymmetricRange) != 0)
		{
			double size = Math.Max(Math.Abs(min), Math.Abs(max));
			min = -size; max = size;
		}
		if ((Flags & LayoutFlags.NiceSteps) != 0)
			NiceScale.NiceRange(ref min, ref max, TickSteps);
		return new ValueRange(min, max);
	}

	public Band[] Bands { get { return mBands; } }

	public GridLayout Layout
	{
		get
		{
			return mLayout;
		}
		// The layout is replaced only when its range, line array reference or line count differs.
		// A new range also clears every series renderer, because geometry is built against the old
		// range's length.
		internal set
		{
			if (mLayout.Range != value.Range || mLayout.Lines != value.Lines || mLayout.LineCount != value.LineCount)
			{
				ValueRange previousRange = mLayout.Range;
				mLayout = value;
				if (previousRange != value.Range)
				{
					foreach (var band in mBands.EnsureNotNull())
						foreach (var series in band.Series.EnsureNotNull())
							series.ClearCache();
				}
			}
		}
	}

	public ValueRange ViewRange { get { return mLayout.Range; } }

	public PlacedGridLine[] GridLines { get { return mLayout.Lines; } }

	public double Zoom
	{
		get { return mZoom; }
		internal set { mZoom = value; }
	}

	public event EventHandler<GraphEventArgs> Changed;

	public GridSettings Settings { get { return mSettings; } private set { mSettings = value; } }

	public ChartBackend Backend { get { return mHost.Backend; } }

	/// <summary>
	/// Horizontal span of all data, taken from every series extent and aligned by AlignRect. It is
	/// cached until InvalidateRange, ResetTimeRelatedCaches or a band rebuild clears it.
	/// </summary>
	ValueRange TotalContentRange
	{
		get
		{
			if (mRangeCache == null)
				mRangeCache = AlignRect(ValueRange.Union(mBands.EnsureNotNull().SelectMany(band => band.Series.EnsureNotNull()).Select(series => series.Extent.GetXRange())));
			return mRangeCache.Value;
		}
	}

	public ValueRange VisibleRange
	{
		get
		{
			// A requested window, once resolved, takes precedence; otherwise the whole content is
			// visible.
			var range = ResolveRequestedRange();
			if (!range.IsEmpty())
				return range;
			return TotalContentRange;
		}
	}

	/// <summary>
	/// Turns a trailing window into concrete bounds. With content 0..100, a request of (30, NaN)
	/// gives 70..100; a request of (150, NaN) is clamped to 0..100.
	/// </summary>
	ValueRange ResolveRequestedRange()
	{
		ValueRange range = mRequestedRange;
		if (!double.IsNaN(range.GetMin()) && double.IsNaN(range.GetMax()))
		{
			ValueRange total = TotalContentRange;
			return new ValueRange(Math.Max(total.GetMin(), total.GetMax() - range.GetMin()), total.GetMax());
		}
		return range;
	}

	/// <summary>
	/// A trailing window follows the end of the content, so a content change moves it, and band
	/// ranges fitted to it must be recomputed too.
	/// </summary>
	internal void InvalidateRange()
	{
		mRangeCache = null;
		if (!mRequestedRange.IsEmpty() && double.IsNaN(mRequestedRange.GetMax()))
		{
			foreach (var band in mBands ?? new Band[0])
				band.InvalidateCache();
		}
	}

	public ValueRange RequestedRange
	{
		get { return mRequestedRange; }
		set
		{
			if (value == mRequestedRange)
				return;
			mRequestedRange = value;
			ResetTimeRelatedCaches();
			Notify(new GraphEventArgs.StatusEventArgs());
		}
	}

	/// <summary>
	/// Drops the content range and every band's effective range after the flags or the requested
	/// range change.
	/// </summary>
	void ResetTimeRelatedCaches()
	{
		mRangeCache = null;
		foreach (var band in mBands)
			band.InvalidateCache();
	}

	/// <summary>
	/// Pointer is created before OnGraphCollectionChanged runs, because the Notify it triggers may
	/// call Pointer.ClearAll.
	/// </summary>
	public GridView(ChartHost host, ChartTheme theme)
	{
		Theme = theme;
		mHost = host;
		mHost.BandsChanged += OnGraphCollectionChanged;
		Pointer = new PointerController(this);
		Hover = new HoverState(this);
		Settings = new GridSettings(this, host);
		OnGraphCollectionChanged(null, null);
	}

	/// <summary>
	/// Disposes the old bands, which unsubscribes them from their definitions, then builds a new
	/// Band for each host definition. Also runs from the constructor with null arguments.
	/// </summary>
	private void OnGraphCollectionChanged(object sender, EventArgs e)
	{
		DisposeHelper.DisposeAll(ref mBands);
		mBands = mHost.GetBands().ArraySelect(definition => new Band(this, definition));
		mRangeCache = null;
		Notify(new GraphEventArgs.ProgressEventArgs());
	}

	/// <summary>
	/// Changed first receives the caller's args. Then, if the visible range moved, every band is
	/// forced to drop its renderers. If the range moved or any band's effective range changed,
	/// pointer state is cleared and a ChangedEventArgs is raised as well.
	/// </summary>
	internal void Notify(GraphEventArgs args)
	{
		Changed?.Invoke(this, args);
		bool rangeChanged = false;

		if (VisibleRange != mLastVisibleRange)
		{
			mLastVisibleRange = VisibleRange;
			rangeChanged = true;
		}

		bool chartUpdateRequired = rangeChanged;
		foreach (var band in mBands ?? new Band[0])
			if (band.UpdateCache(rangeChanged))
				chartUpdateRequired = true;

		if (chartUpdateRequired)
		{
			Pointer.ClearAll();
			Changed?.Invoke(this, new GraphEventArgs.ChangedEventArgs());
		}
	}

	public void Dispose()
	{
		mHost.BandsChanged -= OnGraphCollectionChanged;
		DisposeHelper.DisposeAll(ref mBands);
	}

	/// <summary>
	/// A positive scale yields a resolution in value units per view unit. For example, a range
	/// length of 200 over a scale of 400 gives 0.5. The range is the band's effective range when a
	/// band is given, else the visible range.
	/// </summary>
	public string FormatValue(double value, int digits, Band band, double scale = -1)
	{
		double resolution = double.NaN;
		if (scale > 0)
		{
			var range = band?.EffectiveRange ?? VisibleRange;
			resolution = range.Length / scale;
		}
		FormatRequest data = new FormatRequest(value, digits, band != null, resolution);
		string s = mHost.Backend?.FormatNumber(data);
		// Used when the backend returns null or is absent. Negative digits are clamped to 0, so
		// digits 2 and 3.14159 give "3.14".
		return s ?? string.Format("{0:f" + Math.Max(0, digits).ToString() + "}", value);
	}

	/// <summary>
	/// Sums elapsed time and call counts per named area. Begin returns a disposable that adds the
	/// measured time to its area when disposed.
	/// </summary>
	private class RebuildProfiler
	{
		private readonly Dictionary<string, TimingRecord> mTimings = new Dictionary<string, TimingRecord>();
		private readonly Stopwatch mSinceStart = Stopwatch.StartNew();

		public IDisposable Begin(string area)
		{
			TimingRecord record;
			lock (mTimings)
			{
				if (!mTimings.TryGetValue(area, out record))
				{
					record = new TimingRecord();
					mTimings[area] = record;
				}
			}
			var clock = Stopwatch.StartNew();
			return new DisposeHelper(() =>
			{
				clock.Stop();
				record.Add(clock.Elapsed);
			});
		}

		/// <summary>
		/// Stops the overall clock and copies each series' current stats into lastStats,
		/// overwriting earlier entries.
		/// </summary>
		public void Record(IEnumerable<SeriesView> series, Dictionary<SeriesView, RebuildStats> lastStats)
		{
			mSinceStart.Stop();
			foreach (var view in series)
				lastStats[view] = view.Stats;
		}

		/// <summary>
		/// Shared by all timings of one area, so Add locks to keep Total and Count consistent.
		/// </summary>
		private class TimingRecord
		{
			public TimeSpan Total;
			public int Count;

			public void Add(TimeSpan elapsed)
			{
				lock (this)
				{
					Total += elapsed;
					Count++;
				}
			}
		}
	}

	public class GridSettings : NotifyPropertyChangedImpl
	{
		private readonly ChartHost mHost;
		private readonly GridView mOwner;
		private bool mSuspendGraphUpdates;

		public GridSettings(GridView owner, ChartHost host)
		{
			mOwner = owner;
			mHost = host;
		}

		public bool SuspendGraphUpdates
		{
			get
			{
				return mSuspendGraphUpdates;
			}
			// Turning suspension off replays the refreshes that series postponed while suspended.
			// Listeners are notified on both transitions.
			set
			{
				if (mSuspendGraphUpdates == value)
					return;
				mSuspendGraphUpdates = value;
				OnPropertyChanged("SuspendGraphUpdates");
				if (!value)
				{
					foreach (var band in mOwner.Bands.EnsureNotNull())
						foreach (var series in band.Series.EnsureNotNull())
							series.RefreshIfSuspended();
				}
				mOwner.Notify(new GraphEventArgs.ClosedEventArgs());
			}
		}
	}

	/// <summary>
	/// Grid label paired with its distance in view units from the start of the axis; equality
	/// compares both members.
	/// </summary>
	public struct PlacedGridLine : IEquatable<PlacedGridLine>
	{
		public PlacedGridLine(AxisLabel definition, double visualDistance)
		{
			Definition = definition;
			VisualDistance = visualDistance;
		}

		public AxisLabel Definition { get; set; }
		public double VisualDistance { get; set; }

		public override string ToString()
		{
			return "PlacedGridLine { Definition = " + Definition + ", VisualDistanceFromStart = " + VisualDistance.ToString() + " }";
		}

		public static bool operator !=(PlacedGridLine left, PlacedGridLine right)
		{
			return !(left == right);
		}

		public static bool operator ==(PlacedGridLine left, PlacedGridLine right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Combines both member hashes with a fixed multiplier, so equal values hash alike.
			return EqualityComparer<AxisLabel>.Default.GetHashCode(Definition) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(VisualDistance);
		}

		public override bool Equals(object obj)
		{
			return obj is PlacedGridLine && Equals((PlacedGridLine)obj);
		}

		public bool Equals(PlacedGridLine other)
		{
			return EqualityComparer<AxisLabel>.Default.Equals(Definition, other.Definition) && EqualityComparer<double>.Default.Equals(VisualDistance, other.VisualDistance);
		}

		public void Deconstruct(out AxisLabel definition, out double visualDistance)
		{
			definition = Definition;
			visualDistance = VisualDistance;
		}
	}

	/// <summary>
	/// Current horizontal grid: the view range the grid is drawn over, its placed lines, and a line
	/// count used for precision.
	/// </summary>
	public struct GridLayout
	{
		public readonly ValueRange Range;
		public readonly PlacedGridLine[] Lines;
		public readonly int LineCount;

		public GridLayout(ValueRange range, PlacedGridLine[] lines, int lineCount)
		{
			Range = range;
			Lines = lines;
			LineCount = lineCount;
		}

		/// <summary>The decimal digits that the values on this axis are shown with.</summary>
		public int ValueDisplayPrecision => PrecisionOf(Range, LineCount);
	}

	/// <summary>
	/// Vertical grid of one band; its Range is the band's view span, read as ConstraintRange.
	/// </summary>
	public struct GridSnapshot
	{
		public readonly ValueRange Range;
		public readonly PlacedGridLine[] Lines;
		public readonly int LineCount;

		public GridSnapshot(ValueRange range, PlacedGridLine[] lines, int lineCount)
		{
			Range = range;
			Lines = lines;
			LineCount = lineCount;
		}

		/// <summary>The decimal digits that the values of the band are shown with.</summary>
		public int IdealPrecision => PrecisionOf(Range, LineCount);
	}

	/// <summary>
	/// The decimal digits that tell apart the values between two grid lines over the range: none
	/// for a spacing of 1 or more, one for 0.1 and so on (at most 10); none without lines.
	/// </summary>
	static int PrecisionOf(ValueRange range, int lineCount)
	{
		// Spacing is range length over line count. A spacing of 25 gives ceil(-1.40)+1 = 0 digits;
		// 2.5 gives ceil(-0.40)+1 = 1; 0.5 gives ceil(0.30)+1 = 2.
		if (range.IsEmpty() || lineCount <= 0)
			return 0;
		double spacing = range.Length / lineCount;
		// The negated comparison also rejects NaN, so a zero, negative or undefined spacing yields
		// 0.
		if (!(spacing > 0) || double.IsInfinity(spacing))
			return 0;
		return Math.Max(0, Math.Min(10, (int)Math.Ceiling(-Math.Log10(spacing)) + 1));
	}

	/// <summary>
	/// A label at a value position, with its glyph run prebuilt from the control's metrics.
	/// </summary>
	public class AxisLabel
	{
		public readonly double Position;
		public readonly string Text;
		public readonly GlyphRun Glyphs;
		public readonly double Width;

		public AxisLabel(ControlMetrics metrics, double position, string text)
		{
			Position = position;
			Text = text;
			double[] widths;
			Glyphs = metrics.CreateGlyphRun(text, out widths);
			// Width is the sum of the per-glyph widths reported while building the run.
			Width = widths.Sum();
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Counters kept per series; Skipped goes up on each geometry build in BuildGeometry, Rebuilds
	/// in MarkRebuildSkipped.
	/// </summary>
	public struct RebuildStats
	{
		public int Skipped;
		public int Rebuilds;

		public RebuildStats(int skipped, int rebuilds)
		{
			Skipped = skipped;
			Rebuilds = rebuilds;
		}

		public static RebuildStats operator -(RebuildStats left, RebuildStats right)
		{
			return new RebuildStats(left.Skipped - right.Skipped, left.Rebuilds - right.Rebuilds);
		}

		public static RebuildStats operator +(RebuildStats left, RebuildStats right)
		{
			return new RebuildStats(left.Skipped + right.Skipped, left.Rebuilds + right.Rebuilds);
		}

		public override string ToString()
		{
			// Load is Skipped's share of the total. Skipped 3 and Rebuilds 1 give "1/4 rebuilds
			// skipped (75% load)".
			int total = Skipped + Rebuilds;
			double load = total == 0 ? 0 : Skipped * 100.0 / total;
			return string.Format("{0}/{1} rebuilds skipped ({2:0}% load)", Rebuilds, total, load);
		}
	}

	/// <summary>
	/// One data source drawn in a band. It caches the source's extent, a renderer and a hit tester,
	/// and clears each when the source or its geometry changes.
	/// </summary>
	public class SeriesView : IDisposable
	{
		public readonly ISeriesData Source;
		public readonly IRendererFactory Geometry;
		public readonly Band Band;
		private SeriesExtent? mExtent;
		private IRenderable mRenderer;
		private RebuildStats mStats;
		private HitTestCache mHitTester;
		private bool mRefreshPending;

		/// <summary>
		/// Read lazily from the source and kept until Refresh resets it.
		/// </summary>
		public SeriesExtent Extent
		{
			get
			{
				if (mExtent == null)
					mExtent = Source.GetExtent();
				return mExtent.Value;
			}
		}

		public RebuildStats Stats { get { return mStats; } }

		/// <summary>
		/// Returns the cached renderer if there is one. Returns null while the view range has zero
		/// length, since no scale can be formed.
		/// </summary>
		public IRenderable BuildGeometry()
		{
			if (mRenderer != null)
				return mRenderer;

			double viewLength = Band.Owner.ViewRange.Length;
			if (viewLength == 0)
				return null;

			mStats.Skipped++;
			using (Band.Owner.MeasurePerformance("Rebuilding geometry"))
			{
				// Value units per view unit. For example, a visible length of 1000 over a view
				// length of 500 gives 2. A source with cached geometry supplies it for that scale;
				// otherwise DefaultGeometry is used.
				double scale = Band.Owner.VisibleRange.Length / viewLength;
				IGeometry geometry = (Source as ICachedGeometrySource)?.GetGeometry(scale);
				if (geometry == null)
					geometry = new DefaultGeometry(Source, scale);
				mRenderer = Geometry.CreateRenderer(geometry, Band, Band.GridRange);
			}
			return mRenderer;
		}

		/// <summary>
		/// Counts only while no renderer is cached.
		/// </summary>
		internal void MarkRebuildSkipped()
		{
			if (mRenderer == null)
				mStats.Rebuilds++;
		}

		public SeriesView(Band band, ISeriesData source, IGeometrySource geometrySource)
		{
			Band = band;
			Source = source;
			// A geometry source that cannot create renderers falls back to a LinearRenderer.
			Geometry = geometrySource as IRendererFactory ?? new LinearRenderer(null, 1, 5);
			Source.Changed += OnSourceChanged;
			Geometry.Invalidated += OnGeometryInvalidated;
		}

		public void ClearCache()
		{
			mRenderer = null;
		}

		/// <summary>
		/// Asks the source's cached geometry for the vertical range within the bounds, at the same
		/// scale BuildGeometry uses. Null if there is no view length or no cached geometry.
		/// </summary>
		private ValueRange? FindCachedRange(ValueRange bounds)
		{
			double viewLength = Band.Owner.ViewRange.Length;
			if (viewLength == 0)
				return null;
			double scale = Band.Owner.VisibleRange.Length / viewLength;
			IGeometry geometry = (Source as ICachedGeometrySource)?.GetGeometry(scale);
			if (geometry == null)
				return null;
			return geometry.FindRange(bounds.GetMin(), bounds.GetMax());
		}

		/// <summary>
		/// Fallback order: cached geometry, then a RangeFinder scan, then the series' full vertical
		/// extent.
		/// </summary>
		public ValueRange FitRange(ValueRange bounds)
		{
			ValueRange? range = FindCachedRange(bounds);
			if (range.HasValue)
				return range.Value;
			range = RangeFinder.FindRange(Source, bounds);
			if (!range.HasValue)
				return Extent.GetYRange();
			return range.Value;
		}

		private void OnSourceChanged(object sender, SeriesChangedArgs e)
		{
			Refresh(e?.ChangedFrom);
		}

		/// <summary>
		/// changedFrom is the position from which data changed.
		/// </summary>
		public void Refresh(double? changedFrom = null)
		{
			if (changedFrom.HasValue && !mRefreshPending)
			{
				ValueRange requested = Band.Owner.ResolveRequestedRange();
				// Applies only to a fixed window, not a trailing one. If that window ends before
				// the change, only the extent is reset, the renderer is kept, and no notification
				// is raised. For example, with a window of 0..50 and a change from 80, this path
				// is taken. It is skipped while a full refresh is pending.
				if (!requested.IsEmpty() && !double.IsNaN(Band.Owner.RequestedRange.GetMax()) && requested.GetMax() < changedFrom.Value)
				{
					mExtent = null;
					Band.OnSeriesChanged(this, true);
					return;
				}
			}

			// While updates are suspended the refresh is only recorded; GridSettings replays it
			// when suspension ends.
			if (Band.Owner.Settings.SuspendGraphUpdates)
			{
				mRefreshPending = true;
				return;
			}

			mRefreshPending = false;
			mExtent = null;
			mRenderer = null;
			mHitTester = null;
			Band.OnSeriesChanged(this, false);
		}

		/// <summary>
		/// Called when updates resume; runs a full refresh if one was postponed.
		/// </summary>
		internal void RefreshIfSuspended()
		{
			if (mRefreshPending)
				Refresh(null);
		}

		/// <summary>
		/// The geometry factory changed, so only the renderer is rebuilt; the extent stays valid.
		/// </summary>
		private void OnGeometryInvalidated(object sender, EventArgs e)
		{
			mRenderer = null;
			Band.OnSeriesChanged(this, false);
		}

		public void Dispose()
		{
			Source.Changed -= OnSourceChanged;
			Geometry.Invalidated -= OnGeometryInvalidated;
		}

		/// <summary>
		/// The hit tester is created on first use and dropped by Refresh.
		/// </summary>
		internal HitResult HitTest(double x, double y, ICoordinateMapping mapping, out double distance)
		{
			if (mHitTester == null)
				mHitTester = new SeriesHitTester(Source);
			return mHitTester.HitTest(x, y, mapping, out distance);
		}
	}

	/// <summary>
	/// A horizontal strip of the chart. It maps between data values and view coordinates: x through
	/// the shared grid range, y through its own effective range.
	/// </summary>
	public class Band : IDisposable, ICoordinateMapping
	{
		public readonly BandDefinition Definition;
		public readonly GridView Owner;
		private ValueRange? mEffectiveRangeCache;
		private ValueRange mLastEffectiveRange;
		private GridSnapshot mConstraints;
		private SeriesView[] mSeries;
		/// <summary>
		/// Vertical range override; both ends NaN means the range is computed from the series.
		/// </summary>
		private ValueRange mRequestedRange = new ValueRange(double.NaN, double.NaN);

		public ValueRange RequestedRange
		{
			get { return mRequestedRange; }
			set
			{
				if (value == mRequestedRange)
					return;
				mRequestedRange = value;
				InvalidateCache();
				Owner.Notify(new GraphEventArgs.StatusEventArgs());
			}
		}

		/// <summary>
		/// Computed range aligned by AlignGraphRect, cached until InvalidateCache or
		/// OnSeriesChanged clears it.
		/// </summary>
		public ValueRange EffectiveRange
		{
			get
			{
				if (mEffectiveRangeCache == null)
					mEffectiveRangeCache = Owner.AlignGraphRect(ComputeRange());
				return mEffectiveRangeCache.Value;
			}
		}

		/// <summary>
		/// Order: the band's own request; else each series fitted to the owner's resolved
		/// horizontal window; else the full vertical extent of each series.
		/// </summary>
		private ValueRange ComputeRange()
		{
			if (!mRequestedRange.IsEmpty())
				return mRequestedRange;

			ValueRange bounds = Owner.ResolveRequestedRange();
			if (!bounds.IsEmpty())
			{
				using (Owner.MeasurePerformance("Constrained bands"))
					return ValueRange.Union(mSeries.EnsureNotNull().Select(series => series.FitRange(bounds)));
			}
			else
			{
				using (Owner.MeasurePerformance("Regular bands"))
					return ValueRange.Union(mSeries.EnsureNotNull().Select(series => series.Extent.GetYRange()));
			}
		}

		/// <summary>
		/// The band shares the owner's visible horizontal range.
		/// </summary>
		public ValueRange GridRange { get { return Owner.VisibleRange; } }

		public GridSnapshot Constraints
		{
			get { return mConstraints; }
			// A changed view span invalidates renderers built for the old span.
			set
			{
				GridSnapshot previous = mConstraints;
				mConstraints = value;
				if (previous.Range != value.Range)
				{
					foreach (var series in mSeries.EnsureNotNull())
						series.ClearCache();
					Owner.Notify(new GraphEventArgs.ProgressEventArgs());
				}
			}
		}

		public ValueRange ConstraintRange { get { return mConstraints.Range; } }

		public SeriesView[] Series { get { return mSeries; } }

		public Band(GridView owner, BandDefinition definition)
		{
			Owner = owner;
			Definition = definition;
			Definition.SeriesChanged += OnSeriesListChanged;
			UpdateSeries();
		}

		/// <summary>
		/// Tests a vertical view position against the band's span; the pointer uses this to find
		/// the band under the cursor.
		/// </summary>
		public bool Contains(double position)
		{
			return ConstraintRange.Contains(position);
		}

		/// <summary>
		/// Linear map from one range to another. From 0..10 to 100..200, the value 2.5 gives an
		/// offset of 25: 125 plain, 175 inverted. With lengthOnly, 2 gives 20.
		/// </summary>
		private static double Map(double value, ValueRange from, ValueRange to, bool lengthOnly, bool inverted)
		{
			if (lengthOnly)
				return value * to.Length / from.Length;
			double offset = (value - from.GetMin()) * to.Length / from.Length;
			if (inverted)
				return to.GetMax() - offset;
			return to.GetMin() + offset;
		}

		public double ToPosition(double value, Direction direction)
		{
			switch (direction)
			{
				case Direction.ToView:
					return Map(value, GridRange, Owner.ViewRange, false, false);
				case Direction.FromView:
					return Map(value, Owner.ViewRange, GridRange, false, false);
				default:
					throw new ArgumentOutOfRangeException("direction");
			}
		}

		/// <summary>
		/// Inverted, so the effective min lands at the span's max and back again.
		/// </summary>
		public double ToOffset(double value, Direction direction)
		{
			switch (direction)
			{
				case Direction.ToView:
					return Map(value, EffectiveRange, ConstraintRange, false, true);
				case Direction.FromView:
					return Map(value, ConstraintRange, EffectiveRange, false, true);
				default:
					throw new ArgumentOutOfRangeException("direction");
			}
		}

		/// <summary>
		/// Not inverted, so lengths keep their sign in both directions.
		/// </summary>
		public double ToLength(double value, Direction direction)
		{
			if (direction == Direction.ToView)
				return Map(value, EffectiveRange, ConstraintRange, true, false);
			return Map(value, ConstraintRange, EffectiveRange, true, false);
		}

		private void OnSeriesListChanged(object sender, EventArgs e)
		{
			UpdateSeries();
		}

		/// <summary>
		/// Rebuilds the series list while reusing views keyed by data source. A new source raises
		/// TargetEventArgs; a dropped view raises SourceEventArgs and is disposed.
		/// </summary>
		private void UpdateSeries()
		{
			Dictionary<ISeriesData, SeriesView> existing = mSeries.ToOverridingDictionary(series => series.Source, null);
			SeriesDefinition[] definitions = Definition.GetSeries();
			List<SeriesView> series = new List<SeriesView>();
			List<GraphEventArgs> events = new List<GraphEventArgs>();

			foreach (var definition in definitions)
			{
				SeriesView view;
				if (existing.TryGetValue(definition.GetData(), out view))
				{
					series.Add(view);
					// Removing the matched entry means a second definition with the same data gets
					// its own new view.
					existing.Remove(definition.GetData());
				}
				else
				{
					view = new SeriesView(this, definition.GetData(), definition.GetGeometrySource());
					series.Add(view);
					events.Add(new GraphEventArgs.TargetEventArgs(view));
				}
			}

			foreach (var removed in existing.Values)
			{
				events.Add(new GraphEventArgs.SourceEventArgs(removed));
				removed.Dispose();
			}

			// The new array is stored before notifying, so handlers see the updated list.
			mSeries = series.ToArray();
			foreach (var args in events)
				Owner.Notify(args);
		}

		/// <summary>
		/// extentOnly updates range caches without notifying; Refresh uses it for changes outside a
		/// fixed window.
		/// </summary>
		internal void OnSeriesChanged(SeriesView series, bool extentOnly = false)
		{
			mEffectiveRangeCache = null;
			Owner.InvalidateRange();
			if (!extentOnly)
				Owner.Notify(new GraphEventArgs.OriginEventArgs(series));
		}

		internal void InvalidateCache()
		{
			mEffectiveRangeCache = null;
		}

		public void Dispose()
		{
			Definition.SeriesChanged -= OnSeriesListChanged;
			DisposeHelper.DisposeAll(ref mSeries);
		}

		/// <summary>
		/// Renderers are cleared when the effective range changed or when force is set. The return
		/// value reports only a real change, not force.
		/// </summary>
		internal bool UpdateCache(bool force)
		{
			bool changed = EffectiveRange != mLastEffectiveRange;
			if (changed)
				mLastEffectiveRange = EffectiveRange;
			if (changed || force)
			{
				foreach (var series in mSeries.EnsureNotNull())
					series.ClearCache();
			}
			return changed;
		}
	}

	/// <summary>
	/// Tracks pointer state: Idle, Pressed after a left press, Snapping after release with an
	/// anchor, and Dragging during a middle-button pan.
	/// </summary>
	public class PointerController
	{
		private readonly GridView mOwner;
		private Band mLastBand;
		private PointerState mState;
		private double mDragStartX;
		private ValueRange mDragStartRange;
		private HoverTarget mHover;
		private SnapTarget2 mSnapTarget;
		private HoverTarget mSelection;
		private HoverTarget mAnchor;

		public HoverTarget Hover
		{
			get { return mHover; }
			private set { mHover = value; }
		}

		public SnapTarget2 SnapTarget
		{
			get { return mSnapTarget; }
			private set { mSnapTarget = value; }
		}

		public HoverTarget Selection
		{
			get { return mSelection; }
			private set
			{
				if (mSelection != value)
				{
					mSelection = value;
					mOwner.Notify(new GraphEventArgs.CompletedEventArgs());
				}
			}
		}

		public HoverTarget Anchor
		{
			get { return mAnchor; }
			private set
			{
				if (mAnchor != value)
				{
					mAnchor = value;
					mOwner.Notify(new GraphEventArgs.CompletedEventArgs());
				}
			}
		}

		public PointerController(GridView owner)
		{
			mOwner = owner;
		}

		/// <summary>
		/// Reuses the last band while it is still listed and still contains the position; otherwise
		/// scans the bands in order.
		/// </summary>
		private Band FindBand(double position)
		{
			if (mLastBand != null && mOwner.Bands.EnsureNotNull().Contains(mLastBand) && mLastBand.Contains(position))
				return mLastBand;

			foreach (var band in mOwner.Bands.EnsureNotNull())
			{
				if (band.Contains(position))
				{
					mLastBand = band;
					return band;
				}
			}
			return null;
		}

		/// <summary>
		/// No target is returned outside every band or outside the layout's horizontal range. The
		/// hover holds the point's data values; the snap is the nearest series hit.
		/// </summary>
		private PointerHitResult TranslatePoint(Point point)
		{
			Band band = FindBand(point.Y);
			if (band == null)
				return new PointerHitResult(null, null);
			if (!mOwner.Layout.Range.Contains(point.X))
				return new PointerHitResult(null, null);

			double x = band.ToPosition(point.X, Direction.FromView);
			double y = band.ToOffset(point.Y, Direction.FromView);
			HoverTarget hover = new HoverTarget(point, band, x, y);

			HitResult bestResult = null;
			SeriesView bestSeries = null;
			double bestDistance = double.MaxValue;
			// While pressed, a selected snap's series wins as soon as it yields a hit.
			SeriesView preferredSeries = mState == PointerState.Pressed ? (Selection as SnapTarget2)?.Series : null;

			foreach (var series in band.Series ?? new SeriesView[0])
			{
				HitResult result = series.HitTest(x, y, band, out _);
				if (result != null && !double.IsNaN(result.Location.GetY()))
				{
					// Hits are ranked by vertical data distance only; the distance from HitTest is
					// ignored.
					double distance = Math.Abs(result.Location.GetY() - y);
					if (bestResult == null || distance < bestDistance || preferredSeries == series)
					{
						bestDistance = distance;
						bestResult = result;
						bestSeries = series;
						if (preferredSeries == series)
							break;
					}
				}
			}

			SnapTarget2 snap = null;
			if (bestResult != null)
			{
				// The hit location is mapped back to view coordinates so the snap point can be
				// drawn.
				double snapX = band.ToPosition(bestResult.Location.GetX(), Direction.ToView);
				double snapY = band.ToOffset(bestResult.Location.GetY(), Direction.ToView);
				snap = new SnapTarget2(new Point(snapX, snapY), band, bestResult.Location.GetX(), bestResult.Location.GetY(), bestSeries, bestResult);
			}
			return new PointerHitResult(hover, snap);
		}

		/// <summary>
		/// A snap is preferred over a plain hover.
		/// </summary>
		private HoverTarget PickTarget(HoverTarget hover, SnapTarget2 snap)
		{
			if (snap != null)
				return snap;
			if (hover != null)
				return hover;
			return null;
		}

		/// <summary>
		/// Dragging pans relative to the range saved at the press. Any other move refreshes hover
		/// and snap, and while pressed also moves the anchor.
		/// </summary>
		internal void Drag(Point point)
		{
			if (mState == PointerState.Dragging)
			{
				double offset = point.X - mDragStartX;
				ValueRange contentRange = mOwner.TotalContentRange;
				ValueRange viewRange = mOwner.ViewRange;
				// View offset converted to value units. A start range of 20..60 over a view length
				// of 400, moved 100 right, shifts by 10 to 10..50.
				double shift = offset * mDragStartRange.Length / viewRange.Length;
				double min = mDragStartRange.GetMin() - shift;
				double max = mDragStartRange.GetMax() - shift;
				// The window is slid back inside the content without changing its length; this is
				// checked at the min first, then at the max.
				if (min < contentRange.GetMin())
				{
					max += contentRange.GetMin() - min;
					min = contentRange.GetMin();
				}
				if (max > contentRange.GetMax())
				{
					min -= max - contentRange.GetMax();
					max = contentRange.GetMax();
				}
				mOwner.RequestedRange = new ValueRange(min, max);
				return;
			}

			PointerHitResult result = TranslatePoint(point);
			if (result.Hover == null)
			{
				Hover = null;
				SnapTarget = null;
				return;
			}

			Hover = result.Hover;
			SnapTarget = result.Snap;
			if (mState == PointerState.Pressed)
				Anchor = PickTarget(result.Hover, result.Snap);
		}

		/// <summary>
		/// Snapping keeps its selection and anchor; only Pressed and Dragging are reset.
		/// </summary>
		internal void Cancel()
		{
			Hover = null;
			SnapTarget = null;
			if (mState == PointerState.Pressed || mState == PointerState.Dragging)
			{
				mState = PointerState.Idle;
				Selection = null;
				Anchor = null;
			}
		}

		/// <summary>
		/// Left down selects the target under the point. Left up keeps the selection as Snapping if
		/// an anchor was set, else clears it. Middle down starts a pan from the current visible
		/// range.
		/// </summary>
		internal void HandleAction(Point point, MouseButtonKind action)
		{
			if (action == MouseButtonKind.LeftDown)
			{
				PointerHitResult result = TranslatePoint(point);
				mState = PointerState.Pressed;
				Selection = PickTarget(result.Hover, result.Snap);
				Anchor = null;
			}
			else if (action == MouseButtonKind.LeftUp && mState == PointerState.Pressed)
			{
				if (Anchor != null)
					mState = PointerState.Snapping;
				else
				{
					mState = PointerState.Idle;
					Selection = null;
				}
			}

			if (action == MouseButtonKind.MiddleDown)
			{
				mState = PointerState.Dragging;
				mDragStartX = point.X;
				mDragStartRange = mOwner.VisibleRange;
				return;
			}

			if (action == MouseButtonKind.MiddleUp && mState == PointerState.Dragging)
				mState = PointerState.Idle;
		}

		/// <summary>
		/// Scales the window around the data value under the pointer, so that value stays at the
		/// same relative place.
		/// </summary>
		internal void ZoomAt(Point point, double delta)
		{
			Band band = FindBand(point.Y);
			if (band == null)
				return;
			if (!mOwner.Layout.Range.Contains(point.X))
				return;

			double center = band.ToPosition(point.X, Direction.FromView);
			ValueRange current = mOwner.ResolveRequestedRange();
			ValueRange contentRange = mOwner.TotalContentRange;
			if (current.IsEmpty())
				current = contentRange;

			// Positive delta zooms in. For a window of 0..100, center 50 and delta 100, the factor
			// is 0.9, giving 5..95.
			double factor = Math.Pow(0.9, delta / 100);
			double min = center - factor * (center - current.GetMin());
			double length = current.Length * factor;
			if (min < contentRange.GetMin())
				min = contentRange.GetMin();

			double newMin, newMax;
			// A window that would run past the content's end is replaced by the unset (NaN, NaN)
			// request.
			if (min + length > contentRange.GetMax())
			{
				newMin = double.NaN;
				newMax = double.NaN;
			}
			else
			{
				newMin = min;
				newMax = min + length;
			}
			mOwner.RequestedRange = new ValueRange(newMin, newMax);
		}

		/// <summary>
		/// Fields are set directly so the Selection and Anchor setters do not call Notify again;
		/// ClearAll runs from inside Notify.
		/// </summary>
		internal void ClearAll()
		{
			mSelection = mAnchor = null;
			Hover = null;
			SnapTarget = null;
		}

		/// <summary>
		/// A view point with its band and data values; a band is required.
		/// </summary>
		public class HoverTarget
		{
			public readonly Point Position;
			public readonly Band Band;
			public readonly double ValueX;
			public readonly double ValueY;

			public HoverTarget(Point position, Band band, double valueX, double valueY)
			{
				Position = position;
				Band = band ?? throw new ArgumentNullException("band");
				ValueX = valueX;
				ValueY = valueY;
			}
		}

		/// <summary>
		/// A hover point placed on a series hit, carrying the series and its hit result.
		/// </summary>
		public class SnapTarget2 : HoverTarget
		{
			public readonly SeriesView Series;
			public readonly HitResult Result;

			public SnapTarget2(Point position, Band band, double valueX, double valueY, SeriesView series, HitResult result)
				: base(position, band, valueX, valueY)
			{
				Series = series;
				Result = result;
			}
		}

		/// <summary>
		/// Result of TranslatePoint; both parts are null outside any band.
		/// </summary>
		private struct PointerHitResult : IEquatable<PointerHitResult>
		{
			public PointerHitResult(HoverTarget hover, SnapTarget2 snap)
			{
				Hover = hover;
				Snap = snap;
			}

			public HoverTarget Hover { get; set; }
			public SnapTarget2 Snap { get; set; }

			public override string ToString()
			{
				return "MouseTranslationResult { HoverPosition = " + Hover + ", NearestReferencePoint = " + Snap + " }";
			}

			public static bool operator !=(PointerHitResult left, PointerHitResult right)
			{
				return !(left == right);
			}

			public static bool operator ==(PointerHitResult left, PointerHitResult right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				return EqualityComparer<HoverTarget>.Default.GetHashCode(Hover) * -1521134295 + EqualityComparer<SnapTarget2>.Default.GetHashCode(Snap);
			}

			public override bool Equals(object obj)
			{
				return obj is PointerHitResult && Equals((PointerHitResult)obj);
			}

			public bool Equals(PointerHitResult other)
			{
				return EqualityComparer<HoverTarget>.Default.Equals(Hover, other.Hover) && EqualityComparer<SnapTarget2>.Default.Equals(Snap, other.Snap);
			}

			public void Deconstruct(out HoverTarget hover, out SnapTarget2 snap)
			{
				hover = Hover;
				snap = Snap;
			}
		}

		/// <summary>
		/// Snapping is left only by the next left press.
		/// </summary>
		private enum PointerState
		{
			Idle = 0,
			Pressed = 1,
			Snapping = 2,
			Dragging = 3,
		}
	}

	public class HoverState
	{
		private GridView mOwner;
		private PointerController.HoverTarget mHover;
		private PointerController.HoverTarget mSnap;

		public HoverState(GridView owner)
		{
			mOwner = owner;
		}

		public PointerController.HoverTarget Hover
		{
			get { return mHover; }
			set
			{
				// HoverTarget does not overload ==, so this compares references; any new object
				// notifies.
				if (mHover != value)
				{
					mHover = value;
					mOwner.Notify(new GraphEventArgs.ErrorEventArgs());
				}
			}
		}

		public PointerController.HoverTarget Snap
		{
			get { return mSnap; }
			set
			{
				if (mSnap != value)
				{
					mSnap = value;
					mOwner.Notify(new GraphEventArgs.ErrorEventArgs());
				}
			}
		}
	}
}
