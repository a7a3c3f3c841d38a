/// <summary>
/// Small shared holders: an untyped pair whose second slot defaults to null, a name tied to render
/// flags, an empty marker class, and a base that keeps a project document.
/// </summary>
public struct ObjectPair
{
	public object First;
	public object Second;

	public ObjectPair(object first, object second = null)
	{
		First = first;
		Second = second;
	}
}

public struct NamedFlags
{
	public readonly string Name;
	public readonly RenderFlags Flags;

	public NamedFlags(string name, RenderFlags flags)
	{
		Name = name;
		Flags = flags;
	}

	/// <summary>
	/// Selectability is read from the Bold render flag, so a NamedFlags built with Bold set reports
	/// true whatever else its flags hold.
	/// </summary>
	public bool IsSelectable => Flags.HasFlag(RenderFlags.Bold);

	public override string ToString() => Name;
}

public class EmptyMarker
{
}

public abstract class ItemSourceBase
{
	public readonly IProjectDocument Source;

	protected ItemSourceBase(IProjectDocument source)
	{
		Source = source;
	}

	public class Wrapper : ItemSourceBase
	{
		public Wrapper(IProjectDocument source) : base(source)
		{
		}
	}
}
