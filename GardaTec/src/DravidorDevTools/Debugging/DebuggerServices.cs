using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tasks;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// Whether a value read outside a debug session may read the target's memory and load its
	/// children.
	/// </summary>
	[Flags]
	public enum ValueEvaluationFlags
	{
		None = 0,
		ReadMemory = 1,
		ResolveChildren = 2,
	}

	/// <summary>
	/// A service that reads the program's global variables and RTOS objects.
	/// </summary>
	public interface IGlobalsSource
	{
		IExpressionSource GetGlobals();
		IExpressionSource GetRtosObjects();
	}

	/// <summary>
	/// A service that knows the register sets of the target.
	/// </summary>
	public interface IRegisterSetSource
	{
		RegisterSetInfo[] GetRegisterSets();
	}

	/// <summary>
	/// A named group of registers; the optional ones are shown only when the user enables them.
	/// </summary>
	public class RegisterSetInfo
	{
		public RegisterSetInfo(string name, string[] registers, bool isOptional)
		{
			Name = name;
			Registers = registers;
			IsOptional = isOptional;
		}

		public string Name { get; }
		public string[] Registers { get; }
		public bool IsOptional { get; }
	}

	/// <summary>
	/// The register sets of the current target and the optional ones that are enabled. Listeners
	/// are told when either changes.
	/// </summary>
	public class RegisterSetServices
	{
		RegisterSetInfo[] _Sets = Array.Empty<RegisterSetInfo>();
		HashSet<string> _EnabledOptionalSets = new HashSet<string>();
		event EventHandler _Changed;

		public RegisterSetInfo[] RegisterSets => _Sets;

		public void SubscribeChanged(EventHandler handler) => _Changed += handler;
		public void UnsubscribeChanged(EventHandler handler) => _Changed -= handler;

		/// <summary>
		/// Replaces the sets; enabledOptionalSets, when given, replaces the choice of optional sets.
		/// </summary>
		public void SetRegisterSets(RegisterSetInfo[] sets, string[] enabledOptionalSets)
		{
			_Sets = sets ?? Array.Empty<RegisterSetInfo>();
			if (enabledOptionalSets != null)
				_EnabledOptionalSets = new HashSet<string>(enabledOptionalSets);
			_Changed?.Invoke(this, EventArgs.Empty);
		}

		public bool IsEnabled(RegisterSetInfo set) => !set.IsOptional || _EnabledOptionalSets.Contains(set.Name);

		public string[] GetEnabledOptionalSets() => _EnabledOptionalSets.OrderBy(s => s).ToArray();

		/// <summary>
		/// The names of the registers of the enabled sets, in order; they select the frame details
		/// that the debug engine loads.
		/// </summary>
		public string[] GetSymbolPaths() => _Sets.Where(IsEnabled).SelectMany(s => s.Registers ?? Array.Empty<string>()).Distinct().ToArray();
	}

	/// <summary>
	/// The values a watch window shows: the locals, the auto-watches, the globals. The owner
	/// evaluates them while a visibility listener is attached and raises ValuesChanged.
	/// </summary>
	public interface IExpressionSource : System.ComponentModel.INotifyPropertyChanged
	{
		string Title { get; }
		DebugValue[] Values { get; }
		IVisibilityListener VisibilityListener { get; set; }
		/// <summary>The plug-in that provides the expressions, or null for the IDE's own.</summary>
		ExtensionHost Parent { get; }
		event EventHandler ValuesChanged;

		/// <summary>The window title of a watch window that shows the source.</summary>
		string Name => Title;
		ExtensionHost Extension => Parent;
		void SetVisibilityListener(IVisibilityListener listener) => VisibilityListener = listener;
		/// <summary>The values as they are now (null while none are loaded); the same array until they change.</summary>
		DebugValue[] GetLazyExpressions() => Values;
		event EventHandler ChangeTrackingStateModified
		{
			add => ValuesChanged += value;
			remove => ValuesChanged -= value;
		}
	}

	/// <summary>
	/// Is attached to an expression source while its window is visible.
	/// </summary>
	public interface IVisibilityListener
	{
		void UpdateVisibility(bool visible);
	}

	/// <summary>
	/// The expressions that the editor suggests around the current line, which the registers and
	/// auto-watch windows show.
	/// </summary>
	public interface IAutoWatchCollection
	{
		WatchExpressionRequest[] Requests { get; }
		event EventHandler WatchesChanged;

		WatchExpressionRequest[] GetNearestExpressions() => Requests;

		event EventHandler UnevaluatedExpressionsChanged
		{
			add => WatchesChanged += value;
			remove => WatchesChanged -= value;
		}
	}

	/// <summary>
	/// The stacks of the threads of the stopped program, and the one being shown.
	/// </summary>
	public interface IThreadStackSource
	{
		IThreadStack ActiveStack { get; }
		IThreadStack[] Stacks { get; }
		event EventHandler<CollectionDeltaArgs<IThreadStack>> StacksChanged;
	}

	/// <summary>
	/// A debug session as the views that follow "the current target" see it: a live session, or a
	/// recorded trace being replayed.
	/// </summary>
	public interface IDebugSessionHandle
	{
	}

	/// <summary>
	/// A register of a frame, as the registers window refers to it when it asks for a new value to
	/// be checked or set.
	/// </summary>
	public readonly struct RegisterRef
	{
		public RegisterRef(object frameHandle, string name)
		{
			FrameHandle = frameHandle;
			Name = name;
		}

		public object FrameHandle { get; }
		public string Name { get; }

		public string GetName() => Name;
	}

	/// <summary>
	/// How a debug session is launched; the default starts the project's own configuration.
	/// </summary>
	public readonly struct LaunchOptions
	{
		public LaunchOptions(string executable, string arguments)
		{
			Executable = executable;
			Arguments = arguments;
		}

		public string Executable { get; }
		public string Arguments { get; }
	}

	/// <summary>
	/// The plug-in that contributes a source of watch expressions (an RTOS awareness, a
	/// peripheral view); null for the IDE's own sources.
	/// </summary>
	public interface ExtensionHost : System.ComponentModel.INotifyPropertyChanged
	{
		string Name { get; }
		/// <summary>What the plug-in reports about its work (shown above its watch windows), or null.</summary>
		StatusReport GlobalStatus { get; }
		/// <summary>The commands the plug-in offers in its watch windows.</summary>
		OverlayCommand[] GlobalCommands { get; }
	}

	/// <summary>
	/// A command of a plug-in, shown as a button above its watch windows.
	/// </summary>
	public class OverlayCommand
	{
		readonly Action _Run;

		public OverlayCommand(string name, Action run)
		{
			Name = name;
			_Run = run;
		}

		public string Name { get; }

		public void SubmitCommand() => _Run?.Invoke();

		public override string ToString() => Name;
	}

	/// <summary>
	/// The plug-in that shows live (while the program runs) values in the watch windows, in an
	/// extra column.
	/// </summary>
	public class LiveOverlayExtension : Dravidor.Core.Tools.NotifyPropertyChangedImpl, ExtensionHost
	{
		StatusReport _Status;

		public string Name => "Live Watch";

		public StatusReport GlobalStatus
		{
			get => _Status;
			set
			{
				_Status = value;
				OnPropertyChanged(nameof(GlobalStatus));
			}
		}

		public OverlayCommand[] GlobalCommands { get; set; } = Array.Empty<OverlayCommand>();
	}
}
