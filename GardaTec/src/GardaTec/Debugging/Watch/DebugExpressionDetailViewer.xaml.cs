/*
 * Shows the detail of one debug expression and, for memory or buffer details, a memory view model
 * built once the detail's result arrives. Loading marks the detail active and starts the model's
 * wait for the result. Unloading marks it inactive and disposes the memory view model. The model
 * holds the only shared state, MemoryController, which is replaced when a result arrives and
 * cleared on cleanup. String, memory and plot commands from the child viewers go to the debugger
 * window through ErrorReporter2.
 */
using DravidorDevTools.Debugging;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using GardaTec.Debugging.ToolWindows;
using System;
using System.Windows.Controls;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// Interaction logic for DebugExpressionDetailViewer.xaml
	/// </summary>
	public partial class DebugExpressionDetailViewer : UserControl
	{
		/// <summary>
		/// Taken once from the context in the constructor and may be null, so the command handlers
		/// call it with ?. and do nothing when it is missing.
		/// </summary>
		readonly DebuggerUI _Gui;
		public DebugExpressionDetail Detail { get; }
		public DebugExpressionDetailViewer(DebugExpressionDetail detail,DebugExpressionContext context)
		{
			// Only the detail is null-checked; the context is used on the next line.
			Detail = detail ?? throw new ArgumentNullException(nameof(detail));
			_Gui = context.Api.Window();
			InitializeComponent();
			Model = new ModelImpl(detail,context);
			this.Loaded += DebugExpressionDetailViewer_Loaded;
			this.Unloaded += DebugExpressionDetailViewer_Unloaded;
		}

		public ModelImpl Model { get; }

		public partial class ModelImpl : NotifyPropertyChangedImpl
		{
			readonly DebugExpressionDetail _Detail;
			readonly DebugExpressionContext _Context;
			DebuggerMemoryViewModel _MemoryController;

			public DebuggerMemoryViewModel MemoryController { get { return _MemoryController; } private set { _MemoryController = value; OnPropertyChanged(nameof(MemoryController)); } }
			public ModelImpl(DebugExpressionDetail detail,DebugExpressionContext context)
			{
				_Detail = detail;
				_Context = context;
			}

			/// <summary>
			/// A detail matching IMemoryExpressionDetail takes the address path even if it also
			/// matches IBufferExpressionDetail; any other detail leaves MemoryController unset.
			/// </summary>
			internal void UpdateTask()
			{
				if (_Detail is IMemoryExpressionDetail mem)
					AsyncExtensions.ContinueWithSyncOnSuccess(mem.GetResultTask(), AddressLoaded);
				else if (_Detail is IBufferExpressionDetail buf)
					AsyncExtensions.ContinueWithSyncOnSuccess(buf.GetResultTask(), BufferLoaded);
			}

			/// <summary>
			/// A new view model is built only when the buffer is non-null and the context is a
			/// LiveWatchExpression; otherwise MemoryController keeps its previous value.
			/// </summary>
			private void BufferLoaded(BufferResult result)
			{
				if (result.Buffer != null)
				{
					// The preferences file is cast to PreferenceProvider, so any other type throws
					// InvalidCastException here.
					if(_Context is LiveWatchExpression impl)
					MemoryController = new DebuggerMemoryViewModel(impl.Evaluator, _Context.Api, ((PreferenceProvider)impl.WatchHost.Cache.PreferencesFile).GetPreferences<DebuggerMemoryPreferences>(), impl.WatchHost.Preferences,
						new ByteArrayMemoryView(result));
				}
			}

			private void AddressLoaded(AddressInfo result)
			{
				if (result != null)
				{
					if(_Context is LiveWatchExpression impl)
					{
						// No view is passed here; the hex document is pointed at the loaded
						// address on the next line instead.
						MemoryController = new DebuggerMemoryViewModel(impl.Evaluator, _Context.Api, ((PreferenceProvider)impl.WatchHost.Cache.PreferencesFile).GetPreferences<DebuggerMemoryPreferences>(), impl.WatchHost.Preferences, null);
						MemoryController.HexDocument.ShowMemoryFrom(new AddressDataSource(result.Address.Value));
					}
				}
			}

			internal void Cleanup()
			{
				// The property is cleared first, raising the change notice, before the old
				// instance is disposed through DisposeHelper.
				var old = _MemoryController;
				MemoryController = null;
				DisposeHelper.Dispose(ref old);
			}
		}

		private void DebugExpressionDetailViewer_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
			// Passes the control's current IsLoaded rather than a constant, so the detail's active
			// state follows what WPF reports.
			Detail.SetActiveState(IsLoaded);
			Model.Cleanup();
		}

		private void DebugExpressionDetailViewer_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			Detail.SetActiveState(IsLoaded);
			Model.UpdateTask();
		}

		private void StringDetailViewer_HandleCommand(object sender, StringDetailWrapper command)
		{
			ErrorReporter2.ExecuteSyncOrAsync(this, () => _Gui?.ExecuteCommandSync(command));
		}

		private void MemoryDetailViewer_HandleCommand(object sender, MemoryDetailWrapper command)
		{
			ErrorReporter2.ExecuteSyncOrAsync(this, () => _Gui?.ExecuteCommandSync(command));
		}

		private void GraphDetailViewer_HandleCommand(object sender, PlottableDetailWrapper command)
		{
			ErrorReporter2.ExecuteSyncOrAsync(this, () => _Gui?.ExecuteCommandSync(command));
		}
	}
}
