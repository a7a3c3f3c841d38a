/// <summary>
/// Pairs one snippet tree node, fixed at construction, with an enabled flag that starts false and
/// can be set freely.
/// </summary>
public class EnabledToggle
{
    public readonly SnippetTreeViewModel.SnippetTreeNode Descriptor;
    private bool _IsEnabled;

    public EnabledToggle(SnippetTreeViewModel.SnippetTreeNode descriptor)
    {
        Descriptor = descriptor;
    }

    public bool IsEnabled
    {
        get => _IsEnabled;
        set => _IsEnabled = value;
    }
}
