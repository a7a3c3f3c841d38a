using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging;

/// <summary>
/// The graph sheets (presets) of the live watch: each sheet holds the expressions it plots.
/// While a debug session records live watches, each expression has a live watch (its
/// DataMonitor) from the session's WatchExpressionManager; the graph window that shows a sheet
/// is its plotter.
/// </summary>
public class RecordManager
{
	/// <summary>The live watch update periods offered, in milliseconds.</summary>
	public static readonly int[] SuggestedLiveWatchIntervals = { 50, 100, 200, 500, 1000, 2000, 5000 };
	/// <summary>The graph redraw periods offered, in milliseconds.</summary>
	public static readonly int[] SuggestedGraphIntervals = { 50, 100, 200, 500, 1000 };
	/// <summary>The trailing windows the graph's zoom menu offers, in seconds (0: all data).</summary>
	public static readonly int[] PresetTimeScopes = { 0, 5, 10, 30, 60, 300 };

	public const string DefaultPresetName = "Default";

	readonly DebuggerServices _Services;
	readonly List<GraphPreset> _Presets = new List<GraphPreset>();
	PassiveDataMonitor _Watches;

	public RecordManager(DebuggerServices services)
	{
		_Services = services;
		_Presets.Add(new GraphPreset(this, DefaultPresetName));
	}

	public DebuggerServices Services => _Services;

	/// <summary>Raised when the sheets were replaced (loaded with a workspace).</summary>
	public event EventHandler SheetsLoaded;

	/// <summary>Raised when a sheet was added, removed or renamed, or the sheets were replaced.</summary>
	public event EventHandler PresetsChanged;

	internal void OnPresetsChanged() => PresetsChanged?.Invoke(this, EventArgs.Empty);

	public void AddChangeNotificationHandler(EventHandler handler) => SheetsLoaded += handler;
	public void RemoveChangeNotificationHandler(EventHandler handler) => SheetsLoaded -= handler;

	/// <summary>The trailing windows the graph's zoom menu offers, in seconds (0: all data).</summary>
	public static int[] ZoomPeriodOptionsSeconds => PresetTimeScopes;

	/// <summary>The graph sheets, as a selector lists them.</summary>
	public GraphPreset[] Items => GetSheets();
	public GraphPreset[] GetItems() => GetSheets();

	/// <summary>The graph sheet with the name; a new empty one when there is none.</summary>
	public GraphPreset GetOrCreateItem(string name)
	{
		lock (_Presets)
		{
			var existing = _Presets.FirstOrDefault(p => p.Name == name);
			if (existing != null)
				return existing;
		}
		return CreateNew(name);
	}

	/// <summary>A new empty graph sheet with the name.</summary>
	public GraphPreset CreateNew(string name) => (GraphPreset)CreateNewSheet(name);

	public void Remove(GraphPreset preset) => DeleteSheet(preset);

	public Preset[] GetPresets()
	{
		lock (_Presets)
			return _Presets.ToArray();
	}

	/// <summary>The graph sheets.</summary>
	public GraphPreset[] GetSheets()
	{
		lock (_Presets)
			return _Presets.ToArray();
	}

	/// <summary>The sheet with the name, or null.</summary>
	public Preset TryGetPreset(string name)
	{
		lock (_Presets)
			return _Presets.FirstOrDefault(p => p.Name == name);
	}

	/// <summary>A new empty sheet with the name.</summary>
	public Preset CreateNewSheet(string name)
	{
		var preset = new GraphPreset(this, name);
		lock (_Presets)
			_Presets.Add(preset);
		OnPresetsChanged();
		return preset;
	}

	public void DeleteSheet(Preset preset)
	{
		if (preset == null)
			return;
		lock (_Presets)
			_Presets.Remove(preset as GraphPreset);
		preset.DisposeItems();
		OnPresetsChanged();
	}

	/// <summary>The sheets as the workspace saves them: the name and the expressions of each.</summary>
	public DravidorDevTools.Debugging.Recording.DebuggerExpressionGraph[] SaveManagerState()
		=> GetSheets().Select(p => new DravidorDevTools.Debugging.Recording.DebuggerExpressionGraph { Name = p.Name, Expressions = p.GetWatchItems().Select(i => new DebuggerExpressionSheet.ExpressionNode { Name = i.GetSource().Expression.Expression }).ToList() }).ToArray();

	/// <summary>Replaces the sheets with the ones the workspace saved.</summary>
	public void LoadManagerState(IEnumerable<DravidorDevTools.Debugging.Recording.DebuggerExpressionGraph> graphs)
		=> LoadSheets(graphs?.Select(g => (g.Name, (g.Expressions ?? new List<DebuggerExpressionSheet.ExpressionNode>()).Select(e => new WatchExpressionRequest(e.Name)).ToArray())));

	/// <summary>Replaces the sheets with saved ones (name and expressions of each).</summary>
	void LoadSheets(IEnumerable<(string name, WatchExpressionRequest[] expressions)> sheets)
	{
		GraphPreset[] old;
		lock (_Presets)
		{
			old = _Presets.ToArray();
			_Presets.Clear();
			foreach (var sheet in sheets ?? Enumerable.Empty<(string, WatchExpressionRequest[])>())
			{
				var preset = new GraphPreset(this, sheet.name);
				foreach (var request in sheet.expressions ?? Array.Empty<WatchExpressionRequest>())
					preset.AddItem(request, null);
				_Presets.Add(preset);
			}
			if (_Presets.Count == 0)
				_Presets.Add(new GraphPreset(this, DefaultPresetName));
		}
		foreach (var preset in old)
			preset.DisposeItems();
		SheetsLoaded?.Invoke(this, EventArgs.Empty);
		OnPresetsChanged();
	}

	/// <summary>
	/// Connects the sheets to the live watches of a debug session (null disconnects them):
	/// every expression gets its live watch from the manager.
	/// </summary>
	public void ConnectWatches(PassiveDataMonitor watches)
	{
		_Watches = watches;
		foreach (var preset in GetSheets())
			foreach (var item in preset.GetWatchItems())
				item.Connect(watches);
	}

	internal PassiveDataMonitor Watches => _Watches;

	/// <summary>
	/// A sheet: its name, the expressions it plots, and the window that shows it.
	/// </summary>
	public class Preset
	{
		readonly RecordManager _Owner;
		readonly List<WatchItem> _Items = new List<WatchItem>();
		IRecordPlotter _Plotter;

		internal Preset(RecordManager owner, string name)
		{
			_Owner = owner;
			Name = name;
		}

		public string Name { get; private set; }

		/// <summary>Whether the sheet's expressions come from more than one grapher (data source).</summary>
		public bool IsPhysicallySharded => _Items.Select(i => i.GetSource().GrapherID).Distinct().Count() > 1;

		public event EventHandler ItemsChanged;

		public void SetName(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("A graph preset needs a name");
			Name = name;
			_Owner.OnPresetsChanged();
		}

		public string GetName() => Name;
		public void Rename(string name) => SetName(name);

		/// <summary>The expressions of the sheet (the rows of the graph's legend).</summary>
		public WatchItem[] GetNodes() => GetWatchItems();
		public bool ContainsItems()
		{
			lock (_Items)
				return _Items.Count > 0;
		}

		/// <summary>Adds an expression to plot (an empty one: a row where the user types it).</summary>
		public void AddRequest(WatchExpressionRequest request, string preferredColor) => AddItem(request, preferredColor);

		/// <summary>The graph window that shows the sheet (null: none); the values take their formatting from it.</summary>
		public void SetObserver(ISheetObserver observer)
		{
			_Observer = observer;
			foreach (var item in GetWatchItems())
				item.GetResultDataHolder()?.SetFilter(observer);
		}

		ISheetObserver _Observer;
		internal ISheetObserver Observer => _Observer;

		/// <summary>Adds an expression to plot, drawn in the color given (or one the graph picks).</summary>
		public void AddItem(WatchExpressionRequest request, string preferredColor)
		{
			var item = new WatchItem(this, request, preferredColor);
			lock (_Items)
				_Items.Add(item);
			item.Connect(_Owner._Watches);
			OnItemsChanged();
		}

		/// <summary>The rows changed (added, removed, moved, hidden, or their live watch came or went).</summary>
		internal virtual void OnItemsChanged() => ItemsChanged?.Invoke(this, EventArgs.Empty);

		public RecorderImplBase[] GetRecorders()
		{
			lock (_Items)
				return _Items.ToArray();
		}

		/// <summary>The expressions of the sheet.</summary>
		public WatchItem[] GetWatchItems()
		{
			lock (_Items)
				return _Items.ToArray();
		}

		/// <summary>The window that shows the sheet now (null: none); only a shown sheet's watches plot.</summary>
		public void SetPlotter(IRecordPlotter plotter) => _Plotter = plotter;

		internal void Remove(WatchItem item)
		{
			bool removed;
			lock (_Items)
				removed = _Items.Remove(item);
			if (removed)
				OnItemsChanged();
		}

		internal void MoveToNextBand(WatchItem item, bool forward)
		{
			item.Band = Math.Max(0, item.Band + (forward ? 1 : -1));
			OnItemsChanged();
		}

		internal void DisposeItems()
		{
			foreach (var item in GetWatchItems())
				item.Connect(null);
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// A graph sheet, and the graph document it is: one band per band number its rows use (in
	/// order), each with the series of its shown rows that have a live watch recording values.
	/// </summary>
	public class GraphPreset : Preset, ChartHost
	{
		internal GraphPreset(RecordManager owner, string name) : base(owner, name)
		{
		}

		/// <summary>The graph document of the sheet (the sheet itself).</summary>
		public ChartHost Document => this;

		public ChartBackend Backend { get; } = new DefaultBackend();

		public event EventHandler BandsChanged;

		internal override void OnItemsChanged()
		{
			base.OnItemsChanged();
			BandsChanged?.Invoke(this, EventArgs.Empty);
		}

		public BandDefinition[] GetBands()
		{
			return GetNodes()
				.Where(i => !i.IsHidden && i.GetSeries() != null)
				.GroupBy(i => i.Band)
				.OrderBy(g => g.Key)
				.Select(g => (BandDefinition)new ItemBand(g.Select(i => i.GetSeries()).ToArray()))
				.ToArray();
		}

		sealed class ItemBand : BandDefinition
		{
			readonly SeriesDefinition[] _Series;

			public ItemBand(SeriesDefinition[] series) => _Series = series;

			public event EventHandler SeriesChanged { add { } remove { } }

			public SeriesDefinition[] GetSeries() => _Series;
		}

		/// <summary>The numbers of the axes and tips in the view's own format; the time when the graph was last looked at.</summary>
		sealed class DefaultBackend : ChartBackend, ITimeAxisBackend
		{
			public string FormatNumber(FormatRequest request) => null;

			/// <summary>The live watches' X axis counts seconds.</summary>
			public TimeConverter GetTimeConverter() => TimeConverter.Seconds;

		}
	}

	/// <summary>
	/// What a recorder plots: the expression, and the grapher (data source) that records it
	/// (null: the debugger's live watch).
	/// </summary>
	public class RecorderSource
	{
		public RecorderSource(WatchExpressionRequest expression, string grapherID)
		{
			Expression = expression;
			GrapherID = grapherID;
		}

		public WatchExpressionRequest Expression { get; }
		public string GrapherID { get; }
	}

	/// <summary>
	/// One plotted expression of a sheet (a row of the legend): what it plots, the band it is
	/// drawn in, whether it is hidden.
	/// </summary>
	public abstract class RecorderImplBase
	{
		public abstract RecorderSource GetSource();
		public bool IsHidden { get; set; }
		public int Band { get; set; }
		/// <summary>The live watch that records the values, or null while no session records them.</summary>
		public abstract DataMonitor GetResultDataHolder();
		public abstract void RemoveSelf();
		/// <summary>Moves the row to the next (or the previous) band of the graph.</summary>
		public abstract void MoveToNextBand(bool forward);
	}

	/// <summary>
	/// An expression of a sheet and its live watch.
	/// </summary>
	public class WatchItem : RecorderImplBase
	{
		readonly Preset _Owner;
		readonly RecorderSource _Source;
		DataMonitor _Monitor;

		internal WatchItem(Preset owner, WatchExpressionRequest request, string preferredColor)
		{
			_Owner = owner;
			_Source = new RecorderSource(request, null);
			PreferredColor = preferredColor;
		}

		public string PreferredColor { get; }

		public override RecorderSource GetSource() => _Source;
		public override DataMonitor GetResultDataHolder() => _Monitor;

		public RecorderSource GetRequest() => _Source;
		public void Remove() => RemoveSelf();
		public void MoveToBand(bool forward) => MoveToNextBand(forward);

		/// <summary>The row's text in the legend: its expression, or a prompt for an empty row.</summary>
		public string DisplayName => string.IsNullOrEmpty(_Source.Expression.Expression) ? "(new expression)" : _Source.Expression.Expression;

		SeriesDefinition _Series;

		/// <summary>The series the graph draws for the row; null while no live watch records its values.</summary>
		internal SeriesDefinition GetSeries()
		{
			var monitor = _Monitor;
			if (monitor?.Details == null)
				return null;
			if (!(_Series is MonitorSeries existing) || existing.Monitor != monitor)
				_Series = new MonitorSeries(monitor, PreferredColor);
			return _Series;
		}

		/// <summary>A live watch's values, drawn as a line (in the watch's own renderer, else in the row's color).</summary>
		sealed class MonitorSeries : SeriesDefinition
		{
			readonly IGeometrySource _Geometry;

			public MonitorSeries(DataMonitor monitor, string preferredColor)
			{
				Monitor = monitor;
				_Geometry = monitor.Frame as IGeometrySource ?? new LinearRenderer(ParseColor(preferredColor));
			}

			public DataMonitor Monitor { get; }

			public ISeriesData GetData() => Monitor.Details;

			public IGeometrySource GetGeometrySource() => _Geometry;

			static System.Windows.Media.Brush ParseColor(string color)
			{
				if (string.IsNullOrEmpty(color))
					return null;
				try
				{
					return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
				}
				catch (FormatException)
				{
					return null;
				}
			}
		}

		/// <summary>The live watch, or null.</summary>
		public DataMonitor GetMonitor() => _Monitor;

		/// <summary>Whether the item records nothing (an empty expression), so there are no values to clear.</summary>
		public bool IsEmpty() => string.IsNullOrEmpty(_Source.Expression.Expression);

		internal void Connect(PassiveDataMonitor watches)
		{
			_Monitor?.Dispose();
			_Monitor = null;
			if (watches != null && !IsEmpty())
				_Monitor = watches.CreateWatch(_Source.Expression, _Owner.Name + "/" + _Source.Expression.Expression, null, null);
			_Monitor?.SetFilter(_Owner.Observer);
			_Owner.OnItemsChanged();
		}

		public override void RemoveSelf()
		{
			Connect(null);
			_Owner.Remove(this);
		}

		public override void MoveToNextBand(bool forward) => _Owner.MoveToNextBand(this, forward);

		public override string ToString() => _Source.Expression.Expression;
	}
}

/// <summary>
/// The window that shows a graph sheet.
/// </summary>
public interface IRecordPlotter : ISheetObserver
{
}
