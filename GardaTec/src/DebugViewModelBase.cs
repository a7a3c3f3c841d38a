using System;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;

/// <summary>
/// Shared command handling for pages shown when source is missing.
/// </summary>
public abstract class DebugViewModelBase : NotifyPropertyChangedImpl, ICommandTarget
{
	protected readonly MainWorkspace session;
	protected readonly DisassemblyBlock target;

	protected DebugViewModelBase(MainWorkspace session, DisassemblyBlock target = null)
	{
		this.session = session;
		this.target = target;
	}

	public string ViewSessionLogText => "View GDB Session";

	/// <summary>
	/// Viewing the session log does not return, so the later checks still run for it.
	/// </summary>
	public virtual void ExecuteAction(SessionCommand command)
	{
		if (command == SessionCommand.ViewSessionLog)
		{
			foreach (var service in session.debugger.Frames ?? Array.Empty<DebuggerService>())
			{
				if (service is IGdbSessionService gdbSession)
					gdbSession.ShowSessionLog();
			}
		}
		if (command == SessionCommand.Stop)
		{
			session.debugger.StopSession(null);
			return;
		}
		if (command == SessionCommand.Continue)
		{
			session.debugger.ResumeSession(DebugResumeKind.Continue, null);
			return;
		}
		if (command == SessionCommand.ShowDisassembly)
			session.Documents?.Pipeline?.ShowDisassembly(new AddressExpression.AtAddress((AddressInfo)target), true);
	}

	public void ForwardMessage(DebuggerGuiCommand command)
	{
		session.Documents?.Pipeline?.ExecuteCommand(command);
	}

	public virtual bool CanExecute(bool isDefault, bool isTerminating)
	{
		return true;
	}
}
