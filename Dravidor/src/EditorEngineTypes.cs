/// <summary>
/// A layer of the editor surface that line elements are placed on.
/// </summary>
public interface ElementLayer
{
}

public interface ITimerControl
{
    void Start();
    void Stop();
}

/// <summary>The priority of an action posted to the UI thread.</summary>
public enum DispatcherPriorityValue
{
    Background,
    Normal,
    UserInterface,
    Synchronous,
    /// <summary>When nothing else waits.</summary>
    Idle,
    /// <summary>After the controls that are loading have been laid out.</summary>
    Loaded,
    /// <summary>After the next layout pass.</summary>
    AfterLayoutPass,
    /// <summary>Always queued, even from the UI thread, where the action would otherwise run at once.</summary>
    DoNotInline,
}

public delegate T GuiAction<T>();

/// <summary>How an offset is located in a line.</summary>
[System.Flags]
public enum TextLocationFlags
{
    None = 0,
    /// <summary>As the line is shown.</summary>
    ForVisual = 1,
    /// <summary>At the boundary of two runs of text, in the run that follows it.</summary>
    StickToNext = 2,
    Token = 4,
}

/// <summary>
/// A request for a control to be shown in a popup or a pane; the host tells whether it may be
/// closed, and the control asks to be closed through RequestClose.
/// </summary>
public class ControlQuery
{
    public bool SupportsClosing { get; set; }

    public event System.EventHandler RequestClose;

    public void Close() => RequestClose?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>
/// The kind of a token of highlighted text. Its Group is what the colour providers are asked
/// about (ITokenColorProvider.GetTokenColor).
/// </summary>
public class TokenType
{
    public TokenType(object group) => Group = group;

    public object Group { get; }

    public override string ToString() => Group?.ToString();
}

public static class TokenTypeMapper
{
    /// <summary>A token type for a group of tokens, such as a value of an enum of line kinds.</summary>
    public static TokenType MakeGroup(object group) => new TokenType(group);
}
