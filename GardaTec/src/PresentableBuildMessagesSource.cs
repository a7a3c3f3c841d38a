using DravidorDevTools.Building;

/// <summary>
/// A source of build messages that the error list can show (the last build, the quick check,
/// a terminal command): its name and icon, its log, the build that is filling it, and what
/// choosing one of its messages does.
/// </summary>
public abstract class PresentableBuildMessagesSource
{
	protected PresentableBuildMessagesSource(BuildSourceName name, string id, ErrorSourceIcon icon)
	{
		Name = name;
		ID = id;
		Icon = icon;
	}

	public BuildSourceName Name { get; }
	/// <summary>The ID the source is remembered by, or null for a source that is not kept.</summary>
	public string ID { get; }
	public ErrorSourceIcon Icon { get; }

	public abstract BuildLogBase GetBuildLog();

	/// <summary>The build that is adding messages to the log now, or null.</summary>
	public abstract BuildJob GetActiveBuild();

	/// <summary>Runs when the user chooses one of the source's messages; a source that does nothing with it leaves this as is.</summary>
	public virtual void HandleCommand(BuildMessage3 message)
	{
	}

	public override string ToString() => Name.ToString();
}
