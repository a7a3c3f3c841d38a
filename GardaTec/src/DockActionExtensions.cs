/// <summary>
/// Maps a dock position to a focus state: pinned or locked comes first, then a Resolving or Done
/// load stage, otherwise Unchanged.
/// </summary>
public static class DockActionExtensions
{
    public static FocusState ToDockActionKind(this DockPosition position)
    {
        if (position.IsPinnedOrLocked)
            return FocusState.TrackedStorageMayHaveChanged;
        if (position.State == LoadStage.Resolving || position.State == LoadStage.Done)
            return FocusState.ToolchainHasBeenChanged;
        return FocusState.Unchanged;
    }
}
