using System;
using System.Linq;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// Where a breakpoint should be set: at a source line, at a function, at an address (a symbol
	/// plus an offset, or an absolute address when there is no symbol), or on data.
	/// </summary>
	public abstract class PortableBreakpointRequest
	{
		public class BySourceLocation : PortableBreakpointRequest
		{
			public DebuggerSourceLocation Location;
		}

		public class BySymbol : PortableBreakpointRequest
		{
			public string SymbolName;
		}

		public class ByAssemblyLocation : PortableBreakpointRequest
		{
			/// <summary>Null when Offset is an absolute address.</summary>
			public string SymbolName;
			public ulong Offset;
		}

		/// <summary>
		/// A data breakpoint (watchpoint): the expression whose memory is watched, or the address
		/// and size of the memory when they are known; Label is how the breakpoint is listed.
		/// </summary>
		public class Data : PortableBreakpointRequest
		{
			public string Label;
			public string Expression;
			public ulong? KnownAddress;
			public int? OptionalSize;

			/// <summary>The label, else the expression, else the address and size.</summary>
			public string GetDisplayName()
			{
				if (!string.IsNullOrEmpty(Label))
					return Label;
				if (!string.IsNullOrEmpty(Expression))
					return Expression;
				if (KnownAddress.HasValue)
					return OptionalSize.HasValue ? string.Format("0x{0:x8} ({1} bytes)", KnownAddress.Value, OptionalSize.Value) : string.Format("0x{0:x8}", KnownAddress.Value);
				return null;
			}
		}
	}

	/// <summary>
	/// The user's settings of one breakpoint. It is a value, so the default is an enabled
	/// breakpoint without condition or recording.
	/// </summary>
	public struct BasicBreakpointConfiguration
	{
		public bool IsDisabled;
		public BreakpointCondition Condition;
		public RecordingJob Recording;

		/// <summary>
		/// The expression that must be true for the breakpoint to stop; with BreakOnChange, the
		/// breakpoint stops when the expression's value changes instead.
		/// </summary>
		public readonly record struct BreakpointCondition(string Condition, bool BreakOnChange)
		{
			/// <summary>The condition's expression, as the breakpoint views show it.</summary>
			public static implicit operator string(BreakpointCondition condition) => condition.Condition;
		}

		/// <summary>
		/// What a breakpoint records when it is hit, instead of or before stopping: stack frames,
		/// local variables, registers and watch expressions.
		/// </summary>
		public class RecordingJob
		{
			public bool IsEnabled;
			public bool ResumeAfterRecording;
			/// <summary>Frames of the thread that hit the breakpoint.</summary>
			public bool RecordMainThreadFrames;
			/// <summary>Threads other than the one that hit the breakpoint are recorded too.</summary>
			public bool RecordAllThreads;
			public bool RecordOtherThreadFrames;
			/// <summary>Locals of the innermost frame of the thread that hit the breakpoint.</summary>
			public bool RecordLocals;
			/// <summary>Locals of every frame of the thread that hit the breakpoint.</summary>
			public bool RecordUpwardLocals;
			/// <summary>Locals of every frame of every recorded thread.</summary>
			public bool RecordAllThreadLocals;
			public bool RecordCPURegisters;
			public bool RecordSuggestedWatches;
			/// <summary>The watch sheet whose expressions are recorded, or null.</summary>
			public string RecordedExpressionSheet;
			public WatchExpressionRequest[] AdditionalExpressions;
			/// <summary>How many levels of children are read for recorded values; 0 reads none.</summary>
			public int DataRecordingDepth;

			/// <summary>
			/// A copy whose enabled state is the given one; the expressions array is copied too, so
			/// the copy can be edited on its own.
			/// </summary>
			public RecordingJob Clone(bool isEnabled)
			{
				var copy = (RecordingJob)MemberwiseClone();
				copy.IsEnabled = isEnabled;
				copy.AdditionalExpressions = AdditionalExpressions?.ToArray();
				return copy;
			}

			public bool ShouldRecordFrame(bool isCurrentThread, int frameIndex)
			{
				if (isCurrentThread)
					return frameIndex == 0 || RecordMainThreadFrames || RecordUpwardLocals || RecordAllThreadLocals;
				return RecordOtherThreadFrames || RecordAllThreads || RecordAllThreadLocals;
			}

			public bool ShouldRecordLocals(bool isCurrentThread, int frameIndex)
			{
				if (RecordAllThreadLocals)
					return true;
				if (!isCurrentThread)
					return false;
				return RecordUpwardLocals || (RecordLocals && frameIndex == 0);
			}

			/// <summary>
			/// What the debugger must load at the stop for this job to find its data.
			/// </summary>
			public StepFlags ComputeRequestedContextDetails()
			{
				StepFlags flags = StepFlags.StackFrames;
				if (RecordAllThreads || RecordOtherThreadFrames || RecordAllThreadLocals)
					flags |= StepFlags.Threads | StepFlags.ThreadFrames;
				if (RecordCPURegisters)
					flags |= StepFlags.ThreadRegisters | StepFlags.FrameDetails;
				if (RecordLocals || RecordUpwardLocals || RecordAllThreadLocals || RecordSuggestedWatches || AdditionalExpressions?.Length > 0 || RecordedExpressionSheet != null)
					flags |= StepFlags.FrameDetails;
				return flags;
			}
		}
	}

	/// <summary>
	/// Whoever asked for a breakpoint (the IDE's breakpoint list, an AI tool call); a hit is
	/// reported back to it.
	/// </summary>
	public interface IBreakpointSink
	{
	}

	/// <summary>
	/// The debug engine's breakpoint table while the target is stopped; breakpoints are created,
	/// changed and removed through it, and it is disposed when the changes are done.
	/// </summary>
	public interface IFrameCache : IDisposable
	{
		IBreakpointObject CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, IBreakpointOwner owner);
		void RemoveBreakpoint(IBreakpointObject breakpoint);
		void SetBreakpointConfiguration(IBreakpointObject breakpoint, BasicBreakpointConfiguration configuration);
		void SetBindingEnabled(IBreakpointObject breakpoint, IExpressionFilter location, bool isEnabled);
	}
}
