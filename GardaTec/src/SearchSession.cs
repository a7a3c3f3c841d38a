/*
 * Runs one symbol search over indexed documents and exposes the hits as they accumulate. When an
 * index context reports its final state, Handle picks the documents for the target: each
 * reference's files for a folder, or the file's own documents for a file. OutlineSearcher then
 * walks each document's semantic outline for nodes whose full key equals the searched name, and
 * the matches are appended to a locked results list. A consumer polls GetItemsSince with its own
 * cursor and receives wrapped results grouped per name. Completed is queued through the dispatcher
 * once loading ends, and Cancel or Dispose stop further results from being added.
 */
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;
using System;
using System.Collections.Generic;

internal class SearchSession : ISearchSession, IMessageSink, IDisposable
{
    private readonly SearchTarget _source;
    private readonly StatusReport _progress;
    private readonly UiDispatcher _dispatcher;
    /// <summary>
    /// Shared between the indexing side that appends to it and callers of GetItemsSince; every
    /// access locks on this list itself.
    /// </summary>
    private List<CodeLocationInfo> _results = new List<CodeLocationInfo>();
    /// <summary>
    /// One GroupNode per full name key, so all results for the same name share a group; it is only
    /// touched inside the _results lock.
    /// </summary>
    private readonly Dictionary<string, GroupNode> _groups = new Dictionary<string, GroupNode>();

    public SearchSession(SearchTarget source, UiDispatcher dispatcher)
    {
        _source = source;
        _dispatcher = dispatcher;
        // A session starts out loading and leaves that state through OnLoadingFinished, Cancel or
        // Dispose.
        IsLoading = true;
    }

    public SearchTarget Source
    {
        get { return _source; }
    }

    public string DisplayName
    {
        get { return Source.GetDisplayName(); }
    }

    public INameFormatter NameFormatter { get; private set; }

    public StatusReport Progress
    {
        get { return _progress; }
    }

    /// <summary>
    /// Returns every result appended since the caller's cursor and advances the cursor past them,
    /// or returns null when nothing new exists. Example: with 7 results and position 4, items 4 to
    /// 6 are wrapped and position becomes 7; a later call with no new results returns null and
    /// leaves position at 7.
    /// </summary>
    public ISearchResult[] GetItemsSince(ref int position)
    {
        lock (_results)
        {
            int count = _results.Count - position;
            if (count <= 0)
                return null;

            var items = new ISearchResult[count];
            for (int i = 0; i < count; i++)
            {
                CodeLocationInfo location = _results[position + i];
                string key = location.Node.GetKey(KeyFormat.Full);
                // Groups are created the first time a key is seen and reused on later calls, so
                // each distinct name gets exactly one GroupNode.
                if (!_groups.TryGetValue(key, out GroupNode group))
                    _groups[key] = group = new GroupNode(this, location.Node, location.Kind);
                items[i] = new ResultItem(this, location, group);
            }

            position += count;
            return items;
        }
    }

    protected void AddResults(CodeLocationInfo[] results)
    {
        // A null batch is treated as empty.
        lock (_results)
            _results.AddRange(results ?? Array.Empty<CodeLocationInfo>());
    }

    /// <summary>
    /// Called on every indexing state change. The formatter is refreshed each time, but documents
    /// are only searched once the context is final.
    /// </summary>
    public void Handle(IndexContext context)
    {
        NameFormatter = context.Index;
        if (!context.IsFinal)
            return;

        if (Source is FolderNode folder)
        {
            // A null reference array is treated as none. The status shows reference i out of the
            // total count, so the progress reaches the last index, not the count itself.
            ReferenceItem[] references = context.operation.GetReferences(folder.Scope, int.MaxValue) ?? Array.Empty<ReferenceItem>();
            for (int i = 0; i < references.Length; i++)
            {
                context.SetStatus(new StatusReport("Loading " + NameFormatter?.FormatName(((ReferenceNode)references[i]).GetName(), NameFormat.Qualified) + "...", i, references.Length));
                SearchDocuments(context, ((ReferenceNode)references[i]).GetName(), references[i].GetFiles());
            }
        }
        else if (Source is FileNode file)
        {
            DocumentPath[] files = context.operation.GetFileDocuments(file.Name);
            SearchDocuments(context, file.Name, files);
        }

        // Completion is queued on the dispatcher at normal priority instead of being raised
        // directly on this call.
        _dispatcher?.Async(OnLoadingFinished, DispatchPriority.Normal);
    }

    public bool IsCancelled { get; private set; }

    public bool IsLoading { get; private set; }

    public SortPriority Priority
    {
        get { return SortPriority.Symbols; }
    }

    public event TypedEventHandler<IMessageSink, EventArgs> Closed;
    public event EventHandler Completed;

    /// <summary>
    /// Unlike Dispose, Cancel also raises Closed, which IndexQueue subscribes to in order to retire
    /// this session's pending requests.
    /// </summary>
    public void Cancel()
    {
        IsCancelled = true;
        IsLoading = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        IsCancelled = true;
        IsLoading = false;
    }

    /// <summary>
    /// Each file is searched on its own: an exception for one file is reported against that file,
    /// and the loop continues with the next.
    /// </summary>
    private void SearchDocuments(IndexContext context, IndexableName name, DocumentPath[] files)
    {
        foreach (DocumentPath file in files.EnsureNotNull())
        {
            try
            {
                DocumentInfo document = context.Options.GetDocument(file);
                var searcher = new OutlineSearcher(context.Options.GetCanonicalPath(file), context.Options.GetFileInfo(file).ModifiedTime, name.GetKey(KeyFormat.Full), document.Text);
                IReconstructedSemanticOutline outline = context.ComputeOutline(document.Text);
                CodeLocationInfo[] matches = searcher.FindMatches(outline);
                // The cancellation check follows the outline search, so a cancelled session drops
                // the matches of the file just finished and stops there.
                if (IsCancelled)
                    return;
                AddResults(matches);
            }
            catch (Exception ex)
            {
                context.ReportError(ex, file);
            }
        }
    }

    private void OnLoadingFinished()
    {
        IsLoading = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The group the results of one name fall under.</summary>
    private class GroupNode
    {
        private readonly SearchSession _session;
        private readonly IndexableName _name;
        private readonly Enum _icon;

        public GroupNode(SearchSession session, IndexableName name, Enum icon)
        {
            _session = session;
            _name = name;
            _icon = icon;
        }

        public Enum Icon
        {
            get { return _icon; }
        }

        /// <summary>
        /// Uses the index's formatter once Handle has set it; before that, falls back to the name's
        /// own dot-joined qualified form.
        /// </summary>
        public string GetName()
        {
            if (_session.NameFormatter != null)
                return _session.NameFormatter.FormatName(_name, NameFormat.Qualified);
            return _name.GetFullName(".", NameFormat.Qualified);
        }
    }

    private class ResultItem : ISearchResult, IExtendedProvider
    {
        private readonly CodeLocationInfo _location;
        private readonly GroupNode _group;

        public ResultItem(SearchSession session, CodeLocationInfo location, GroupNode group)
        {
            _location = location;
            _group = group;
        }

        public CodeLocationInfo Items
        {
            get { return _location; }
        }

        public DocumentStamp Style
        {
            get { return Items.Stamp; }
        }

        public SourceCoordinates Location
        {
            get { return Items.Coordinates; }
        }

        public GroupNode Group
        {
            get { return _group; }
        }

        public Enum Category
        {
            get { return Items.Kind; }
        }

        /// <summary>
        /// The highlight is built from the match range computed when the outline was searched.
        /// </summary>
        public ColoredTextBlockCollection GetHighlightedText()
        {
            SearchMatch match = Items.Range;
            return match.ToColoredText(TextHighlightKind.Match);
        }
    }

    /// <summary>
    /// Holds one document's lines and the target key, and passes itself to each CodeLocationInfo it
    /// creates, so every match carries this document's path and modified time.
    /// </summary>
    private class OutlineSearcher : DocumentStamp
    {
        private readonly string[] _lines;
        private readonly string _key;

        public OutlineSearcher(DocumentPath path, DateTime modifiedTime, string key, string text)
            : base(path, modifiedTime)
        {
            // Splitting on '\n' alone keeps any '\r' at the end of each line.
            _lines = text.Split('\n');
            _key = key;
        }

        private void CollectMatches(ISemanticOutlineNode[] nodes, List<CodeLocationInfo> results)
        {
            if (nodes == null)
                return;

            // One name buffer is reused for all siblings and refilled by ComputeIndexableName for
            // each node.
            IndexableName name = default(IndexableName);
            foreach (ISemanticOutlineNode node in nodes)
            {
                // A node matches when it yields a name with at least one component whose full key
                // equals the searched key; non-matching nodes are still descended into below.
                if (node.ComputeIndexableName(ref name) && name.ComponentCount > 0 && name.GetKey(KeyFormat.Full) == _key)
                {
                    if (name.GetShortName()?.Length > 0)
                    {
                        // The range starts at the node's primary location and spans the short
                        // name; for example, short name "Run" at offset 10 covers offsets 10 to
                        // 13. If that range yields no segments, an empty range at the location is
                        // used instead, so the hit is still recorded.
                        SearchMatch match = SearchMatch.Find(_lines, new SourceRange(node.PrimaryLocation, node.PrimaryLocation.WithCharOffset(node.PrimaryLocation.CharOffset + name.GetShortName().Length)), int.MaxValue);
                        if (match.Segments == null)
                            match = SearchMatch.Find(_lines, SourceRange.MakeEmpty(node.PrimaryLocation), int.MaxValue);
                        results.Add(new CodeLocationInfo(this, node.Icon, name.Snapshot(), node.PrimaryLocation, match));
                    }
                }

                // Children are searched only when bit value 4 of Flags is clear; otherwise the
                // recursion stops at this node.
                if (((int)node.Flags & 4) == 0)
                    CollectMatches(node.ChildNodes, results);
            }
        }

        public CodeLocationInfo[] FindMatches(IReconstructedSemanticOutline outline)
        {
            var results = new List<CodeLocationInfo>();
            CollectMatches(outline.TopLevelNodes, results);
            return results.ToArray();
        }
    }
}
