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

	public Preset[] GetPresets()
	{
		lock (_Presets)
			return _Presets.ToArray();
	}

	/// <summary>The graph sheets.</summary>
	public GraphPreset[] sse()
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
		return preset;
	}

	public void DeleteSheet(Preset preset)
	{
		if (preset == null)
			return;
		lock (_Presets)
			_Presets.Remove(preset as GraphPreset);
		preset.DisposeItems();
	}

	/// <summary>Replaces the sheets with saved ones (name and expressions of each).</summary>
	public void LoadSheets(IEnumerable<(string name, WatchExpressionRequest[] expressions)> sheets)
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
	}

	/// <summary>
	/// Connects the sheets to the live watches of a debug session (null disconnects them):
	/// every expression gets its live watch from the manager.
	/// </summary>
	public void y7g2(PassiveDataMonitor watches)
	{
		_Watches = watches;
		foreach (var preset in sse())
			foreach (var item in preset.u2z1())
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
		}

		/// <summary>Adds an expression to plot, drawn in the color given (or one the graph picks).</summary>
		public void AddItem(WatchExpressionRequest request, string preferredColor)
		{
			var item = new WatchItem(this, request, preferredColor);
			lock (_Items)
				_Items.Add(item);
			item.Connect(_Owner._Watches);
			ItemsChanged?.Invoke(this, EventArgs.Empty);
		}

		public RecorderImplBase[] GetRecorders()
		{
			lock (_Items)
				return _Items.ToArray();
		}

		/// <summary>The expressions of the sheet.</summary>
		public WatchItem[] u2z1()
		{
			lock (_Items)
				return _Items.ToArray();
		}

		/// <summary>The window that shows the sheet now (null: none); only a shown sheet's watches plot.</summary>
		public void SetPlotter(IRecordPlotter plotter) => _Plotter = plotter;
		public IRecordPlotter GetPlotter() => _Plotter;

		internal void Remove(WatchItem item)
		{
			bool removed;
			lock (_Items)
				removed = _Items.Remove(item);
			if (removed)
				ItemsChanged?.Invoke(this, EventArgs.Empty);
		}

		internal void MoveToNextBand(WatchItem item, bool forward)
		{
			item.Band = Math.Max(0, item.Band + (forward ? 1 : -1));
			ItemsChanged?.Invoke(this, EventArgs.Empty);
		}

		internal void DisposeItems()
		{
			foreach (var item in u2z1())
				item.Connect(null);
		}

		public override string ToString() => Name;
	}

	/// <summary>A graph sheet.</summary>
	public class GraphPreset : Preset
	{
		internal GraphPreset(RecordManager owner, string name) : base(owner, name)
		{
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

		/// <summary>The live watch, or null.</summary>
		public DataMonitor o001() => _Monitor;

		/// <summary>Whether the item records nothing (an empty expression), so there are no values to clear.</summary>
		public bool czk2() => string.IsNullOrEmpty(_Source.Expression.Expression);

		internal void Connect(PassiveDataMonitor watches)
		{
			_Monitor?.Dispose();
			_Monitor = null;
			if (watches != null && !czk2())
				_Monitor = watches.CreateWatch(_Source.Expression, _Owner.Name + "/" + _Source.Expression.Expression, null, null);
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
