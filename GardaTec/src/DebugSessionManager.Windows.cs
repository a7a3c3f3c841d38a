using System;
using System.ComponentModel;
using DravidorDevTools.Debugging;

/// <summary>
/// What the debugger's tool windows are built with (ToolWindowManager registers them with these):
/// the watch presets, the fixed expression sources (locals, auto-watches, globals, RTOS
/// objects), the auto-watches the registers window marks, the debugger's views for the call
/// stack window, and the graph sheets.
/// </summary>
public partial class DebugSessionManager
{
	ExpressionRootSource _GlobalsProvider, _RtosProvider;
	RecordedSessions _Sessions;

	/// <summary>The watch windows' presets.</summary>
	public PresetManager Evaluator => expressionCache;

	public IExpressionSource LocalsProvider => LocalsWatch;
	public IExpressionSource AutoWatchProvider => _AutoWatches;
	public IExpressionSource GlobalsProvider => _GlobalsProvider ??= new ExpressionRootSource(globalsRoot);
	public IExpressionSource RtosProvider => _RtosProvider ??= new ExpressionRootSource(objectsRoot);

	/// <summary>The expressions around the current line, which the registers window marks.</summary>
	public IAutoWatchCollection RegistersProvider => _AutoWatches;

	/// <summary>The debugger's views, through which the call stack window shows frames.</summary>
	public DebuggerUI StackProvider => Navigator;

	/// <summary>The recordings of the sessions: their graph sheets.</summary>
	public RecordedSessions Sessions => _Sessions ??= new RecordedSessions(this);

	public class RecordedSessions
	{
		readonly DebugSessionManager _Owner;

		public RecordedSessions(DebugSessionManager owner) => _Owner = owner;

		/// <summary>The graph sheets of the live watch.</summary>
		public RecordManager Records => _Owner.SessionController.Watches;
	}

	/// <summary>
	/// An expression source whose values come from the source a root node currently has (the
	/// globals or RTOS objects of the first debugger service that offers them): the watch window
	/// keeps this one while the root's source changes with the session.
	/// </summary>
	sealed class ExpressionRootSource : IExpressionSource
	{
		readonly ValueRootNode _Root;
		IExpressionSource _Current;
		IVisibilityListener _Listener;

		public ExpressionRootSource(ValueRootNode root)
		{
			_Root = root;
			_Root.SourceChanged += OnSourceChanged;
			Attach(_Root.Source);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler ValuesChanged;

		public string Title => _Root.Name;
		public DebugValue[] Values => _Current?.Values;
		public ExtensionHost Parent => _Current?.Parent;

		public IVisibilityListener VisibilityListener
		{
			get => _Listener;
			set
			{
				_Listener = value;
				if (_Current != null)
					_Current.VisibilityListener = value;
			}
		}

		void OnSourceChanged(object sender, EventArgs e)
		{
			Attach(_Root.Source);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IExpressionSource.Extension)));
			ValuesChanged?.Invoke(this, EventArgs.Empty);
		}

		void Attach(IExpressionSource source)
		{
			if (_Current != null)
			{
				_Current.ValuesChanged -= OnValuesChanged;
				_Current.VisibilityListener = null;
			}
			_Current = source;
			if (_Current != null)
			{
				_Current.ValuesChanged += OnValuesChanged;
				_Current.VisibilityListener = _Listener;
			}
		}

		void OnValuesChanged(object sender, EventArgs e) => ValuesChanged?.Invoke(this, e);
	}
}
