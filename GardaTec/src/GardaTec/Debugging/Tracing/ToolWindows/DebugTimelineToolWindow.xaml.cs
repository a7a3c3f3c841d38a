/*
 * Hosts the debug timeline tool window. The UserControl forwards double-clicks, menu clicks and
 * link clicks to its nested ModelImpl, and reports exceptions from the command handlers through
 * ErrorReporter3. ModelImpl mirrors the trace session's selected event and holds a reference event
 * and the timestamp display settings. It keeps those settings in step with workspace timeline
 * preferences in both directions. It also estimates the target timestamp frequency from the
 * recorded events, and opens the tracepoint list or the recorded step comments window for the
 * selected event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WinApi = System.Windows;
using DravidorDevTools.FileFormats.TraceFiles;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using System.ComponentModel;
using DravidorDevTools.Debugging.Tracing;
using System.Diagnostics;
using Dravidor.GUI.Portable.Filters;
using Dravidor.GUI.Portable.Dialogs;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// Interaction logic for DebugTimelineToolWindow.xaml
	/// </summary>
	public partial class DebugTimelineToolWindow : UserControl
	{
		/// <summary>
		/// Model is assigned before InitializeComponent, so it is already set when the XAML is
		/// built and its handlers can run.
		/// </summary>
		public DebugTimelineToolWindow(ModelImpl model)
		{
			this.Model = model;
			this.InitializeComponent();
		}

		public ModelImpl Model { get; }

		private void HyperGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.GoToCurrentEvent();
			}
			catch(Exception ex)
			{
				new ErrorReporter3(this).ReportException(ex);
			}
		}

		private void HyperGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
		{
		}

		private void SelectAsReference_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.SelectCurrentEventAsReference();
			}
			catch (Exception ex)
			{
				new ErrorReporter3(this).ReportException(ex);
			}
		}

		private void DetectFrequency_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The model gets a reporter so it can show its own question and error dialogs;
				// exceptions it throws still reach the catch below.
				Model.DetectFrequency(new ErrorReporter3(this).GetReporter());
			}
			catch (Exception ex)
			{
				new ErrorReporter3(this).ReportException(ex);
			}
		}

		private void GoToTracepoints_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToTracepoints();
			}
			catch (Exception ex)
			{
				new ErrorReporter3(this).ReportException(ex);
			}
		}

		private void ShowRelativeTimes_Loaded(object sender, RoutedEventArgs e)
		{
			// Binds the menu item's check mark two-way to Model.UseRelativeTimestamps. Ticking it
			// updates the model, and model changes, including loaded preferences, tick or untick
			// it.
			if (sender is MenuItem m)
				m.SetBinding(MenuItem.IsCheckedProperty, new Binding("UseRelativeTimestamps") { Source = Model, Mode = BindingMode.TwoWay });
		}

		private void TraceAnnotationHoverButton_ReferenceClicked(object sender, LinkActivatedEventArgs e)
		{
			try
			{
				Model.HandleReferenceClick(e);
			}
			catch
			{
			}
		}

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
		{
			public TraceViewModel TraceEventsController
			{
				get => _View.Session;
			}

			public ITraceEvent SelectedEvent
			{
				get => _SelectedEvent;
				set { _SelectedEvent = value; RaisePropertyChanged(nameof(SelectedEvent)); }
			}

			public ITraceEvent ReferenceEvent
			{
				get => _ReferenceEvent;
				set { _ReferenceEvent = value; RaisePropertyChanged(nameof(ReferenceEvent)); }
			}

			public TracepointTimestampFormat TimestampFormat
			{
				get => _TimestampFormat;
				set { _TimestampFormat = value; RaisePropertyChanged(nameof(TimestampFormat)); }
			}

			public bool UseRelativeTimestamps
			{
				get => _UseRelativeTimestamps;
				set
				{
					_UseRelativeTimestamps = value;
					RaisePropertyChanged(nameof(UseRelativeTimestamps));
					// Turning relative timestamps on drops any reference event; turning them off
					// leaves the reference in place.
					if (value)
						ReferenceEvent = null;
				}
			}

			public string TargetTimestampFrequencyText
			{
				get => _TargetTimestampFrequencyText;
				set
				{
					_TargetTimestampFrequencyText = value;
					RaisePropertyChanged(nameof(TargetTimestampFrequencyText));
					// Every text change is parsed again, so the numeric frequency follows what was
					// typed or what DetectFrequency suggested.
					TargetTimestampFrequency = TimeFormatter.ParseLongValue(value);
				}
			}

			public long TargetTimestampFrequency
			{
				get => _TargetTimestampFrequency;
				private set { _TargetTimestampFrequency = value; RaisePropertyChanged(nameof(TargetTimestampFrequency)); }
			}

			public ScopeController ScopeController
			{
				get => _View.Session.Scope;
			}

			public IPreferencesEngine PreferencesEngine
			{
				get => _PreferencesEngine;
				set
				{
					_PreferencesEngine = value;
					RaisePropertyChanged(nameof(PreferencesEngine));
				}
			}

			public ITokenColors TokenColors => _Host.Preferences;

			public IAnnotationLoader AnnotationLoader
			{
				get => _AnnotationLoader;
				set
				{
					_AnnotationLoader = value;
					RaisePropertyChanged(nameof(AnnotationLoader));
				}
			}

			/// <summary>
			/// The loader is null when the debugger is not a DebugSessionManager.
			/// </summary>
			void UpdateAnnotationLoader() => AnnotationLoader = (_Debugger as DebugSessionManager)?.Annotations;

			void _WorkspacePreferences_ChunkEvent(IPageCollectionSource<WorkspaceLevelTimelinePreferences> chunk, ChunkEvent<WorkspaceLevelTimelinePreferences> ch)
			{
				// A loaded chunk pushes the stored preferences into the window. A chunk update
				// works the other way, copying the window's current frequency, relative-time flag
				// and format into the copy being stored.
				switch (ch)
				{
					case ChunkEvent<WorkspaceLevelTimelinePreferences>.LoadedChunk prefChange:
						ApplyPreferences(chunk.GetHybridCopy());
						break;
					case ChunkEvent<WorkspaceLevelTimelinePreferences>.ChunkUpdate userChange:
						userChange.FirstTargetCopy.TicksPerSecond = TargetTimestampFrequency;
						userChange.FirstTargetCopy.UseRelativeTimestamps = UseRelativeTimestamps;
						userChange.FirstTargetCopy.TimestampFormat = TimestampFormat;
						break;
				}
			}

			private void ApplyPreferences(WorkspaceLevelTimelinePreferences prefs)
			{
				if (prefs == null)
					return;
				// Backing fields are written directly to skip the setters' side effects. This way
				// ReferenceEvent is not cleared when relative times come on, and the text is not
				// parsed back over the stored TicksPerSecond. Notifications follow as one batch.
				_TargetTimestampFrequency = prefs.TicksPerSecond;
				_TargetTimestampFrequencyText = Pluralizer.FormatFrequency(prefs.TicksPerSecond, true);
				_UseRelativeTimestamps = prefs.UseRelativeTimestamps;
				_TimestampFormat = prefs.TimestampFormat;
				RaisePropertyChanged(nameof(TargetTimestampFrequency));
				RaisePropertyChanged(nameof(TargetTimestampFrequencyText));
				RaisePropertyChanged(nameof(UseRelativeTimestamps));
				RaisePropertyChanged(nameof(TimestampFormat));
			}

			private void TraceEventsController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Mirrors the session's selection into this model, so SelectedEvent follows the
				// grid.
				if (e.PropertyName == nameof(TraceEventsController.SelectedEvent))
					this.SelectedEvent = this.TraceEventsController.SelectedEvent;
			}

			private void ApplyVisibility(bool isVisible) => _View.Enabled = isVisible;

			public string FilterText
			{
				get => _FilterText;
				set
				{
					_FilterText = value;
					RaisePropertyChanged(nameof(FilterText));
					// Without a session or filter controller, the text is only stored and
					// announced, not applied.
					if (TraceEventsController?.FilterController is IFilterController controller)
						controller.TextFilter = value;
				}
			}

			private void _Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
			{
				// The reference event is cleared when a run starts or stops, but the annotation
				// loader is refreshed on every lifecycle event.
				switch (e)
				{
					case DebugLifecycleEventArgs.DebugStartedEvent _:
					case DebugLifecycleEventArgs.DebugStopped _:
						this.ReferenceEvent = null;
						break;
				}
				UpdateAnnotationLoader();
			}

			public string Name
			{
				get => "Debug Timeline";
			}

			public object Icon => null;

			public object Control => _Control;

			public void OnFocusStateChanged(FocusState state)
			{
			}

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void GoToCurrentEvent()
			{
				// Pushes the selection back into the session. It then opens the recorded step
				// comments window only when the annotations hold a comment for this serial number;
				// that window reads the same session selection.
				if (SelectedEvent is ITraceEvent te)
				{
					TraceEventsController.SelectedEvent = te;
					if ((_Debugger as DebugSessionManager)?.Annotations?.HasComment(te.SerialNumber) == true)
						(_Debugger.GetDebuggerGUI() as IWindowFactory)?.CreateWindow(GardaTec.Debugging.ToolWindows.PortableDebugToolWindowType.RecordedStepComments);
				}
			}

			public void SelectCurrentEventAsReference()
			{
				// Setting the flag to false afterwards keeps the new reference, because only
				// setting it to true clears ReferenceEvent.
				ReferenceEvent = SelectedEvent;
				UseRelativeTimestamps = false;
			}

			private partial struct EventSpan
			{
				/// <summary>
				/// A span starts and ends at one event, so a one-event run has zero delta on both
				/// clocks.
				/// </summary>
				public EventSpan(ITraceEvent e)
				{
					ProcessingStart = ProcessingEnd = e.ProcessingTimestamp;
					TargetStart = TargetEnd = e.TargetTimestamp;
				}

				public void SetEndEvent(ITraceEvent e)
				{
					ProcessingEnd = e.ProcessingTimestamp;
					TargetEnd = e.TargetTimestamp;
				}

				public long TargetDelta => (long)(TargetEnd - TargetStart);

				public double ProcessingDeltaSeconds => (ProcessingEnd - ProcessingStart).TotalSeconds;
			}

			internal void DetectFrequency(ErrorReporter2 msgBox)
			{
				// Fewer than two events cannot form a span, so the method returns without any
				// message.
				var events = TraceEventsController?.EventList?.ToArray();
				if (events == null || events.Length < 2)
					return;

				// A default EventSpan has TargetStart 0, which marks that no run is open. Its zero
				// processing time means bestSpan only changes for a span longer than zero seconds.
				EventSpan curSpan = new EventSpan(), bestSpan = new EventSpan();

				foreach (var e in events)
				{
					// Zero target timestamps split the events into runs, each spanning its first
					// to last event. The run covering the most processing time wins, with earlier
					// runs winning ties. Example: stamps 100, 200, 0, 500, 900 close run 100..200
					// at the zero and leave 500..900 open for the check after the loop.
					if (e.TargetTimestamp == 0)
					{
						if (curSpan.TargetStart > 0 && curSpan.ProcessingDeltaSeconds > bestSpan.ProcessingDeltaSeconds)
							bestSpan = curSpan;
						curSpan = new EventSpan();
					}
					else if (curSpan.TargetStart == 0)
						curSpan = new EventSpan(e);
					else
						curSpan.SetEndEvent(e);
				}

				// The final run has no trailing zero to close it, so it is compared here.
				if (curSpan.TargetStart > 0 && curSpan.ProcessingDeltaSeconds > bestSpan.ProcessingDeltaSeconds)
					bestSpan = curSpan;

				if (bestSpan.TargetDelta > 0 && bestSpan.ProcessingDeltaSeconds > 0)
				{
					// Ticks per second, rounded to whole units of the largest fitting prefix.
					// Example: 48,000,000 ticks over 2.0 s gives 24,000,000, shown as "24 MHz";
					// 1,499,000 ticks over 1.0 s rounds to "1 MHz".
					long fr = (long) Math.Round(bestSpan.TargetDelta / bestSpan.ProcessingDeltaSeconds);

					string suggestedValue;
					if (fr >= 1000000000)
					{
						fr = (long)Math.Round(fr / 1000000000.0) * 1000000000;
						suggestedValue = $"{fr / 1000000000} GHz";
					}
					else if (fr >= 1000000)
					{
						fr = (long)Math.Round(fr / 1000000.0) * 1000000;
						suggestedValue = $"{fr / 1000000} MHz";
					}
					else if (fr >= 1000)
					{
						fr = (long)Math.Round(fr / 1000.0) * 1000;
						suggestedValue = $"{fr / 1000} kHz";
					}
					else
						suggestedValue = $"{fr} Hz";
					// Accepting assigns the suggestion as text, whose setter parses it into
					// TargetTimestampFrequency.
					if (msgBox.Messages.Show($"The target frequency appears to be {suggestedValue} based on a {bestSpan.ProcessingDeltaSeconds:F0}-second stretch of events. Would you like to use that value?", CommonMessageBoxImageType.Question))
					{
						TargetTimestampFrequencyText = suggestedValue;
					}
				}
				else
					msgBox.Messages.ShowMessage("Could not find enough events to calibrate the target frequency. Please try specifying it manually.", CommonMessageBoxImageType.Error);
			}

			internal void GoToTracepoints()
			{
				// Any missing link in the chain yields null and an exception, which the click
				// handler reports.
				var state = SelectedEvent?.Tracepoint?.LogicalTracepoint?.GetCodedTracepoint();
				if (state == null)
					throw new Exception("The selected event does not have a coded tracepoint associated with it");

				((_Debugger.GetDebuggerGUI() as IWindowFactory)?.CreateWindow(GardaTec.Debugging.ToolWindows.PortableDebugToolWindowType.Tracepoints) as TracepointListToolControl.ModelImpl).SelectTracepoint(state);
			}

			internal void HandleReferenceClick(LinkActivatedEventArgs reference)
			{
				_Host.Tree?.Attach(reference);
			}
		}
	}

}
