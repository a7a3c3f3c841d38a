/*
 * Hosts a two-way editor for a RecordingJob. Whenever Job, RecordedDepth or a ConfiguratorModel
 * property changes, the other side is updated to match. When Job is set, ApplyJob unpacks its
 * flags into the model's checkbox-style properties. When RecordedDepth or a model property
 * changes, RebuildJob packs them into a fresh RecordingJob that replaces Job. Each of the three
 * handlers works under the guard from _RecursionBreaker.Lock(). The writes they make back to Job
 * or RecordedDepth would otherwise start another round of conversions.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using static DravidorDevTools.Debugging.BasicBreakpointConfiguration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	public partial class BreakpointBasedRecordJobConfigurator : UserControl
	{
		/// <summary>
		/// Binds two-way by default, so a job rebuilt from the model's settings flows back to
		/// whatever Job is bound to.
		/// </summary>
		public static readonly DependencyProperty JobProperty = DependencyProperty.Register(nameof(Job), typeof(RecordingJob), typeof(BreakpointBasedRecordJobConfigurator), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty RecordedDepthProperty = DependencyProperty.Register(nameof(RecordedDepth), typeof(int), typeof(BreakpointBasedRecordJobConfigurator), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty WatchSheetNamesProperty = DependencyProperty.Register(nameof(WatchSheetNames), typeof(string[]), typeof(BreakpointBasedRecordJobConfigurator), new PropertyMetadata(null));
		public ConfiguratorModel Model { get; }

		public RecordingJob Job { get => (RecordingJob)GetValue(JobProperty); set => SetValue(JobProperty, value); }
		public int RecordedDepth { get => (int)GetValue(RecordedDepthProperty); set => SetValue(RecordedDepthProperty, value); }
		public string[] WatchSheetNames { get => (string[])GetValue(WatchSheetNamesProperty); set => SetValue(WatchSheetNamesProperty, value); }

		/// <summary>
		/// The guard is released at the end of each branch, because the `using var` disposes it
		/// when its scope ends.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ReferenceEquals(JobProperty, e.Property))
			{
				using var _ = _RecursionBreaker.Lock();
				// The body runs only when the guard converts to true. Setting RecordedDepth below
				// raises this handler again for RecordedDepthProperty. Without the guard, that
				// call would run RebuildJob and overwrite the Job that was just applied.
				if (_)
				{
					Model.ApplyJob(Job);
					// Copied from the model so a null Job leaves RecordedDepth at the new
					// RecordingJob's DataRecordingDepth.
					RecordedDepth = Model.RecordedDepth;
				}
			}
			else if (ReferenceEquals(RecordedDepthProperty, e.Property))
			{
				using var _ = _RecursionBreaker.Lock();
				if (_)
				{
					Model.RecordedDepth = RecordedDepth;
					// The rebuilt job replaces Job, so a depth change alone reaches the bound job
					// as a new instance.
					Job = Model.RebuildJob();
				}
			}
		}

		/// <summary>
		/// Handles the model's PropertyChanged events. Any model change produces a new Job. Only a
		/// RecordedDepth change is also copied to the control's own RecordedDepth.
		/// </summary>
		private void OnModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			using var _ = _RecursionBreaker.Lock();
			if (_)
			{
				if (e.PropertyName == nameof(ConfiguratorModel.RecordedDepth))
					RecordedDepth = Model.RecordedDepth;
				Job = Model.RebuildJob();
			}
		}

		public partial class ConfiguratorModel : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Every setter returns early when the value is unchanged. So ApplyJob raises
			/// PropertyChanged only for settings that actually differ.
			/// </summary>
			public bool RecordStackFrames { get => _RecordStackFrames; set { if (_RecordStackFrames == value) return; _RecordStackFrames = value; OnPropertyChanged(nameof(RecordStackFrames)); } }
			public StackFrameRecordModeEnum StackFrameMode { get => _StackFrameMode; set { if (_StackFrameMode == value) return; _StackFrameMode = value; OnPropertyChanged(nameof(StackFrameMode)); } }

			public bool RecordLocals { get => _RecordLocals; set { if (_RecordLocals == value) return; _RecordLocals = value; OnPropertyChanged(nameof(RecordLocals)); } }
			public LocalsRecordModeEnum LocalsRecordMode { get => _LocalsRecordMode; set { if (_LocalsRecordMode == value) return; _LocalsRecordMode = value; OnPropertyChanged(nameof(LocalsRecordMode)); } }

			public bool RecordCPURegisters { get => _RecordCPURegisters; set { if (_RecordCPURegisters == value) return; _RecordCPURegisters = value; OnPropertyChanged(nameof(RecordCPURegisters)); } }
			public bool RecordSuggestedWatches { get => _RecordSuggestedWatches; set { if (_RecordSuggestedWatches == value) return; _RecordSuggestedWatches = value; OnPropertyChanged(nameof(RecordSuggestedWatches)); } }

			public bool UseWatchSheet { get => _UseWatchSheet; set { if (_UseWatchSheet == value) return; _UseWatchSheet = value; OnPropertyChanged(nameof(UseWatchSheet)); } }
			public string RecordedExpressionSheet { get => _RecordedExpressionSheet; set { if (_RecordedExpressionSheet == value) return; _RecordedExpressionSheet = value; OnPropertyChanged(nameof(RecordedExpressionSheet)); } }
			public bool RecordAdditionalExpressions { get => _RecordAdditionalExpressions; set { if (_RecordAdditionalExpressions == value) return; _RecordAdditionalExpressions = value; OnPropertyChanged(nameof(RecordAdditionalExpressions)); } }
			public string AdditionalExpressionsText { get => _AdditionalExpressionsText; set { if (_AdditionalExpressionsText == value) return; _AdditionalExpressionsText = value; OnPropertyChanged(nameof(AdditionalExpressionsText)); } }

			public bool ResumeAfterRecording { get => _ResumeAfterRecording; set { if (_ResumeAfterRecording == value) return; _ResumeAfterRecording = value; OnPropertyChanged(nameof(ResumeAfterRecording)); } }
			public int RecordedDepth { get => _RecordedDepth; set { if (_RecordedDepth == value) return; _RecordedDepth = value; OnPropertyChanged(nameof(RecordedDepth)); } }

			public void ApplyJob(RecordingJob job)
			{
				// A null job is treated as a default RecordingJob, so the model still gets reset.
				job ??= new RecordingJob();
				RecordStackFrames = job.RecordMainThreadFrames || job.RecordAllThreads;
				StackFrameMode = job.RecordAllThreads ? StackFrameRecordModeEnum.AllThreads : StackFrameRecordModeEnum.OnlyMainThread;
				// The locals mode is picked from the widest flag that is set. For example,
				// RecordUpwardLocals true with RecordAllThreadLocals false gives
				// StoppingThreadOnly. RebuildJob turns that back into RecordLocals and
				// RecordUpwardLocals both true.
				RecordLocals = job.RecordLocals || job.RecordUpwardLocals || job.RecordAllThreadLocals;
				if (job.RecordAllThreadLocals)
					LocalsRecordMode = LocalsRecordModeEnum.AllThreads;
				else if (job.RecordUpwardLocals)
					LocalsRecordMode = LocalsRecordModeEnum.StoppingThreadOnly;
				else
					LocalsRecordMode = LocalsRecordModeEnum.TopLevelFrameOnly;
				RecordCPURegisters = job.RecordCPURegisters;
				RecordSuggestedWatches = job.RecordSuggestedWatches;
				// An empty or null sheet name is read as no watch sheet.
				UseWatchSheet = !string.IsNullOrEmpty(job.RecordedExpressionSheet);
				RecordedExpressionSheet = job.RecordedExpressionSheet;
				RecordAdditionalExpressions = job.AdditionalExpressions != null && job.AdditionalExpressions.Length > 0;
				// Expressions are joined one per line. RebuildJob splits the text back apart on
				// '\n'.
				AdditionalExpressionsText = job.AdditionalExpressions != null ? string.Join("\n", job.AdditionalExpressions.ArraySelect(e => e.Expression)) : string.Empty;
				ResumeAfterRecording = job.ResumeAfterRecording;
				RecordedDepth = job.DataRecordingDepth;
			}

			/// <summary>
			/// Builds a new job instead of changing the previous one. Options that are switched off
			/// are never set on the new job.
			/// </summary>
			public RecordingJob RebuildJob()
			{
				RecordingJob ret = new RecordingJob();
				if (RecordStackFrames)
				{
					ret.RecordMainThreadFrames = true;
					ret.RecordAllThreads = StackFrameMode == StackFrameRecordModeEnum.AllThreads;
					// RecordOtherThreadFrames is never read by ApplyJob. It is only derived here
					// from RecordAllThreads.
					ret.RecordOtherThreadFrames = ret.RecordAllThreads;
				}

				if (RecordLocals)
				{
					switch (LocalsRecordMode)
					{
						// If LocalsRecordMode is not one of these three values, no locals flag is
						// set even when RecordLocals is true.
						case LocalsRecordModeEnum.TopLevelFrameOnly: ret.RecordLocals = true; break;
						case LocalsRecordModeEnum.StoppingThreadOnly: ret.RecordLocals = true; ret.RecordUpwardLocals = true; break;
						case LocalsRecordModeEnum.AllThreads: ret.RecordLocals = true; ret.RecordUpwardLocals = true; ret.RecordAllThreadLocals = true; break;
					}
				}
				ret.RecordCPURegisters = RecordCPURegisters;
				ret.RecordSuggestedWatches = RecordSuggestedWatches;
				// When UseWatchSheet is off, the job gets null, but the sheet name stays in the
				// model. So switching the option back on brings back the earlier name.
				ret.RecordedExpressionSheet = UseWatchSheet ? RecordedExpressionSheet : null;
				if (RecordAdditionalExpressions && !string.IsNullOrEmpty(AdditionalExpressionsText))
					ret.AdditionalExpressions = AdditionalExpressionsText.Split('\n').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).Select(e => new WatchExpressionRequest(e)).ToArray();
				ret.ResumeAfterRecording = ResumeAfterRecording;
				ret.DataRecordingDepth = RecordedDepth;
				return ret;
			}
		}
	}
}
