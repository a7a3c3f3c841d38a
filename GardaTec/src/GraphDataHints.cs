/*
 * Builds the hover tips of a debugger graph. The tips stay off until a left double-click toggles
 * SuspendGraphUpdates. While the graph is paused, UpdateDataHints places the hover and snap points
 * and writes one of two tips: a range tip, when the selection and the anchor lie on one series, or
 * a single-point tip. The range tip shows the time difference, the value difference, the rate and
 * each enabled range function. RangeFunctionCollection loads the on and off state of those
 * functions from the saved graph preferences and saves it again each time an entry changes through
 * IsEnabled.
 */
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GardaTec.Graphs;
using DravidorDevTools.Debugging;
using Dravidor.Core.BinaryFiles;

public class GraphDataHints
{
	public readonly PreferenceHolder<DebuggerExpressionSettings> ExpressionSettings;
	public readonly PreferenceStore<DebuggerExpressionPreferences> ExpressionPreferences;
	public readonly RangeFunctionCollection RangeFunctions;
	public GraphDataHints(DebuggerServices services)
	{
		ExpressionSettings = services.LocalSavedSettings();
		ExpressionPreferences = services.SavedExpressionPreferences();
		RangeFunctions = new RangeFunctionCollection(services.SavedGraphPreferences(), ExpressionValue.BuiltInRangeFunctions.All);
	}

	public void OnGraphMouseDoubleClick(MouseButtonEventArgs e)
	{
		// Each qualifying double-click flips the pause, so a second one resumes live updates and
		// turns the data hints off again.
		if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
			if (e.Source is GraphDocumentPresenter pres)
				if (pres.Document?.Settings is GridView.GridSettings settings)
					settings.SuspendGraphUpdates = !settings.SuspendGraphUpdates;
	}

	public PortableValueFormattingOptions GetFormattingOptions() => ExpressionSettings.Value.GetEffectiveFormattingOptions(ExpressionPreferences.Value.UseExtendedFormat);

	/// <summary>
	/// The decimal digits that tell apart the values between two grid lines of an axis: none for a
	/// spacing of 1 or more, one for 0.1 and so on (at most 10).
	/// </summary>
	static int PrecisionOf(ValueRange range, int lineCount)
	{
		if (range.IsEmpty() || lineCount <= 0)
			return 0;
		double spacing = range.Length / lineCount;
		// The negated comparison also catches a NaN spacing.
		if (!(spacing > 0) || double.IsInfinity(spacing))
			return 0;
		// For example, a range of length 1 over 4 lines gives a spacing of 0.25. -log10(0.25) is
		// about 0.6, which rounds up to 1, plus 1 gives 2 digits. A spacing of 10 gives 0, and the
		// result is clamped to 0 through 10.
		return Math.Max(0, Math.Min(10, (int)Math.Ceiling(-Math.Log10(spacing)) + 1));
	}

	public void UpdateDataHints(GraphPointEventArgs e)
	{
		var graph = e.Graph;
		// A graph whose bands hold no series gets no tip at all.
		if (graph == null || !graph.Bands.Any(b => !b.Series.IsNullOrEmpty()))
		{
			e.HitItem = null;
			return;
		}

		// While the graph is live, any hover markers are cleared and the tip only tells the user
		// how to pause.
		if (!e.Graph.Settings.SuspendGraphUpdates)
		{
			e.Graph.Hover.Hover = null;
			e.Graph.Hover.Snap = null;
			e.HitItem = TipContentBase.ApplyTipContent(e.HitItem, new TipContentBase.TextTipContent("Double-click now to pause graph and enable data hints"));
			return;
		}

		var snapPoint = e.Graph.Pointer.SnapTarget;
		var hoverPoint = e.Graph.Pointer.Hover;
		bool isAtSnapPoint = false;

		// The hover marker jumps to the snap target when the pointer is within e.Offset of it on
		// X; otherwise it follows the pointer.
		if (snapPoint != null && hoverPoint != null)
			if (Math.Abs(hoverPoint.Position.X - snapPoint.Position.X) <= e.Offset)
				isAtSnapPoint = true;

		if (isAtSnapPoint)
			e.Graph.Hover.Hover = snapPoint;
		else
			e.Graph.Hover.Hover = hoverPoint;
		e.Graph.Hover.Snap = snapPoint;

		var settings = GetFormattingOptions();
		string text = "Could not find any data points";

		// The range tip needs the selection and the anchor both resolved, on the same DataSeries,
		// and more than 1 apart in X position. Otherwise the code falls through to the
		// single-point tip.
		if (e.Graph.Pointer.Selection is GridView.PointerController.SnapTarget2 startPoint && startPoint.Result != null &&
			e.Graph.Pointer.Anchor is GridView.PointerController.SnapTarget2 endPoint && endPoint.Result != null &&
			startPoint.Series == endPoint.Series &&
			startPoint.Series?.Source is DataSeries series &&
			Math.Abs(startPoint.Position.X - endPoint.Position.X) > 1)
		{
			// Gives the X distance as milliseconds. It is NaN when the backend has no time axis,
			// has no converter, or the conversion yields nothing, and then the time line and the
			// rate line are left out.
			double timeValue = (e.Graph.Backend as ITimeAxisBackend)?.GetTimeConverter()?.TryConvert(Math.Abs(endPoint.Result.Point.GetX() - startPoint.Result.Point.GetX()))?.TotalMilliseconds ?? double.NaN;

			// This may be null when the series has no description; the concatenations below then
			// start from an empty string.
			text = (series as PointDescriber)?.GetDescription();
			string timeText = null;
			if (!double.IsNaN(timeValue))
			{
				// For example, 12400 ms shows as "12 seconds", and 8000 ms as "8000 msec".
				if (timeValue > 10000)
					timeText = string.Format("{0:f0} seconds", timeValue / 1000);
				else
					timeText = string.Format("{0:f0} msec", timeValue);
			}

			if (!string.IsNullOrEmpty(timeText))
				text += "\nΔt=" + timeText;

			string yText = null;
			var startValue = series.GetValue(startPoint.Result.Index);
			var endValue = series.GetValue(endPoint.Result.Index);
			if (startValue != null && endValue != null)
				yText = endValue.Subtract(startValue, ExpressionValue.ValueFormatKind.Default)?.Format(settings);
			// When the series values cannot be subtracted, the raw plotted Y difference is shown,
			// with the digits from the snap band's grid.
			if (yText == null)
				yText = e.Graph.FormatValue(endPoint.Result.Point.GetY() - startPoint.Result.Point.GetY(), PrecisionOf(snapPoint.Band.Constraints.Range, snapPoint.Band.Constraints.LineCount), snapPoint.Band, -1);

			text += "\nΔY=" + yText;

			if (!double.IsNaN(timeValue))
			{
				// The Y difference is end minus start, but the time is absolute, so the sign
				// follows the index order. For example, start index 10 with Y 5 and end index 2
				// with Y 3, over 2000 ms, gives (3-5)/2000*1000*-1 = 1.00/sec.
				int sign = startPoint.Result.Index > endPoint.Result.Index ? -1 : 1;
				text += string.Format("\nrate={0:f2}/sec", (endPoint.Result.Point.GetY() - startPoint.Result.Point.GetY()) / timeValue * 1000 * sign);
			}

			// Each enabled range function adds a line "ID = value" over the indexes between the
			// two points.
			foreach (var f in RangeFunctions.Functions)
			{
				if (f.IsEnabled)
					text += "\n" + f.ID + " = " + f.GetValueText(series, startPoint.Result.Index, endPoint.Result.Index, settings);
			}
		}
		else if (snapPoint?.Series is GridView.SeriesView seriesView && snapPoint.Result is HitResult hit)
		{
			// A non-empty description gets a newline so that the X and Y lines start below it.
			text = (seriesView.Source as PointDescriber)?.GetDescription();
			if (!string.IsNullOrEmpty(text))
				text += "\n";

			string timeText = e.Graph.FormatValue(hit.Point.GetX(), PrecisionOf(e.Graph.Layout.Range, e.Graph.Layout.LineCount), null, -1);
			// The series value is shown with the user's formatting when there is one; otherwise
			// the plotted Y is shown with the band's grid precision.
			string yText = (seriesView.Source as DataSeries)?.GetValue(hit.Index)?.Format(settings)
							?? e.Graph.FormatValue(hit.Point.GetY(), PrecisionOf(snapPoint.Band.Constraints.Range, snapPoint.Band.Constraints.LineCount), snapPoint.Band, -1);

			// A time-axis backend labels the lines "Time" and "Value" instead of "X" and "Y".
			if (!(e.Graph.Backend is ITimeAxisBackend))
			{
				text += "X = " + timeText + "\n";
				text += "Y = " + yText;
			}
			else
			{
				text += "Time: " + timeText + "\n";
				text += "Value: " + yText;
			}
		}

		// Every paused path ends here with the same text tip, including the "Could not find any
		// data points" default.
		e.HitItem = TipContentBase.ApplyTipContent(e.HitItem, new TipContentBase.TextTipContent(text));
	}

	/// <summary>
	/// Holds one entry per built-in definition, in the same order. The enabled set is stored as "*"
	/// for all, or as IDs joined by ';'.
	/// </summary>
	public class RangeFunctionCollection
	{
		private readonly PreferenceStore<DebuggerGraphPreferences> _Preferences;
		public readonly RangeFunctionEntry[] Functions;

		public RangeFunctionCollection(PreferenceStore<DebuggerGraphPreferences> preferences, ExpressionValue.RangeFunctionDefinition[] definitions)
		{
			_Preferences = preferences;
			Functions = definitions.Select(d => new RangeFunctionEntry(this, d)).ToArray();
			LoadEnabledState();
		}

		public void LoadEnabledState()
		{
			// A missing setting counts as "*", so every function starts enabled.
			string enabled = _Preferences.Value.EnabledRangeFunctions ?? "*";
			if (enabled == "*")
			{
				foreach (var f in Functions)
					f.SetEnabled(true, false);
				return;
			}

			// For example, "min;max" enables only those two IDs. Empty pieces from doubled
			// separators are dropped, and unknown IDs are ignored.
			var enabledIDs = new HashSet<string>(enabled.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
			foreach (var f in Functions)
				f.SetEnabled(enabledIDs.Contains(f.Function.GetID()), false);
		}

		internal void SaveEnabledState()
		{
			// When every function is on, "*" is written rather than the full list, and
			// LoadEnabledState reads it back as all enabled.
			if (Functions.All(f => f.IsEnabled))
				_Preferences.MarkUnsaved().EnabledRangeFunctions = "*";
			else
				_Preferences.MarkUnsaved().EnabledRangeFunctions = string.Join(";", Functions.Where(f => f.IsEnabled).ArraySelect(f => f.Function.GetID()));

			_Preferences.NotifyValueChanged();
		}

		public class RangeFunctionEntry : NotifyPropertyChangedImpl
		{
			private readonly RangeFunctionCollection _Collection;
			public readonly ExpressionValue.RangeFunctionDefinition Function;
			private CachedRangeData _CachedData;
			private bool _IsEnabled;

			public RangeFunctionEntry(RangeFunctionCollection collection, ExpressionValue.RangeFunctionDefinition function)
			{
				_Collection = collection;
				Function = function;
			}

			public string ID => Function.GetID();

			public bool IsEnabled
			{
				get => _IsEnabled;
				set => SetEnabled(value, true);
			}

			/// <summary>
			/// An unchanged value raises no event and saves nothing. LoadEnabledState passes save
			/// as false so that reading the preferences does not write them back entry by entry.
			/// </summary>
			internal void SetEnabled(bool enabled, bool save)
			{
				if (_IsEnabled == enabled)
					return;

				_IsEnabled = enabled;
				OnPropertyChanged(nameof(IsEnabled));
				if (save)
					_Collection.SaveEnabledState();
			}

			internal string GetValueText(DataSeries series, int startIndex, int endIndex, PortableValueFormattingOptions options)
			{
				// Swapping makes the order of the two points irrelevant, and the cache key always
				// holds the smaller index first.
				if (startIndex > endIndex)
				{
					int tmp = startIndex;
					startIndex = endIndex;
					endIndex = tmp;
				}

				// Only the last range is cached, so repeated hovers over the same selection skip
				// the recomputation.
				if (ReferenceEquals(_CachedData.Graph, series) && _CachedData.StartIndex == startIndex && _CachedData.EndIndex == endIndex)
					return _CachedData.Result;

				if (series == null || startIndex < 0)
					return null;

				var values = new List<ExpressionValue>();
				for (int i = startIndex; i <= endIndex; i++)
				{
					var value = series.GetValue(i);
					if (value != null)
						values.Add(value);
				}

				// A range with no values is cached as an empty string, so the line shows "ID = "
				// with nothing after it.
				if (values.Count == 0)
				{
					_CachedData = new CachedRangeData(series, startIndex, endIndex, string.Empty);
					return _CachedData.Result;
				}

				// Compute only sees the non-null values; gaps in the series are skipped and not
				// counted.
				string result = ExpressionValue.Wrap(Function.Compute(values.ToArray())).Format(options);
				_CachedData = new CachedRangeData(series, startIndex, endIndex, result);
				return result;
			}

			private record struct CachedRangeData(DataSeries Graph, int StartIndex, int EndIndex, string Result);
		}
	}
}

/// <summary>
/// The backend of a graph whose X axis is time: it converts X distances to time spans (the tips
/// show time differences and rates).
/// </summary>
public interface ITimeAxisBackend
{
	DravidorDevTools.Debugging.TimeConverter GetTimeConverter();
}

/// <summary>A plotted series that has a name to show in the graph's tips (the watched expression).</summary>
public interface PointDescriber
{
	string GetDescription();
}
