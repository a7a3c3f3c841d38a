/// <summary>
/// Bundles a view's identity (id, path and title, fixed at construction) with mutable layout, tag,
/// status, build-timing flag and template; the constructor defaults layout to "layout" and clears
/// the rest.
/// </summary>
public struct ViewDescriptor
{
    public readonly string Id;
    public readonly string Path;
    public readonly string Title;
    public string Layout;
    public string Tag;
    public string Status;
    /// <summary>The build logs time each project's build.</summary>
    public bool BuildTimingEnabled;

    public IAboutProvider Template { get; set; }

    public ViewDescriptor(string id, string path, string title, string layout = "layout")
    {
        Tag = null;
        Status = null;
        BuildTimingEnabled = false;
        Template = null;
        Id = id;
        Path = path;
        Title = title;
        Layout = layout;
    }
}
