/// <summary>
/// Read-only flag telling callers whether this drop-down accepts typed edits.
/// </summary>
public interface IDropDown
{
	bool IsEditable { get; }
}
