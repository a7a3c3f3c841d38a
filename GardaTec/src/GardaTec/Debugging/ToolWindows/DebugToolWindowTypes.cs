/*
 * Node interfaces for register groups and thread frames in debug tool windows, each exposing
 * highlighted text blocks, plus the set of portable debug tool windows.
 */
using System;
using Dravidor.Core.Settings;
using Dravidor.Core.Text;
using Dravidor.ObjectSystem;

namespace GardaTec.Debugging.ToolWindows
{
	public interface IRegisterGroupNode
	{
		ColoredTextBlockCollection HighlightBlocks { get; }
		string Name { get; }
	}

	public interface IThreadFrameNode : ISelectableLine
	{
		ColoredTextBlockCollection HighlightBlocks { get; }
		SourceFrameViewModel Frame { get; }
	}

	/// <summary>
	/// Values run from 1 to 13 with no zero member; the underscore in each VisibleCommand label
	/// marks the access-key letter that follows it.
	/// </summary>
	[IconEnum("Tool Windows/Debug (Portable)", 16)]
	public enum PortableDebugToolWindowType
	{
		[VisibleCommand("_Watch")]
		Watch = 1,
		[VisibleCommand("_Locals")]
		Locals = 2,
		[VisibleCommand("_Auto-Watch")]
		AutoWatch = 3,
		[VisibleCommand("Call _Stack")]
		CallStack = 4,
		[VisibleCommand("T_hreads")]
		Threads = 5,
		[VisibleCommand("Glo_bals")]
		Globals = 6,
		[VisibleCommand("_Graphs")]
		Graphs = 7,
		[VisibleCommand("_RTOS Objects")]
		RTOSObjects = 8,
		[VisibleCommand("_Memory")]
		Memory = 9,
		[VisibleCommand("_CPU Registers")]
		CPURegisters = 10,
		[VisibleCommand("_Timeline")]
		Timeline = 11,
		[VisibleCommand("Recorded C_omments")]
		RecordedStepComments = 12,
		/// <summary>
		/// Only Tracepoints adds a GlobalConditionMask, which requires both an active debug session
		/// and tracing support.
		/// </summary>
		[VisibleCommand("T_racepoints", GlobalConditionMask = CommandConditionMask.DebugSessionActive | CommandConditionMask.TracingSupported)]
		Tracepoints = 13,
	}
}
