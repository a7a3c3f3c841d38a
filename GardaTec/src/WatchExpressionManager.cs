/*
 * Creates and tracks watches that turn a debugger value into a plottable time-scope result. Each
 * watch holds a source DebugValue, listens to its Changed event and rebuilds its Result through
 * TimeScopes.Create, or records an error or warning status when no result can be built. The
 * manager keeps each watch it creates in one list, re-evaluates them on UpdateAll and disposes
 * them on Dispose, while a disposed watch removes itself from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dravidor.Core;
using Dravidor.Core.BinaryFiles;
using DravidorDevTools.Debugging;

internal class WatchExpressionManager : PassiveDataMonitor, IDisposable
{
	private DebugSessionManager m_SessionManager;

	private UiDispatcher m_Dispatcher;

	private readonly IDocumentService m_DocumentService;

	private readonly SessionWriter m_SessionWriter;

	private readonly ExpressionValue3 m_ExpressionValue;

	public WatchExpressionManager(DebugSessionManager sessionManager, UiDispatcher dispatcher, IDocumentService documentService, SessionWriter sessionWriter)
	{
		// The list must exist before any watch is created, since both Create methods add to it and
		// each watch's Dispose removes from it.
		this.m_Monitors = new List<WatchExpressionBase>();
		this.m_SessionManager = sessionManager;
		this.m_Dispatcher = dispatcher;
		this.m_DocumentService = documentService;
		this.m_SessionWriter = sessionWriter;
		// Taken once: the first frame item that supplies a non-null provider wins; with no frames
		// or no provider this stays null, HasExpressionValue is false and request watches fall
		// back to the session manager.
		this.m_ExpressionValue = sessionManager.Frames?
			.OfType<ExpressionValueItem>()
			.Select(item => item.GetProvider())
			.FirstOrDefault(value => value != null);
	}

	private readonly List<WatchExpressionBase> m_Monitors;

	private bool HasExpressionValue
	{
		get
		{
			return this.m_ExpressionValue != null;
		}
	}

	public DataMonitor CreateWatch(WatchExpressionRequest request, string key, XmlNode xmlData, IGeometrySource[] context)
	{
		GeometryNotifier notifier = this.m_DocumentService?.Pipeline?.ParseNode(xmlData, context);
		RequestWatchExpression watch = new RequestWatchExpression(this, request, this.m_SessionManager, this.m_Dispatcher, notifier, key);
		this.m_Monitors.Add(watch);
		return watch;
	}

	public DataMonitor CreateWatchFromValue(DebugValue value, string key)
	{
		GeometryNotifier notifier = this.m_DocumentService?.Pipeline?.ParseNode(null, null);
		ExistingValueWatch watch = new ExistingValueWatch(this, value, this.m_SessionManager, this.m_Dispatcher, notifier, key);
		this.m_Monitors.Add(watch);
		return watch;
	}

	public void UpdateAll()
	{
		// Iterates over a copy so the loop is not affected if a watch's evaluation or its handlers
		// change the list.
		foreach (WatchExpressionBase item in this.m_Monitors.ToArray())
		{
			item.Evaluate();
		}
	}

	public void Dispose()
	{
		// Copy and clear first: each watch's Dispose calls Remove on this list, which would break
		// iteration of the live list; after Clear those Remove calls find nothing.
		WatchExpressionBase[] array = this.m_Monitors.ToArray();
		this.m_Monitors.Clear();
		foreach (WatchExpressionBase watch in array)
		{
			watch.Dispose();
		}
	}

	private abstract class WatchExpressionBase : DataMonitor, ValueWrapper, IDisposable
	{
		protected readonly WatchExpressionManager m_Manager;

		private DebugValue m_Source;

		private TimeScope m_Result;

		protected readonly DebugSessionManager m_SessionManager;

		private readonly UiDispatcher m_Dispatcher;

		private readonly string m_Key;

		private StatusReport m_Status;

		private ISheetObserver m_Observer;

		private readonly GeometryNotifier m_Frame;

		protected abstract void ReleaseSource(DebugValue value);

		internal abstract void Evaluate();

		protected DebugValue Source
		{
			get
			{
				return this.m_Source;
			}
			set
			{
				if (ReferenceEquals(this.m_Source, value))
				{
					return;
				}
				if (this.m_Source != null)
				{
					this.m_Source.Changed -= OnSourceChanged;
					ReleaseSource(this.m_Source);
				}
				this.m_Source = value;
				if (this.m_Source != null)
				{
					// Asks for the Value field so UpdateResult has something to read, then builds
					// a result at once from whatever is already there.
					this.m_Source.RequestedFields |= FieldFlags.Value;
					this.m_Source.Changed += OnSourceChanged;
					UpdateResult();
				}
			}
		}

		protected TimeScope Result
		{
			get
			{
				return this.m_Result;
			}
			set
			{
				if (ReferenceEquals(this.m_Result, value))
				{
					return;
				}
				// The watch owns its result, so the replaced one is unsubscribed and disposed.
				if (this.m_Result != null)
				{
					((ValueWrapper)this.m_Result).ValueChanged -= OnResultValueChanged;
					((IDisposable)this.m_Result).Dispose();
				}
				this.m_Result = value;
				if (this.m_Result != null)
				{
					((ValueWrapper)this.m_Result).ValueChanged += OnResultValueChanged;
				}
				((ValueWrapper)this.m_Result)?.SetFilter(this.m_Observer);
				ValueChanged?.Invoke(this, new WatchValueChangedEventArgs());
			}
		}

		private void OnResultValueChanged(object sender, WatchValueChangedEventArgs e)
		{
			ValueChanged?.Invoke(this, e);
		}

		public WatchExpressionBase(WatchExpressionManager manager, DebugSessionManager sessionManager, UiDispatcher dispatcher, GeometryNotifier frame, string key)
		{
			this.m_Manager = manager;
			this.m_SessionManager = sessionManager;
			this.m_Dispatcher = dispatcher;
			this.m_Frame = frame;
			this.m_Key = key;
		}

		private void OnSourceChanged(object sender, DebugValueChangedEventArgs e)
		{
			if (sender == m_Source && e.AffectsValue())
			{
				UpdateResult();
			}
		}

		public TimeConverter Watch
		{
			get
			{
				return ((ValueWrapper)this.m_Result)?.Watch;
			}
		}

		private void UpdateResult()
		{
			DebugValue source = this.m_Source;
			ValueInfo value = source?.Value;
			if (value == null)
			{
				// With no value yet nothing changes; a later Changed event that affects the value
				// calls this again.
				return;
			}
			// A result that still matches this source and value is kept, so it is neither rebuilt
			// nor disposed.
			if (this.m_Result?.Matches(source, value) ?? false)
			{
				return;
			}
			TimeScope result = TimeScopes.Create(source, this.m_Dispatcher, this.m_Key, this.m_Manager.m_SessionWriter, this.m_Manager.HasExpressionValue);
			StatusReport status = null;
			if (result == null)
			{
				ValueInfo currentValue = source.Value;
				if (currentValue != null)
				{
					// NodeFlag.Error marks the value as an error; its formatted text becomes the
					// message.
					if ((currentValue.Flags & NodeFlag.Error) != 0)
					{
						status = new StatusReport(StatusReportType.Error, currentValue.Format(default(PortableValueFormattingOptions)), null);
					}
					else if (((int)currentValue.Flags & 136) == 0)
					{
						status = new StatusReport(StatusReportType.Warning, "The expression of this type cannot be plotted", null);
					}
				}
			}
			// Compared before Result is set: the Result setter raises ValueChanged only when the
			// result instance changes, so a status-only change, e.g. a warning becoming an error
			// while Result stays null, needs this extra event.
			bool statusChanged = !StatusReport.AreEqual(this.m_Status, status);
			this.m_Status = status;
			Result = result;
			if (statusChanged)
			{
				ValueChanged?.Invoke(this, new WatchValueChangedEventArgs());
			}
		}

		public ISeriesData Details
		{
			get
			{
				return ((ValueWrapper)this.m_Result)?.Details;
			}
		}

		public GeometryNotifier Frame
		{
			get
			{
				return this.m_Frame;
			}
		}

		public StatusReport Status
		{
			get
			{
				if (this.m_Result == null)
				{
					return this.m_Status;
				}
				return ((ValueWrapper)this.m_Result)?.Status;
			}
		}

		public event EventHandler<WatchValueChangedEventArgs> ValueChanged;

		public void Dispose()
		{
			// Removes itself from the manager; clearing Result then disposes the result, and
			// clearing Source releases the source through ReleaseSource.
			this.m_Manager.m_Monitors.Remove(this);
			Result = null;
			Source = null;
		}

		public void SetFilter(ISheetObserver observer)
		{
			if (ReferenceEquals(this.m_Observer, observer))
			{
				return;
			}
			this.m_Observer = observer;
			((ValueWrapper)this.m_Result)?.SetFilter(this.m_Observer);
		}

		public void Reset()
		{
			this.m_Result?.Reset();
		}
	}

	private class RequestWatchExpression : WatchExpressionBase
	{
		private readonly WatchExpressionRequest m_Request;

		public RequestWatchExpression(WatchExpressionManager manager, WatchExpressionRequest request, DebugSessionManager sessionManager, UiDispatcher dispatcher, GeometryNotifier frame, string key)
			: base(manager, sessionManager, dispatcher, frame, key)
		{
			this.m_Request = request;
			// Evaluated at construction, so a request watch already has a source when CreateWatch
			// returns it.
			Evaluate();
		}

		protected override void ReleaseSource(DebugValue value)
		{
			value.Shutdown();
		}

		internal override void Evaluate()
		{
			// A paused result is left untouched: no new value is evaluated while it stays paused.
			if (Result?.IsPaused() ?? false)
			{
				return;
			}
			DebugValue value = this.m_Manager.m_ExpressionValue?.CreateValue(this.m_Request, EvaluationMode.Default);
			// Only a valid EvaluatedValue from the provider is kept; anything else is shut down
			// and the session manager is asked instead.
			if (!(value is EvaluatedValue evaluated) || evaluated.GetState() != EvaluationState.Valid)
			{
				value?.Shutdown();
				value = null;
			}
			if (value == null)
			{
				// The session controller is tried first; without one, or if it returns null, the
				// session manager evaluates in background mode.
				value = this.m_SessionManager.SessionController?.EvaluateWatch(this.m_Request)
				        ?? this.m_SessionManager.EvaluateWatch(this.m_Request, WatchCreationMode.Background);
			}
			Source = value;
		}
	}

	private class ExistingValueWatch : WatchExpressionBase
	{
		public ExistingValueWatch(WatchExpressionManager manager, DebugValue value, DebugSessionManager sessionManager, UiDispatcher dispatcher, GeometryNotifier frame, string key)
			: base(manager, sessionManager, dispatcher, frame, key)
		{
			Source = value;
		}

		/// <summary>
		/// The value was handed in by the caller, so this watch does not shut it down.
		/// </summary>
		protected override void ReleaseSource(DebugValue value)
		{
		}

		/// <summary>
		/// The source is fixed, so UpdateAll has no effect here; updates arrive only through the
		/// value's Changed event.
		/// </summary>
		internal override void Evaluate()
		{
		}
	}
}
