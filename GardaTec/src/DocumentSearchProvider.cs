/*
 * Connects a workspace to text search. It hands out command targets that lazily build one search
 * model per context. It keeps a single current find task and a single current workspace search,
 * cancelling the previous one whenever a new one arrives. It also reads files, project containers
 * and document views from the workspace for those searches, applying the workspace's search size
 * limits.
 */
using Dravidor.IDE.Framework.DocumentSystem;
using Dravidor.IDE.Framework.Search;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing;

public class DocumentSearchProvider : DocumentHostBase {
    public readonly PreferenceStore<SearchPreferences> preferences;
    private readonly MainWorkspace mainWorkspace;
    private DocumentFindTask currentTask;

    public StatusBarModel Editor => mainWorkspace.StatusBar;

    public UiDispatcher Dispatcher => mainWorkspace.ProductVersion;

    public int LineLengthLimit => mainWorkspace.commonSettings.SearchableLineLengthLimit;

    public DocumentSearchProvider(SystematicScope scope, MainWorkspace workspace)
        : base(scope) {
        preferences = ((PreferenceProvider)workspace.PreferencesFile).GetPreferences<SearchPreferences>();
        mainWorkspace = workspace;
    }

    public DocumentCommandTarget CreateCommandTarget(IDocumentSearchContext context) => new DocumentCommandTarget(this, context);

    /// <summary>
    /// Cancels the task being replaced before starting the new one, so only the newest task is
    /// kept; the task is started with the workspace's ProductVersion value.
    /// </summary>
    internal void SetCurrentSearch(DocumentFindTask task) {
        if (currentTask != null)
            currentTask.Cancel();
        currentTask = task;
        task.Start(mainWorkspace.ProductVersion);
    }
    private WorkspaceSearch currentSearch;

    /// <summary>
    /// As with SetCurrentSearch, the previous search is cancelled first; the new search gets the
    /// workspace's common Search settings and is stored before it is returned.
    /// </summary>
    public WorkspaceSearch StartSearch(DocumentPath path, TextSearchScope scope, FindQuery query) {
        if (currentSearch != null)
            currentSearch.Cancel();
        return currentSearch = new WorkspaceSearch(this, path, scope, query, mainWorkspace.commonSettings.Search);
    }

    internal DocumentInfo[] GetFileParts(DocumentPath path) => mainWorkspace.globalEditTracker.GetDocuments(path, false);

    public IDocumentContainer[] GetSourceFiles() => mainWorkspace.workspace.ProjectObjects;

    /// <summary>
    /// Reads through the projects with SearchableFileSizeLimit as the size cap.
    /// </summary>
    public DocumentInfo GetFile(DocumentPath path) => mainWorkspace.Projects.ReadDocument(path, mainWorkspace.commonSettings.SearchableFileSizeLimit);

    /// <summary>
    /// The request is marked Activated only when activate is true. If there is no Documents
    /// service, or it creates nothing, the presenter carried on the request is returned instead.
    /// </summary>
    public IDockableDocumentView ResolveDocument(DocumentPath path, bool activate) {
        DocumentChangedEventArgs2 args = new DocumentChangedEventArgs2(path, activate ? DocumentKind.Activated : DocumentKind.Default, null);
        return mainWorkspace.Documents?.CreateDocument(args) ?? args.Presenter;
    }

    public class DocumentCommandTarget : ISearchCommandTarget, ISystematicCommandTarget {
        private DocumentSearchProvider _Search;
        private readonly IDocumentSearchContext _Context;
        private DocumentSearchModel _SearchModel;

        public DocumentCommandTarget(DocumentSearchProvider search, IDocumentSearchContext context) {
            _Search = search;
            _Context = context;
        }

        public void Find(CommandContext2 context, bool forward) => Show(forward);

        /// <summary>
        /// Does nothing until Find or Show has created the model.
        /// </summary>
        public void GoToNextMatch(CommandContext2 context, bool forward) => _SearchModel?.FindNext(new bool?(forward));

        /// <summary>
        /// Creates one model per target on first use and reuses it afterwards, re-initialising it
        /// with the direction and optional source on each call.
        /// </summary>
        public ISearchSource Show(bool? forward, ISearchSource source = null) {
            if (_SearchModel == null)
                _SearchModel = new DocumentSearchModel(_Search, _Context);
            _SearchModel.InitializeFrom(forward, source);
            return _SearchModel;
        }
    }

    public interface IDocumentSearchContext {
        IDockableDocumentHost Workspace { get; }

        EditorDocument5 Navigation { get; }

        AdvancedEditorPresenter Theme { get; }

        IActivatable Toolbar { get; }

        EscapeBroker EscapeBroker { get; }

        object GetSearchView(DocumentSearchModel model);

        void ShowSearchResult(ISearchOperation operation);

        void UpdateScrollMarks(ITagCollection<ScrollBarTagType> tags);
    }
}
