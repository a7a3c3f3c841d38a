namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// What a comparison says about one line, attached to the line as an annotation: how the line
    /// differs, and a text (such as the other side's version) that a tooltip can show.
    /// </summary>
    public class DiffAnnotation
    {
        private readonly DiffLineStatus _Status;
        private readonly string _Description;

        public DiffAnnotation(DiffLineStatus status, string description)
        {
            _Status = status;
            _Description = description;
        }

        public DiffLineStatus GetStatus() => _Status;

        public string GetDescription() => _Description;
    }
}
