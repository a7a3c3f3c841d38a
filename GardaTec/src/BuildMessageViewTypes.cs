using DravidorDevTools.Building;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>
/// The column the build message list is sorted by. None keeps the order the messages arrived in;
/// the By* names are the ones the list's column headers use.
/// </summary>
public enum MessageSortKey
{
	None,
	Entity,
	Project,
	Location,
	Description,

	Default = None,
	ByEntity = Entity,
	ByProject = Project,
	ByFile = Location,
	ByDescription = Description,
}

/// <summary>
/// The severity of a node of the build message tree. The values are ordered so that a group
/// takes the highest value of its children (Math.Max): a group with any error is an error group.
/// </summary>
public enum BuildMessageNodeType
{
	Note,
	Warning,
	Error,
}

/// <summary>One column of a build message when it is copied as text: the header and the value.</summary>
public readonly struct DisplayField
{
	public readonly string Header;
	public readonly string Value;

	public DisplayField(string header, string value)
	{
		Header = header;
		Value = value;
	}

	public override string ToString() => $"{Header}: {Value}";
}

/// <summary>
/// A build message as the message list shows it: where it points, the message to attach to the
/// build log, and the stacks shown in its detail popup.
/// </summary>
public interface IPresentableBuildMessage
{
	SourceLocation Location { get; }
	BuildMessage3 AttachableMessage { get; }
	SourceLocation[] InclusionStack { get; }
	StackFrame[] DisambiguationStack { get; }
}

/// <summary>A tree node that the tree's text filter box can match against its text.</summary>
public interface ITextFilterable
{
}

/// <summary>
/// Counts the messages of a group by type and describes them briefly, e.g. "2 errors, 1 warning"
/// (notes too when asked for). A default value counts nothing and describes as "".
/// </summary>
public struct NameTracker
{
	int _Errors, _Warnings, _Notes;

	public void AddReferenceToPathType(DravidorDevTools.Parsing.BuildLog.ParsedBuildMessageType type)
	{
		switch (type)
		{
			case DravidorDevTools.Parsing.BuildLog.ParsedBuildMessageType.Error:
				_Errors++;
				break;
			case DravidorDevTools.Parsing.BuildLog.ParsedBuildMessageType.Warning:
				_Warnings++;
				break;
			default:
				_Notes++;
				break;
		}
	}

	/// <summary>The non-zero counts, most severe first; notes only with <paramref name="includeNotes"/>.</summary>
	public string DescribeSmallestSet(bool includeNotes)
	{
		var parts = new System.Collections.Generic.List<string>();
		if (_Errors > 0)
			parts.Add(_Errors + (_Errors == 1 ? " error" : " errors"));
		if (_Warnings > 0)
			parts.Add(_Warnings + (_Warnings == 1 ? " warning" : " warnings"));
		if (includeNotes && _Notes > 0)
			parts.Add(_Notes + (_Notes == 1 ? " note" : " notes"));
		return string.Join(", ", parts);
	}
}
