/*
 * Opens and manages the editors for AI guidelines, techniques and QuickEdit templates, and turns
 * the template sheets into per-subtype outline menus. AiDocumentFactory maps a document path to a
 * snippet document that wraps a tree view model and its editing page. Each document marks itself
 * unsaved when its tree reports a change. On Save it writes the tree back to the global model
 * storage and then to the workspace user-data folder. Only the registered guidelines document
 * feeds the factory's HasUnsavedChanges flag. The technique index and the template tree are built
 * lazily from both sheets and cached until saving the matching document clears the cache, while
 * TemplateTree mirrors the sheet groups as folders and leaves, filters them per
 * IndexableNameSubtype and converts them into OutlineNode edit actions.
 */
using Dravidor.Core;
using Dravidor.Core.Collections;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Augmentations;
using ObroVex.GUI.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.SymbolIndexes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Dravidor.Core.Tools;

/// <summary>
/// Holds the caches and the guidelines registration that the nested document classes read and reset
/// through their back-reference to the factory.
/// </summary>
public class AiDocumentFactory : DocumentFactoryBase, IDocumentFactory
{
    /// <summary>
    /// Exact document paths accepted by OpenDocument; matching is case-sensitive string equality.
    /// </summary>
    public const string GuidelinesDocumentName = "AI Guidelines";
    public const string TechniquesDocumentName = "AI Techniques";
    public const string TemplatesDocumentName = "QuickEdit Templates";
    /// <summary>
    /// Paths starting with this prefix open a build message regex presenter, which gets the rest of
    /// the path, so "BuildMessageRegexes:abc" passes "abc".
    /// </summary>
    public const string BuildMessageRegexesPrefix = "BuildMessageRegexes:";
    private readonly AIEditingEngine _guiApp;
    /// <summary>
    /// The guidelines document whose unsaved state is mirrored into HasUnsavedChanges, or null when
    /// none is registered; set by OpenDocument, and by ShowSnippetDialog only when empty, and
    /// cleared when that document is disposed.
    /// </summary>
    GuidelinesDocument _openGuidelinesPresenter;
    /// <summary>
    /// Cached technique index; null means BuildTechniqueIndex rebuilds it on its next call.
    /// </summary>
    private Dictionary<string, TechniqueEntry> _techniques;
    /// <summary>
    /// Cached template tree, rebuilt lazily by BuildTemplateTree when null.
    /// </summary>
    private TemplateTree _quickEditTemplates;

    public AiDocumentFactory(AIEditingEngine app)
    {
        _guiApp = app;
    }

    public string FactoryID => "com.dravidor.ai";
    public event EventHandler UnsavedStateChanged;
    private bool _modificationsAvailable;
    public bool HasUnsavedChanges
    {
        get => _modificationsAvailable;
        // Raises UnsavedStateChanged only on a real transition, so repeated writes of the same
        // value stay silent.
        private set
        {
            if (_modificationsAvailable != value)
            {
                _modificationsAvailable = value;
                UnsavedStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    /// <summary>
    /// Saves only the registered guidelines document and does nothing when none is registered;
    /// techniques and templates documents are not reached here.
    /// </summary>
    public void Save2() => _openGuidelinesPresenter?.Save();

    public IDocument OpenDocument(DocumentHost item, string path)
    {
        // A guidelines document opened here always becomes the registered one, replacing any
        // earlier registration.
        if (path == GuidelinesDocumentName)
            return _openGuidelinesPresenter = new GuidelinesDocument(this, path, new GuidelineTree(_guiApp, null, false));
        else if (path == TechniquesDocumentName)
            return new TechniquesDocument(this, path, new TechniqueTreeViewModel(_guiApp));
        else if (path == TemplatesDocumentName)
            return new TemplatesDocument(this, path, new QuickEditTemplateTree(_guiApp));
        else if(path.StartsWith(BuildMessageRegexesPrefix))
            return new BuildMessageRegexesPresenter(_guiApp, path.Substring(BuildMessageRegexesPrefix.Length));
        // Any other path, including a differently cased document name, ends here.
        throw new Exception("Invalid path: " + path);
    }

    /// <summary>
    /// Returns null for documents that are not snippet documents of this factory, such as the regex
    /// presenter.
    /// </summary>
    public SnippetTreeViewModel GetSnippetNode(IDocument document) => (document as SnippetDocumentBase)?.Node;

    /// <summary>
    /// Builds the tag-to-technique map once and returns the cached instance until the cache is
    /// cleared. Global techniques are collected before workspace techniques, so a workspace
    /// technique whose tag matches ignoring case replaces the global entry.
    /// </summary>
    public Dictionary<string, TechniqueEntry> BuildTechniqueIndex()
    {
        if(_techniques == null)
        {
            var techs = new Dictionary<string, TechniqueEntry>(StringComparer.InvariantCultureIgnoreCase);

            // A missing sheet or root group falls back to a default group rather than skipping the
            // call.
            CollectTechniques(techs, _guiApp.ModelStorage.Techniques?.GetSheet()?.RootGroup ?? default(AISnippetSheet<AITechniqueBody>.Group));
            CollectTechniques(techs, _guiApp.UserDataFolder.Techniques?.GetSheet()?.RootGroup ?? default(AISnippetSheet<AITechniqueBody>.Group));
            _techniques = techs;
        }
        return _techniques;
    }

    /// <summary>
    /// Same lazy caching as the technique index: global templates are added before workspace
    /// templates into one root, and folders left without leaves are pruned before caching.
    /// </summary>
    public TemplateTree BuildTemplateTree()
    {
        if (_quickEditTemplates == null)
        {
            var tree = new TemplateTree(null);
            tree.AddTemplates(_guiApp.ModelStorage.EditTemplates?.GetSheet()?.RootGroup ?? default(AISnippetSheet<AIQuickEditTemplateBody>.Group));
            tree.AddTemplates(_guiApp.UserDataFolder.EditTemplates?.GetSheet()?.RootGroup ?? default(AISnippetSheet<AIQuickEditTemplateBody>.Group));
            tree.PruneEmptyFolders();
            _quickEditTemplates = tree;
        }
        return _quickEditTemplates;
    }

    private void CollectTechniques(Dictionary<string, TechniqueEntry> techs, AISnippetSheet<AITechniqueBody>.Group guideGroup)
    {
        foreach (var i in guideGroup.Items ?? new AISnippetSheet<AITechniqueBody>.LeafItem[0])
        {
            var item = i;
            var tag = item.Body.TagName ?? item.Name;
            if (tag != null)
                techs[tag.TrimStart('@')] = new TechniqueEntry(item);
        }

        foreach (var g in guideGroup.NestedGroups ?? new AISnippetSheet<AITechniqueBody>.Group[0])
            CollectTechniques(techs, g);
    }

    /// <summary>
    /// Forces the next BuildTechniqueIndex call to rebuild from the sheets.
    /// </summary>
    internal void InvalidateTechniqueIndex()
    {
        _techniques = null;
    }

    /// <summary>
    /// Shows a guidelines or techniques editor in a modal dialog, where OK saves through
    /// SaveConfirmation. The document is disposed once the modal call returns, which for a
    /// guidelines document it registered also clears the factory's registration and unsaved flag.
    /// </summary>
    public void ShowSnippetDialog(AIEditingEngine.PendingFeature feature)
    {
        SnippetDocumentBase doc = null;

        if (feature == AIEditingEngine.PendingFeature.Guidelines)
        {
            var guidelines = new GuidelinesDocument(this, GuidelinesDocumentName, new GuidelineTree(_guiApp, null, false));
            // An already open guidelines page keeps its registration.
            if (_openGuidelinesPresenter == null)
                _openGuidelinesPresenter = guidelines;
            doc = guidelines;
        }
        else if (feature == AIEditingEngine.PendingFeature.Techniques)
            doc = new TechniquesDocument(this, TechniquesDocumentName, new TechniqueTreeViewModel(_guiApp));
        else
            throw new NotSupportedException("Unsupported snippet type: " + feature.ToString());

        using (doc)
        {
            _guiApp.IdeHost.Owner.ShowModel<bool>(new SaveConfirmation(doc));
        }
    }

    /// <summary>
    /// Tracks unsaved state from the tree's Changed event and leaves persistence to WriteSnippets
    /// in each subclass.
    /// </summary>
    abstract class SnippetDocumentBase : DocumentHostBase, IDocument, IFocusAware, IDisposable
    {
        protected readonly AIEditingEngine context;
        public readonly SnippetTreeViewModel Node;

        protected abstract void WriteSnippets();

        /// <summary>
        /// The child error reporter is named from the document name with spaces removed, so "AI
        /// Guidelines" becomes "AIGuidelines".
        /// </summary>
        public SnippetDocumentBase(AIEditingEngine app, string name, SnippetTreeViewModel node) : base(ErrorReporter.CreateChild(app.SystematicNode, name.Replace(" ", "")))
        {
            Node = node;
            context = app;
            node.Changed += markAsModified;
        }
        
        private bool _isUnsaved;
        public bool IsUnsaved
        {
            get => _isUnsaved;
            // Notifies only on an actual change, so OnIsUnsavedChanged overrides run once per
            // transition.
            set
            {
                if (_isUnsaved == value)
                    return;
                _isUnsaved = value;
                OnIsUnsavedChanged();
            }
        }

        protected virtual void OnIsUnsavedChanged()
        {
            IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
        }

        public string Title => Node.Title;
        public object EmbeddedPresenter { get; protected set; }
        public event ChangeEventHandler<IDocument> IsUnsavedChanged;
        public override void Dispose() => Node.OnInitialized();

        /// <summary>
        /// Skips writing when nothing changed. The flag is cleared only after WriteSnippets
        /// returns, so if writing throws the document stays unsaved.
        /// </summary>
        public void Save()
        {
            if (!IsUnsaved)
                return;
            WriteSnippets();
            IsUnsaved = false;
        }

        public void OnFocusStateChanged(FocusState state)
        {
        }

        private void markAsModified(object sender, EventArgs e) => IsUnsaved = true;
    }

    /// <summary>
    /// The only document type that reports its state to the factory's HasUnsavedChanges.
    /// </summary>
    class GuidelinesDocument : SnippetDocumentBase
    {
        public GuidelinesDocument(AiDocumentFactory app, string name, GuidelineTree editor) : base(app._guiApp, name, editor)
        {
            EmbeddedPresenter = new AIGuidelineEditingPage(editor);
            _editor = editor;
            _app = app;
        }

        /// <summary>
        /// Writes the global scope to model storage first, then the workspace scope to the
        /// user-data folder.
        /// </summary>
        protected override void WriteSnippets()
        {
            _editor.SaveToSheet(context.ModelStorage.Guidelines, EditableSnippetScope.Global);
            _editor.SaveToSheet(context.UserDataFolder.Guidelines, EditableSnippetScope.Workspace);
        }

        /// <summary>
        /// Mirrors the flag into the factory only while this instance is the registered guidelines
        /// document; an unregistered copy, such as a dialog opened while another is registered,
        /// stays local.
        /// </summary>
        protected override void OnIsUnsavedChanged()
        {
            base.OnIsUnsavedChanged();
            if (_app._openGuidelinesPresenter == this)
                _app.HasUnsavedChanges = IsUnsaved;
        }

        /// <summary>
        /// Releases the registration and resets the factory flag before the base disposal, so a
        /// disposed document never leaves HasUnsavedChanges set.
        /// </summary>
        public override void Dispose()
        {
            if (_app._openGuidelinesPresenter == this)
            {
                _app._openGuidelinesPresenter = null;
                _app.HasUnsavedChanges = false;
            }
            base.Dispose();
        }

        private readonly GuidelineTree _editor;
        private readonly AiDocumentFactory _app;
    }

    class TechniquesDocument : SnippetDocumentBase
    {
        public TechniquesDocument(AiDocumentFactory app, string name, TechniqueTreeViewModel editor) : base(app._guiApp, name, editor)
        {
            _factory = app;
            _editor = editor;
            EmbeddedPresenter = new AITechniqueEditingPage(editor);
        }
        /// <summary>
        /// Saves global then workspace, then drops the factory's technique cache so the next
        /// BuildTechniqueIndex sees the new content.
        /// </summary>
        protected override void WriteSnippets()
        {
            _editor.SaveSheet(context.ModelStorage.Techniques, EditableSnippetScope.Global);
            _editor.SaveSheet(context.UserDataFolder.Techniques, EditableSnippetScope.Workspace);
            _factory._techniques = null;
        }
        
        private readonly TechniqueTreeViewModel _editor;
        private readonly AiDocumentFactory _factory;
    }

    class TemplatesDocument : SnippetDocumentBase
    {
        public TemplatesDocument(AiDocumentFactory app, string name, QuickEditTemplateTree editor) : base(app._guiApp, name, editor)
        {
            _factory = app;
            _editor = editor;
            EmbeddedPresenter = new AIEditTemplateEditingPage(editor);
        }
        /// <summary>
        /// Like techniques, but clears the cached template tree, so BuildTemplateTree builds a
        /// fresh tree with empty per-subtype caches next time.
        /// </summary>
        protected override void WriteSnippets()
        {
            _editor.SaveToSheet(context.ModelStorage.EditTemplates, EditableSnippetScope.Global);
            _editor.SaveToSheet(context.UserDataFolder.EditTemplates, EditableSnippetScope.Workspace);
            _factory._quickEditTemplates = null;
        }

        private readonly QuickEditTemplateTree _editor;
        private readonly AiDocumentFactory _factory;
    }


    /// <summary>
    /// Wraps a technique leaf; Reference builds a new reference object on each access.
    /// </summary>
    public class TechniqueEntry
    {
        public readonly AISnippetSheet<AITechniqueBody>.LeafItem leaf;

        public TechniqueEntry(AISnippetSheet<AITechniqueBody>.LeafItem item)
        {
            leaf = item;
        }

        public AITechniqueSheet.AITechniqueReference Reference => new AITechniqueSheet.AITechniqueReference(leaf);
    }

    class SaveConfirmation : IDialogModel<bool>
    {
        private SnippetDocumentBase _doc;

        public SaveConfirmation(SnippetDocumentBase doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// OK saves the document, a no-op when unchanged, and returns true; any other button
        /// returns false without saving.
        /// </summary>
        public bool CompleteOrThrow(DialogCloseArgs args)
        {
            if(args.Button == CommonBarButton.OK)
            {
                _doc.Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works only when the presenter is an Avalonia UserControl, which is titled after the
        /// document, sized 1200 by 800 and centered on screen; any other presenter throws
        /// NotSupportedException.
        /// </summary>
        public Avalonia.Controls.UserControl ConfigureWindowAndCreateControl(ErrorReporter2 windowInstance, ModalContentWindow modalWindow, BottomButtonBar buttonBar)
        {
            if (_doc.EmbeddedPresenter is Avalonia.Controls.UserControl uc)
            {
                ModalContentProperties.SetPresenterTitle(uc, _doc.Title);
                ModalContentProperties.SetPresenterWidth(uc, 1200);
                ModalContentProperties.SetPresenterHeight(uc, 800);
                modalWindow.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
                return uc;
            }
            throw new NotSupportedException();
        }
    }
}


/// <summary>
/// Folder node of the template hierarchy; its children are nested TemplateTree folders or
/// TemplateLeaf templates.
/// </summary>
public class TemplateTree : VirtualFolder
{
    /// <summary>
    /// Per-subtype filtered copies of this tree, indexed by the subtype's integer value and filled
    /// by GetIndexedFolder.
    /// </summary>
    private CompactArray<TemplateTree> _itemTypeFolderCache;

    /// <summary>
    /// Prunes bottom-up: children are pruned first, so a folder holding only empty folders ends up
    /// empty and is removed too. It iterates a snapshot because RemoveChild changes DirectChildren,
    /// and leaves are never removed.
    /// </summary>
    public void PruneEmptyFolders()
    {
        foreach (var j in this.DirectChildren.ToArray())
        {
            if (j is TemplateTree f)
            {
                f.PruneEmptyFolders();
                if (!f.DirectChildren.Any())
                    RemoveChild(f.NameOnly, f);
            }
        }
    }

    /// <summary>
    /// Adds each nested group as a subfolder, filled recursively, then the group's items as leaves;
    /// disabled items and items without a name are skipped.
    /// </summary>
    internal void AddTemplates(AISnippetSheet<AIQuickEditTemplateBody>.Group group)
    {
        foreach (var sg in group.NestedGroups ?? new AISnippetSheet<AIQuickEditTemplateBody>.Group[0])
        {
            var nested = new TemplateTree(sg.Name);
            DoAddChild(sg.Name, nested);
            nested.AddTemplates(sg);
        }

        foreach (var li in group.Items ?? new AISnippetSheet<AIQuickEditTemplateBody>.LeafItem[0])
            if (li.IsEnabled && li.Name != null)
            {
                var n = new TemplateLeaf(li.Name, li.Body);
                DoAddChild(n.NameOnly, n);
            }
    }

    /// <summary>
    /// Appends one action per child: a folder becomes a container node only when its recursive
    /// result is non-empty, and a leaf becomes a node bound to the given location and handler.
    /// </summary>
    public void CollectOutline(List<EditAction> nodes, RootedSemanticOutlineNode location, OutlineHandler applicationProc)
    {
        foreach (var x in this.DirectChildren)
        {
            if (x is TemplateTree folder)
            {
                var list = new List<EditAction>();
                folder.CollectOutline(list, location, applicationProc);

                if (list.Any())
                {
                    var container = new OutlineNode(list.ToArray(), folder.NameOnly);
                    nodes.Add(container);
                }
            }
            else if (x is TemplateLeaf t)
            {
                var n = new OutlineNode(t.Body, location, applicationProc, t.NameOnly);
                nodes.Add(n);
            }
        }
    }

    /// <summary>
    /// Only the children are returned; this folder itself is not wrapped in a container.
    /// </summary>
    public EditAction[] BuildOutline(RootedSemanticOutlineNode location, OutlineHandler applicationProc)
    {
        var result = new List<EditAction>();
        CollectOutline(result, location, applicationProc);
        return result.ToArray();
    }

    public TemplateTree(string name) : base(name)
    {
    }

    /// <summary>
    /// Builds a filtered copy: leaves whose type filter matches itemType are cloned, and subfolders
    /// are kept only when something inside them matched.
    /// </summary>
    public TemplateTree(TemplateTree source, IndexableNameSubtype itemType) : base(source.NameOnly)
    {
        foreach (var child in source.DirectChildren)
            if (child is TemplateTree folder)
            {
                var n = new TemplateTree(folder, itemType);
                if (n.DirectChildren.Any())
                    DoAddChild(folder.NameOnly, n);
            }
            else if (child is TemplateLeaf t)
            {
                if (t.MatchesSubtype(itemType))
                    DoAddChild(t.NameOnly, t.Clone());
            }
    }

    /// <summary>
    /// Builds the filtered copy for a subtype on first request and reuses it afterwards, so it
    /// reflects the tree's content at that first request.
    /// </summary>
    public TemplateTree GetIndexedFolder(IndexableNameSubtype type)
    {
        if (_itemTypeFolderCache == null)
            _itemTypeFolderCache = new CompactArray<TemplateTree>(1024, 4, 3);
        var v = _itemTypeFolderCache.TryGet((int)type);
        if (v != null)
            return v;
        v = new TemplateTree(this, type);
        _itemTypeFolderCache.ProvideSlot((int)type) = v;
        return v;
    }

    public class TemplateLeaf : VirtualPathElement
    {
        public AIQuickEditTemplateBody Body;
        public TemplateLeaf(string name, AIQuickEditTemplateBody b) : base(name)
        {
            Body = b;
        }

        /// <summary>
        /// Bit mask of matching subtypes, computed on the first MatchesSubtype call; -1 sets every
        /// bit.
        /// </summary>
        private int? _semanticTypeIgnoreMask;

        /// <summary>
        /// Parses Body.TypeFilter once as semicolon-separated subtype names, and an empty or null
        /// filter matches every subtype. Otherwise each parsable name sets bit 1 &lt;&lt; value, so
        /// names parsing to 2 and 5 give mask 36, where subtype 5 matches and 3 does not.
        /// Unparsable names are ignored, so a filter with none parsable matches nothing.
        /// </summary>
        public bool MatchesSubtype(IndexableNameSubtype type)
        {
            if (_semanticTypeIgnoreMask == null)
            {
                var f = Body.TypeFilter;
                if (string.IsNullOrEmpty(f))
                    _semanticTypeIgnoreMask = -1;
                else
                {
                    _semanticTypeIgnoreMask = 0;
                    foreach (var v in f.Split(';'))
                    {
                        var n = EnumParser<IndexableNameSubtype>.TryParse(v);
                        if(n != null)
                            _semanticTypeIgnoreMask |= 1 << (int) n;
                    }
                }
            }

            return ((_semanticTypeIgnoreMask & (1 << (int)type)) != 0);
        }

        /// <summary>
        /// The clone shares Body with the original; only the path element is new.
        /// </summary>
        public TemplateLeaf Clone() => new TemplateLeaf(NameOnly, Body);
    }

    /// <summary>
    /// Comes in two forms: a template action carrying body, location and handler, and a container
    /// carrying only child actions.
    /// </summary>
    public class OutlineNode : EditAction
    {
        private readonly AIQuickEditTemplateBody _body;
        private readonly RootedSemanticOutlineNode _location;
        private readonly OutlineHandler _applicationProc;
        private readonly EditAction[] _children;
        private readonly string _name;

        public object Tag { get; set; }
        public OutlineNode(AIQuickEditTemplateBody body, RootedSemanticOutlineNode location, OutlineHandler applicationProc, string name)
        {
            _body = body;
            _location = location;
            _applicationProc = applicationProc;
            _name = name;
            _children = null;
        }

        public OutlineNode(EditAction[] children, string name)
        {
            _children = children;
            _name = name;
        }

        public string Label => _name;

        public EditAction[] Children => _children;

        /// <summary>
        /// Calls the handler with the stored location and template, and does nothing when the
        /// template has no Instructions.
        /// </summary>
        public void Activate()
        {
            if(_body.Instructions != null)
                _applicationProc(_location, _body);
        }
    }

    /// <summary>
    /// Callback that applies a template at an outline location, supplied by the caller of
    /// BuildOutline.
    /// </summary>
    public delegate void OutlineHandler(RootedSemanticOutlineNode location, AIQuickEditTemplateBody template);
}
