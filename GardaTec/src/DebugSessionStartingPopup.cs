/*
 * An activation-description attribute titled "Debug Session Starting" whose reason defaults to
 * executing a debugger command.
 */
using DravidorDevTools.GUI;

public class DebugSessionStartingPopup : ActivationDescriptionAttribute
{
  public const string DebugSessionStartingTitle = "Debug Session Starting";

  public DebugSessionStartingPopup(ActivationReasonFlags reason = ActivationReasonFlags.ExecutingDebuggerCommand) : base(DebugSessionStartingTitle, reason)
  {
  }
}
