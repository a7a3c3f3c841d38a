/// <summary>
/// Performs final adjustments to the contents of a single editor line.
/// </summary>
public interface ILayoutAdjuster
{
    /// <summary>
    /// This runs once per line, after its contents are laid out.
    /// </summary>
    void PerformFinalAdjustments(IEditorLineContext ctx);
}
