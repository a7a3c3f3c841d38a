using DravidorDevTools.Commands;

/// <summary>
/// A command line action that runs on one remote host (a build machine) instead of the local
/// one; the output window runs it there when its command link is used in the alternate mode.
/// </summary>
public class CustomActionWithSingleHost : CommandLineAction
{
	/// <summary>The host the action runs on.</summary>
	public RemoteHostSettings RemoteHost { get; set; }
}
