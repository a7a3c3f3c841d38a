using Dravidor.Core.BinaryFiles;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// How the call stack window loads and shows frames.
	/// </summary>
	[PreferencePage("Debugger\\Call Stack")]
	public class CallStackPreferences
	{
		/// <summary>Frames of threads other than the current one are marked in the editor too.</summary>
		public bool HighlightInactiveFrames = true;
		/// <summary>The stack is not reloaded at each stop while this is set.</summary>
		public bool SuspendUpdates;
		/// <summary>Function names are shown without their template arguments (Foo&lt;int&gt;::Bar becomes Foo::Bar).</summary>
		public bool TrimTemplateSpecializations;
		/// <summary>The frames' function arguments are loaded and shown.</summary>
		public bool ShowFunctionArguments;
		/// <summary>The optional columns of the call stack window.</summary>
		public ColumnSet Columns = new ColumnSet();

		public class ColumnSet
		{
			/// <summary>The stack memory each frame takes.</summary>
			public bool Size;
			/// <summary>The build target (project) the frame's source belongs to.</summary>
			public bool Target = true;
			/// <summary>The addresses of each frame's stack memory.</summary>
			public bool MemoryRange;
			/// <summary>The stack memory taken by the frame and the frames it was called from.</summary>
			public bool AccumulatedSize;
		}
	}

	[PreferencePage("Debugger\\Disassembly")]
	public class DisassemblyViewPreferences
	{
		/// <summary>Disassembly opens by itself when the program stops where there is no source.</summary>
		public bool ShowAutomatically = true;
		/// <summary>How many bytes around the current instruction are searched for register references.</summary>
		public int RegisterSearchDistance = 64;
	}

	/// <summary>
	/// The debugger settings that belong to one workspace.
	/// </summary>
	public class WorkspaceLevelDebugPreferences
	{
		[NestedSettings]
		public RegisterSetPreferences CPURegisters = new RegisterSetPreferences();

		[NestedSettings]
		public StackFramePreferences StackFrames = new StackFramePreferences();

		public class RegisterSetPreferences
		{
			/// <summary>The optional register sets that the registers window shows.</summary>
			public string[] EnabledOptionalSets;
			/// <summary>The registers and register groups marked as favorites, by name.</summary>
			public string[] FavoriteRegisters;
		}

		public class StackFramePreferences
		{
			/// <summary>How many frames are loaded at a time while the stack is unwound.</summary>
			public int IncrementalBatchSize = 20;
			/// <summary>No more frames than this are loaded for one thread.</summary>
			public int TotalFrameLimit = 1000;
		}
	}

	/// <summary>
	/// How the watch, locals and tooltip views show expressions.
	/// </summary>
	[PreferencePage("Debugger\\Expressions")]
	public class DebuggerExpressionPreferences
	{
		/// <summary>Values are shown with their extended form (all digits, every element).</summary>
		public bool UseExtendedFormat;
		/// <summary>Typing in a watch expression box offers completions of the names in scope.</summary>
		public bool AutoCompleteWatchExpressions = true;
	}

	/// <summary>
	/// How values are turned into text, in the normal and in the extended form.
	/// </summary>
	[PreferencePage("Debugger\\Value Formatting")]
	public class DebuggerExpressionSettings
	{
		public int MaximumArrayElements = 100;
		public int MaximumStringLength = 256;
		public int ExtendedMaximumArrayElements = 10000;
		public int ExtendedMaximumStringLength = 65536;
		/// <summary>A .NET format string for integers, such as "x8"; null for the default.</summary>
		public string NumberFormat;

		/// <summary>The name of the extended format, as the menus that switch to it show it.</summary>
		public string ExtendedValueFormatName => "Show all digits and elements (extended format)";

		public PortableValueFormattingOptions GetEffectiveFormattingOptions(bool useExtendedFormat)
		{
			if (useExtendedFormat)
				return new PortableValueFormattingOptions(ExtendedMaximumArrayElements, ExtendedMaximumStringLength, NumberFormat, true);
			return new PortableValueFormattingOptions(MaximumArrayElements, MaximumStringLength, NumberFormat, false);
		}
	}

	[PreferencePage("Debugger\\Graphs")]
	public class DebuggerGraphPreferences
	{
		/// <summary>The IDs of the range functions (min, max, average...) shown for graph selections.</summary>
		/// <summary>"*" (or nothing) for all; otherwise the IDs separated by ';'.</summary>
		public string EnabledRangeFunctions;
		/// <summary>The width, in seconds, of the window that follows the newest values; 0 shows everything.</summary>
		public double TrailingWindowSize;
		/// <summary>How often, in milliseconds, the graph window draws the newest values.</summary>
		public int GraphUpdateInterval = 200;
		/// <summary>The introduction hints of the graph window that were dismissed (bit 0: the top bar).</summary>
		public int IntroHintMask;
	}

	[PreferencePage("Debugger\\Live Watch")]
	public class LiveWatchPreferences
	{
		/// <summary>Values recorded before the program reached its entry point are dropped.</summary>
		public bool ClearValuesBeforeEntryPoint = true;
		/// <summary>How often, in milliseconds, live values are read from the running target.</summary>
		public int UpdateInterval = 200;
		/// <summary>Live values are not read while the program is stopped at a breakpoint.</summary>
		public bool SuspendDuringBreakpoints;
	}

	[PreferencePage("Debugger\\Threads")]
	public class ThreadViewPreferences
	{
		/// <summary>The optional columns of the threads window that are shown.</summary>
		public ColumnSet Columns = new ColumnSet();

		public class ColumnSet
		{
			/// <summary>Where each thread is (its innermost frame); loading it costs a request per thread.</summary>
			public bool Location = true;
		}
	}

	[PreferencePage("Debugger\\Tracepoints")]
	public class TracepointPreferences
	{
		/// <summary>The optional columns of the tracepoint list.</summary>
		public bool ShowLocationColumn = true, ShowSymbolColumn = true, ShowLevelColumn = true;
		/// <summary>A new tracepoint is put into the folder selected in the list.</summary>
		public bool CreateNewTracepointsInSelectedFolder;
		/// <summary>How the list groups the tracepoints.</summary>
		public DravidorDevTools.Debugging.Tracing.TracepointGroupingMode GroupingMode;
	}
}
