using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Dravidor.Core.BinaryFiles;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A watched expression's values over time, as a graph shows them: the plotted series
	/// (Details), the converter of its time axis (Watch), the state of the watch (Status, e.g.
	/// "cannot be plotted"), and a notification when any of these change.
	/// </summary>
	public interface ValueWrapper
	{
		event EventHandler<WatchValueChangedEventArgs> ValueChanged;
		TimeConverter Watch { get; }
		ISeriesData Details { get; }
		StatusReport Status { get; }
		/// <summary>Tells the values which graph sheet shows them (for its formatting settings); null when none.</summary>
		void SetFilter(ISheetObserver observer);
	}

	/// <summary>
	/// A live watch that a graph plots: its values, the frame of the graph it is drawn in, and
	/// Reset, which drops the values recorded so far.
	/// </summary>
	public interface DataMonitor : ValueWrapper, IDisposable
	{
		GeometryNotifier Frame { get; }
		void Reset();
	}

	/// <summary>
	/// Makes the live watches that graphs plot, and re-evaluates them all on each live update.
	/// </summary>
	public interface PassiveDataMonitor
	{
		DataMonitor CreateWatch(WatchExpressionRequest request, string key, XmlNode xmlData, IGeometrySource[] context);
		DataMonitor CreateWatchFromValue(DebugValue value, string key);
		void UpdateAll();
	}

	/// <summary>
	/// The graph sheet that shows live watches: the values take their formatting from it.
	/// </summary>
	public interface ISheetObserver
	{
		PortableValueFormattingOptions GetEffectiveValueFormattingOptions();
	}

	/// <summary>
	/// The values, the status or the plotted series of a watch changed.
	/// </summary>
	public class WatchValueChangedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// Where the evaluation of a value is.
	/// </summary>
	public enum EvaluationState
	{
		Pending,
		Valid,
		Error,
	}

	/// <summary>
	/// A value whose evaluation can be pending, done, or failed.
	/// </summary>
	public interface EvaluatedValue
	{
		EvaluationState GetState();
	}

	/// <summary>
	/// Converts the time axis of plotted values (seconds since the watch started) to times.
	/// </summary>
	public class TimeConverter
	{
		public static readonly TimeConverter Seconds = new TimeConverter(1.0);

		readonly double _SecondsPerUnit;

		public TimeConverter(double secondsPerUnit) => _SecondsPerUnit = secondsPerUnit;

		/// <summary>The time span of a distance on the time axis; null for a value that is not a number.</summary>
		public TimeSpan? TryConvert(double units)
		{
			if (double.IsNaN(units) || double.IsInfinity(units))
				return null;
			return TimeSpan.FromSeconds(units * _SecondsPerUnit);
		}

		public double FromTimeSpan(TimeSpan time) => time.TotalSeconds / _SecondsPerUnit;
	}

	/// <summary>
	/// The values of one watched value over time. A new point is recorded each time the value
	/// changes; the time axis counts seconds from the first point. While paused, changes are not
	/// recorded.
	/// </summary>
	public abstract class TimeScope : ValueWrapper, IDisposable
	{
		public abstract event EventHandler<WatchValueChangedEventArgs> ValueChanged;
		public abstract TimeConverter Watch { get; }
		public abstract ISeriesData Details { get; }
		public abstract StatusReport Status { get; }
		public abstract void SetFilter(ISheetObserver observer);

		/// <summary>Whether the scope records this value of this source (so it need not be rebuilt).</summary>
		public abstract bool Matches(DebugValue source, ValueInfo value);
		public abstract bool IsPaused();
		public abstract void SetPaused(bool paused);
		/// <summary>Drops the points recorded so far.</summary>
		public abstract void Reset();
		public abstract void Dispose();
	}

	/// <summary>
	/// Makes the time scope for a value: values that are numbers (a ScalarValue) can be plotted;
	/// for others there is none.
	/// </summary>
	public static class TimeScopes
	{
		/// <summary>
		/// A scope that records the source's values, or null when its value is not a number.
		/// <paramref name="writer"/> records the values into the session's trace when it is
		/// enabled.
		/// </summary>
		public static TimeScope Create(DebugValue source, UiDispatcher dispatcher, string key, SessionWriter writer, bool hasExpressionValue)
		{
			if (source?.Value is not ScalarValue)
				return null;
			return new NumericTimeScope(source, dispatcher, key, writer);
		}

		/// <summary>The number a value stands for, or NaN when it is not a number.</summary>
		public static double ToNumber(ValueInfo value)
		{
			if (value is ScalarValue scalar)
			{
				var number = scalar.GetScalarValue(out _);
				if (number != null)
					return number.ToDouble();
			}
			return double.NaN;
		}

		sealed class NumericTimeScope : TimeScope, ISeriesData, DataSeries, PointDescriber
		{
			readonly DebugValue _Source;
			readonly UiDispatcher _Dispatcher;
			readonly string _Key;
			readonly SessionWriter _Writer;
			readonly List<GraphPoint> _Points = new List<GraphPoint>();
			readonly Stopwatch _Clock = new Stopwatch();
			ValueInfo _LastValue;
			ISheetObserver _Observer;
			bool _Paused;
			bool _Disposed;

			public NumericTimeScope(DebugValue source, UiDispatcher dispatcher, string key, SessionWriter writer)
			{
				_Source = source;
				_Dispatcher = dispatcher;
				_Key = key;
				_Writer = writer;
				_Source.Changed += OnSourceChanged;
				Record(_Source.Value);
			}

			public override event EventHandler<WatchValueChangedEventArgs> ValueChanged;
			public event EventHandler<SeriesChangedArgs> Changed;

			public override TimeConverter Watch => TimeConverter.Seconds;
			public override ISeriesData Details => this;
			public override StatusReport Status => null;
			public string Key => _Key;

			public override void SetFilter(ISheetObserver observer) => _Observer = observer;

			public override bool Matches(DebugValue source, ValueInfo value) => ReferenceEquals(source, _Source) && value is ScalarValue;

			public override bool IsPaused() => _Paused;
			public override void SetPaused(bool paused) => _Paused = paused;

			public override void Reset()
			{
				lock (_Points)
				{
					_Points.Clear();
					_Clock.Reset();
				}
				_LastValue = null;
				Changed?.Invoke(this, new SeriesChangedArgs(null));
				ValueChanged?.Invoke(this, new WatchValueChangedEventArgs());
			}

			void OnSourceChanged(object sender, NodeChangedEventArgs e)
			{
				if (_Disposed || !e.AffectsValue())
					return;
				Record(_Source.Value);
			}

			void Record(ValueInfo value)
			{
				if (_Paused || value == null)
					return;
				if (_LastValue != null && value.IsSameValue(_LastValue))
					return;
				double number = ToNumber(value);
				if (double.IsNaN(number))
					return;
				_LastValue = value;
				double x;
				lock (_Points)
				{
					if (!_Clock.IsRunning)
						_Clock.Start();
					x = _Clock.Elapsed.TotalSeconds;
					// Two values in the same instant keep the order they came in.
					if (_Points.Count > 0 && x < _Points[_Points.Count - 1].GetX())
						x = _Points[_Points.Count - 1].GetX();
					_Points.Add(new GraphPoint(x, number));
				}
				Changed?.Invoke(this, new SeriesChangedArgs(x));
				ValueChanged?.Invoke(this, new WatchValueChangedEventArgs());
			}

			public SeriesExtent GetExtent()
			{
				lock (_Points)
				{
					if (_Points.Count == 0)
						return new SeriesExtent(new ValueRange(double.NaN, double.NaN), new ValueRange(double.NaN, double.NaN));
					double minY = _Points.Min(p => p.GetY()), maxY = _Points.Max(p => p.GetY());
					return new SeriesExtent(new ValueRange(_Points[0].GetX(), _Points[_Points.Count - 1].GetX()), new ValueRange(minY, maxY));
				}
			}

			public int GetCount()
			{
				lock (_Points)
					return _Points.Count;
			}

			public GraphPoint GetPoint(int index)
			{
				lock (_Points)
					return _Points[index];
			}

			/// <summary>The recorded value at a point, as a number value.</summary>
			public ExpressionValue GetValue(int index)
			{
				lock (_Points)
					return index >= 0 && index < _Points.Count ? ExpressionValue.Wrap(_Points[index].GetY()) : null;
			}

			/// <summary>The watched expression (the key the watch was created with).</summary>
			public string GetDescription() => _Source?.Name ?? _Key;

			public override void Dispose()
			{
				if (_Disposed)
					return;
				_Disposed = true;
				_Source.Changed -= OnSourceChanged;
			}
		}
	}
}
