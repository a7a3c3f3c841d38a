using System;
using System.Windows.Media;
using Dravidor.Core.Settings;
using Dravidor.GUI.Portable.Theming;
using Dravidor.Core.Text;
using Dravidor.ObjectSystem;
using DravidorDevTools.Debugging;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public enum GlobalSettingsShortcut
	{
		/// <summary>
		/// Only All is a visible command; DebugExpressionSetings has to be opened by value.
		/// </summary>
		[VisibleCommand("Global Settings...")]
		All = 0,
		DebugExpressionSetings = 1,
	}

	/// <summary>
	/// Combines a Color setting with change notification and binding, and adds a Brush for display.
	/// </summary>
	public interface IColorSettingNode : ISettingNode<Color>, INotifyValueChanged, IBoundSettingNode
	{
		Brush Brush { get; }
	}

	/// <summary>
	/// The setting kinds of the theme editor; its view picks the editor of a row by them.
	/// </summary>
	public interface IFontSettingNode : ISettingNode<PortableFontSpecifier>, INotifyValueChanged, IBoundSettingNode
	{
	}

	public interface IIntSettingNode : ISettingNode<int>, INotifyValueChanged, IBoundSettingNode
	{
	}

	public interface IBoolSettingNode : ISettingNode<bool>, INotifyValueChanged, IBoundSettingNode
	{
	}

	/// <summary>
	/// A folder of the theme editor's tree; it holds settings and has no value.
	/// </summary>
	public interface ISettingGroupNode
	{
	}

	public interface IGoToLocalItemWrapper
	{
		ColoredTextBlockCollection HighlightBlocks { get; }
		object Icon { get; }
		string Name { get; }
	}
}

namespace Dravidor.IDE.GUI.Documents
{
	[CommandGroup("File", MenuText = "_File")]
	public interface IDocumentLifecycleCommands : ISystematicCommandTarget
	{
		/// <summary>
		/// The status property is named by string, so renaming CanSave silently detaches the Save
		/// command's enablement.
		/// </summary>
		[VisibleCommand("_Save", ToolbarItemPath = "Save", CommandStatusPropertyName = "CanSave")]
		void Save(CommandContext2 context);

		CommandAvailability CanSave { get; }

		[VisibleCommand("_Close")]
		void Close(CommandContext2 context);
	}
}

namespace Dravidor.IDE.GUI.IntegrationTests
{
	/// <summary>
	/// Duration is a plain int whose unit is not fixed here; Error carries the failure text for a
	/// failed test.
	/// </summary>
	public struct TestResult
	{
		public IntegrationTestID TestID;
		public DateTime Timestamp;
		public int Duration;
		public string Error;
	}
}

namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// Files, Outline and Symbols tag themselves as their own reverse-lookup key, so the value maps
	/// back to the member.
	/// </summary>
	public enum CommonToolWindowType
	{
		[VisibleCommand("Diagnostic Windows/Diagnostics Console")]
		DiagnosticsConsole = 0,
		[VisibleCommand("Files", ReverseLookupTag = CommonToolWindowType.Files)]
		Files = 1,
		[VisibleCommand("Outline", ReverseLookupTag = CommonToolWindowType.Outline)]
		Outline = 2,
		[VisibleCommand("Symbols", ReverseLookupTag = CommonToolWindowType.Symbols)]
		Symbols = 3,
		[VisibleCommand("Output")]
		Output = 4,
		[VisibleCommand("Errors")]
		Errors = 5,
		[VisibleCommand("Quick Properties")]
		QuickProperties = 6,
	}

	public enum DebugToolWindowType
	{
		/// <summary>
		/// CommandConditionMask.Any keeps Breakpoints available without an active session.
		/// </summary>
		[VisibleCommand("_Breakpoints", GlobalConditionMask = CommandConditionMask.Any)]
		Breakpoints = 0,
	}

	public enum DiagnosticToolWindowType
	{
		/// <summary>
		/// The slash groups this entry under the "Diagnostic Windows" submenu alongside
		/// DiagnosticsConsole.
		/// </summary>
		[VisibleCommand("Diagnostic Windows/Outline Diagnostics")]
		OutlineDiagnostics = 0,
	}
}

namespace Dravidor.IDE.GUI.ToolWindows.Debugging
{
	/// <summary>
	/// Display-ready texts for one breakpoint row; only IsEnabled is writable from the view.
	/// </summary>
	/// <summary>
	/// A row of the breakpoints window that stands for a breakpoint.
	/// </summary>
	public interface IPortableBreakpoint
	{
		void GoToLocation();
	}

	/// <summary>
	/// A row of the breakpoints window that stands for one place a breakpoint was bound to.
	/// </summary>
	public interface IPortableBreakpointLocation
	{
	}

	public interface IBreakpointNodeBase
	{
		bool IsEnabled { get; set; }
		string LocationText { get; }
		ObservableBreakpointState ObservableState { get; }
		string HitCountText { get; }
		bool IsCurrent { get; }
		string ConditionText { get; }
	}
}
