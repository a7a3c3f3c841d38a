using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	// The constructor and fields of the recording job editor (a control its page creates with
	// the default constructor, binding Job, RecordedDepth and WatchSheetNames).
	public partial class BreakpointBasedRecordJobConfigurator
	{
		readonly RecursionBreaker _RecursionBreaker = new RecursionBreaker();

		public BreakpointBasedRecordJobConfigurator()
		{
			Model = new ConfiguratorModel();
			Model.PropertyChanged += OnModelPropertyChanged;
			InitializeComponent();
		}

		public partial class ConfiguratorModel
		{
			bool _RecordStackFrames, _RecordLocals, _RecordCPURegisters, _RecordSuggestedWatches;
			StackFrameRecordModeEnum _StackFrameMode;
			LocalsRecordModeEnum _LocalsRecordMode;
			bool _UseWatchSheet, _RecordAdditionalExpressions, _ResumeAfterRecording;
			string _RecordedExpressionSheet, _AdditionalExpressionsText;
			int _RecordedDepth;
		}
	}
}
