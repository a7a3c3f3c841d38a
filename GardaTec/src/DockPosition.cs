/// <summary>
/// Wraps a LoadStage; IsPinnedOrLocked is true only for Parsing or Loading.
/// </summary>
public struct DockPosition
{
	public readonly LoadStage State;

	public bool IsPinnedOrLocked => State == LoadStage.Parsing || State == LoadStage.Loading;

	public DockPosition(LoadStage state)
	{
		State = state;
	}

	public override string ToString() => State.ToString();
}
