namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>
    /// How an edit is applied and recorded: a plain edit, a replacement of the whole text, or one
    /// that bypasses the undo history.
    /// </summary>
    public enum ReplaceMode
    {
        None,
        Normal = None,
        Neutral,
        Right,
        Replace,
        ReplaceText,
        ReplaceAll,
        EntireBuffer,
        PreformatedText,
        NotUndoable,
    }
}
