namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// A style of the lines of a text that the editor can convert to: the line ending (CRLF, LF)
    /// or the indentation (tabs, spaces). Unknown asks for nothing.
    /// </summary>
    public enum LineClassKind
    {
        Unknown,
        CRLF,
        LF,
        Tab,
        SpcIndent,
    }
}
