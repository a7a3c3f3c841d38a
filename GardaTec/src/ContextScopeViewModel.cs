/*
 * Holds the context for one AI editing request: a selected primary editing scope, auxiliary
 * semantic scopes keyed by ResolvedReference2, and a tree of guidelines. Scope changes come from
 * several places: user additions and removals, request summaries, reconciliation with analysis
 * results, and prompt references. Each change updates _auxiliaryScopes, rebuilds the filtered list
 * and summary texts, and notifies the session's scope editors. Most changes then call
 * RequestAnalysis, which builds a ScopedEditPlanner from the current scopes and queues it on
 * session.scopeAnalysis. A batch opened with BeginUpdateBatch merges the analysis requests made
 * while it is open into a single request when it is disposed. Prompt metrics passed to
 * SetPromptMetrics drive the primary annotation text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Linq;

using Dravidor.Core;
using Dravidor.Core.Tools;
using ObroVex.GUI.Models;
using ObroVex.Session;
using ObroVex.Settings;

using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;

using AIGuidelineReference = ObroVex.Augmentations.AIGuidelineSheet.AIGuidelineReference;
using RequestScopeSummary = ObroVex.Session.ScopedAIEditingRequest.RequestScopeSummary;
using EditedFile = ObroVex.Session.SavedAISession.EditedFile;

public partial class ContextScopeViewModel : NotifyPropertyChangedImpl, IReferenceSink
{
    readonly AIEditingEngine _engine;
    internal AiEditSession session;
    readonly EditCursor _cursor;
    GuidelineTree guidelines;
    string _sessionId;
    string _promptSourceText;
    ErrorDetails _promptMetrics;
    string m_PrimaryScopeAnnotationText;
    /// <summary>
    /// Non-null only while a batch from BeginUpdateBatch is open; during that time RequestAnalysis
    /// records requests in it instead of running them.
    /// </summary>
    UpdateBatch _updateBatch;
    bool _showAutoReferences;
    string m_displayShowAutoReferencesText;
    AuxiliaryScopeItem[] m_FilteredAuxiliaryScopes;
    AuxiliaryScopeItem m_SelectedAuxiliaryScope;
    PrimaryScopeEditor primaryScopeEditor;
    EditingScopeItem m_SelectedEditingScope;
    EditingScopeItem[] m_editingScopes;
    string m_ExtraContextSummary = "";
    /// <summary>
    /// Each key holds at most one scope item; when a new scope arrives under a key already in use,
    /// IsStronger decides whether it replaces the existing one.
    /// </summary>
    Dictionary<ResolvedReference2, AuxiliaryScopeItem.SemanticScope> _auxiliaryScopes = new Dictionary<ResolvedReference2, AuxiliaryScopeItem.SemanticScope>();

    /// <summary>
    /// InitializeGuidelines must run after _engine and _sessionId are set, because it builds the
    /// GuidelineTree from them; guidelines is still null at that point, so no earlier overrides
    /// carry over.
    /// </summary>
    internal ContextScopeViewModel(AIEditingEngine engine, AiEditSession session, EditCursor cursor, AiEditSession2 sessionInfo)
    {
        _engine = engine;
        _sessionId = sessionInfo.sessionId;
        this.session = session;
        _cursor = cursor;

        InitializeGuidelines();
    }
    public string ExtraContextSummary
    {
        get => m_ExtraContextSummary;
        private set
        {
            m_ExtraContextSummary = value;
            OnPropertyChanged(nameof(ExtraContextSummary));
        }
    }

    public ObservableTree<SnippetTreeViewModel.SnippetTreeNode> GuidelineTree => guidelines.Tree;
    /// <summary>
    /// True when no guideline tree exists yet or the tree has no leaves.
    /// </summary>
    public bool GuidelineListEmpty => guidelines?.HasLeaves() != true;

    public string PromptSourceText
    {
        get => _promptSourceText;
        private set
        {
            _promptSourceText = value;
        }
    }

    public ErrorDetails PromptMetrics
    {
        get => _promptMetrics;
        private set
        {
            _promptMetrics = value;
            OnPropertyChanged(nameof(PromptMetrics));
            // UpdateDerivedTexts reads TotalSizeText from the new value, so callers must pass a
            // non-null value.
            UpdateDerivedTexts();
        }
    }

    public string PrimaryScopeAnnotationText
    {
        get => m_PrimaryScopeAnnotationText;
        private set
        {
            m_PrimaryScopeAnnotationText = value;
            OnPropertyChanged(nameof(PrimaryScopeAnnotationText));

            // Any change to the annotation refreshes every scope editor of the session, so their
            // views show the new text.
            foreach (var tracker in session.ScopeEditors)
                tracker.RefreshViews();
        }
    }

    /// <summary>
    /// Builds the primary annotation from the number of auxiliary scopes, the prompt size text and
    /// the step. For example, with 2 auxiliary scopes, a size text of "1,200 tokens" and
    /// CurrentStepIndex 1, the result is "Primary item in the context window (+" plus Pluralizer's
    /// text for 2 "additional item", then "). 1,200 tokens. Ready for step 2." Step index 0 adds no
    /// step text, and an empty size text adds nothing.
    /// </summary>
    void UpdateDerivedTexts()
    {
        string scopeAnn = "";
        int numSet = AuxiliaryScopes.Count(x => x != null);

        if (numSet > 0)
            scopeAnn += " (+" + Pluralizer.Pluralize(numSet, "additional item", Pluralizer.CountFormat.Default) + ")";

        string promptDetails = PromptMetrics.TotalSizeText;
        if (!string.IsNullOrEmpty(promptDetails))
            promptDetails = " " + promptDetails + ".";

        if (session.CurrentStepIndex > 0)
            promptDetails += $" Ready for step {session.CurrentStepIndex + 1}.";

        PrimaryScopeAnnotationText = $"Primary item in the context window{scopeAnn}.{promptDetails}";

        foreach (var tracker in session.ScopeEditors)
            tracker.RefreshViews();
    }
    /// <summary>
    /// PromptMetrics is set first, and setting it recomputes the annotation; PromptSourceText is
    /// then stored without raising a change notification.
    /// </summary>
    public void SetPromptMetrics(ErrorDetails stats, string promptSourceText)
    {
        PromptMetrics = stats;
        PromptSourceText = promptSourceText;
    }

    #region Auxiliary scopes

    /// <summary>
    /// The hint is visible only while there are no auxiliary scopes; UpdateFilteredScopes raises
    /// the change notification for it.
    /// </summary>
    public bool ShowAuxiliaryScopeHint => _auxiliaryScopes.Count == 0;

    public IEnumerable<AuxiliaryScopeItem.SemanticScope> AuxiliaryScopes
    {
        get { return _auxiliaryScopes.Values; }
    }

    /// <summary>
    /// Builds one EditingScopeItem per item. It selects the item whose sourceReference equals
    /// selectedReference, or else the last item. Passing notify false means no analysis is
    /// requested here. A null array leaves the current scopes unchanged, and an empty array selects
    /// nothing.
    /// </summary>
    internal void SelectEditingScope(DocumentContextItem[] items, DocumentContextItem selectedReference)
    {
        if (items != null)
        {
            EditingScopes = items.ArraySelect(x => new EditingScopeItem(this, x));
            var selected = EditingScopes?.FirstOrDefault(x => x.sourceReference == selectedReference)
                ?? EditingScopes?.LastOrDefault();
            UpdateSelectedPrimaryScopeConfigurator(selected, false);
        }
    }

    /// <summary>
    /// Merges freshly computed reference sets into the auxiliary scopes, and mutates the three
    /// dictionaries passed in. In the first loop, scopes of any other origin (user-added, for
    /// example) claim their keys: those keys are removed from the deterministic and AI-created
    /// sets, and the scope's node is refreshed from nodes, becoming null if absent. Changes to any
    /// category refresh the filtered list and request a new analysis through the session's request
    /// context.
    /// </summary>
    internal void ReconcileAuxiliaryScopes(Dictionary<ResolvedReference2, RootedSemanticOutlineNode> nodes,
        Dictionary<ResolvedReference2, ScopeNodePair> deterministicReferences,
        Dictionary<ResolvedReference2, ScopeNodePair> aiCreatedSymbols,
        Dictionary<ResolvedReference2, ScopeNodePair> actionableReferences)
    {
        foreach (var scope in _auxiliaryScopes.Values.OfType<AuxiliaryScopeItem.SemanticScope>())
        {
            if (scope.Origin is PersistentScopeOrigin.DeterministicReference)
                continue;
            // When actionableReferences is null, scopes of actionable origin are handled like user
            // scopes: they keep their keys and get their node refreshed.
            if (scope.Origin is PersistentScopeOrigin.ActionableReference && actionableReferences != null)
                continue;

            var key = scope.Key;
            deterministicReferences.Remove(key);
            aiCreatedSymbols.Remove(key);
            scope.SetNode(nodes.GetOrDefault(key));
        }

        // An AI-created symbol wins over a deterministic reference that has the same key.
        foreach (var kv in aiCreatedSymbols)
            deterministicReferences.Remove(kv.Key);

        // Deterministic references are passed with keepOtherCurrentItems false, so current-step
        // deterministic scopes missing from the new set are dropped. AI-created symbols and
        // actionable references keep their existing current-step items.
        bool referencesChanged = UpdateScopesAndNodeStatusIfChanged(typeof(PersistentScopeOrigin.DeterministicReference), deterministicReferences, false);
        bool symbolsChanged = UpdateScopesAndNodeStatusIfChanged(typeof(PersistentScopeOrigin.AICreatedSymbol), aiCreatedSymbols, true);
        bool actionableChanged = false;
        if (actionableReferences != null)
            actionableChanged = UpdateScopesAndNodeStatusIfChanged(typeof(PersistentScopeOrigin.ActionableReference), actionableReferences, true);

        if (referencesChanged || symbolsChanged || actionableChanged)
        {
            UpdateFilteredScopes();
            // This goes through session.RequestContext, not through this class's RequestAnalysis,
            // so an open UpdateBatch does not defer it.
            session.RequestContext.RequestAnalysis(false, null, new SymbolLookup2.Placeholder());
        }

        UpdateExtraContext();
    }

    /// <summary>
    /// A null scope is broadcast to every scope editor. A semantic scope that has an outline item
    /// goes only to editors whose document path equals its Document. Any other scope notifies no
    /// editor, but the derived texts are recomputed in every case.
    /// </summary>
    internal void NotifyScopeChanged(AuxiliaryScopeItem scope, JobState state)
    {
        if (scope == null)
        {
            foreach (var tracker in session.ScopeEditors)
                tracker.OnScopeItemChanged(scope, state);
        }
        else if (scope is AuxiliaryScopeItem.SemanticScope aux && aux.OutlineItem != null)
        {
            foreach (var tracker in session.ScopeEditors)
                if (tracker.documentView.DocumentPath == aux.Document)
                    tracker.OnScopeItemChanged(scope, state);
        }

        UpdateDerivedTexts();
    }

    /// <returns>True if the state has changed and the prompt must be reloaded</returns>
    private bool UpdateScopesAndNodeStatusIfChanged(Type scopeStateType, Dictionary<ResolvedReference2, ScopeNodePair> presentScopesToBecomeOutlines, bool keepOtherCurrentItems = false)
    {
        // Only existing scopes whose origin is of scopeStateType, or a subtype of it, take part.
        // Each such scope is handled in one of three ways. A scope from another step has its key
        // removed from the incoming set, so it is left as is. A scope whose key is in the incoming
        // set gets the incoming node, and the key is consumed. Any other scope is removed unless
        // keepOtherCurrentItems is set. The loop walks a snapshot because it removes entries from
        // _auxiliaryScopes.
        bool wasChanged = false;
        foreach (var node in _auxiliaryScopes.Values.OfType<AuxiliaryScopeItem.SemanticScope>().ToArray())
        {
            if (node.Origin != null && scopeStateType.IsAssignableFrom(node.Origin.GetType()))
            {
                if (node.StepIndex != session.CurrentStepIndex)
                    presentScopesToBecomeOutlines.Remove(node.Key);
                else if (presentScopesToBecomeOutlines.TryGetValue(node.Key, out var pair))
                {
                    node.SetNode(pair.Node);
                    presentScopesToBecomeOutlines.Remove(node.Key);
                }
                else if (!keepOtherCurrentItems)
                {
                    OnAuxiliaryScopeRemoving(node.Key);
                    _auxiliaryScopes.Remove(node.Key);
                    NotifyScopeChanged(node, JobState.Running);
                    wasChanged = true;
                }
            }
        }

        // Incoming entries left over become new items, unless an existing item under the same key
        // has an origin at least as strong. The method reports a change whenever any entries are
        // left over, even if all of them are skipped.
        if (presentScopesToBecomeOutlines.Count > 0)
        {
            wasChanged = true;
            foreach (var kv in presentScopesToBecomeOutlines)
            {
                var newItem = new AuxiliaryScopeItem.SemanticScope(this, kv.Value.Scope, kv.Value.Node);
                if (_auxiliaryScopes.TryGetValue(kv.Key, out var existing) && !IsStronger(kv.Value.Scope.Origin, existing.Origin))
                    continue;

                _auxiliaryScopes[kv.Key] = newItem;
                NotifyScopeChanged(newItem, JobState.Pending);
            }
        }
        return wasChanged;
    }

    /// <summary>
    /// A null origin counts as strength 100, and the comparison is strict. For example, 50 against
    /// a null origin gives false, and equal strengths keep the existing item.
    /// </summary>
    private static bool IsStronger(PersistentScopeOrigin origin, PersistentScopeOrigin other)
    {
        int strength = origin != null ? origin.Strength : 100;
        int otherStrength = other != null ? other.Strength : 100;
        return strength > otherStrength;
    }

    /// <summary>
    /// Called before every removal; before _auxiliaryScopes.Clear it is called with the default
    /// key.
    /// </summary>
    private void OnAuxiliaryScopeRemoving(ResolvedReference2 key)
    {
    }

    /// <summary>
    /// Reuses the SearchOptions bits as flags. A clear MatchCase bit replaces the primary scope
    /// with summary.PrimaryScope. A clear WholeWord bit rebuilds the auxiliary scopes from
    /// SecondaryScopes, with no nodes yet. Analysis runs if either part was replaced or the step
    /// carries edited files, and it is a full refresh only when the primary scope was replaced.
    /// </summary>
    public void ApplyRequestSummary(RequestScopeSummary summary, SearchOptions options, StepWrapper step = default)
    {
        bool changed = false;
        // A default step has no Step, so editedFiles is null.
        EditedFile[] editedFiles = step.Step?.EditedFiles;

        if ((options & SearchOptions.MatchCase) == 0)
        {
            EditingScopes = new[] { new EditingScopeItem(this, summary.PrimaryScope) };
            UpdateSelectedPrimaryScopeConfigurator(EditingScopes[0], false);
            changed = true;
        }

        if ((options & SearchOptions.WholeWord) == 0)
        {
            OnAuxiliaryScopeRemoving(default);
            _auxiliaryScopes.Clear();
            foreach (var scope in summary.SecondaryScopes ?? new PersistentScope[0])
                _auxiliaryScopes[scope.ComputeKey()] = new AuxiliaryScopeItem.SemanticScope(this, scope, null);
            changed = true;
            UpdateFilteredScopes();
        }

        if (changed || !editedFiles.IsNullOrEmpty())
            RequestAnalysis((options & SearchOptions.MatchCase) == 0, editedFiles, null);
    }

    /// <summary>
    /// Intended for a using block. Opening a second batch replaces the first, and the first batch's
    /// Dispose then issues nothing.
    /// </summary>
    internal IDisposable BeginUpdateBatch() => new UpdateBatch(this);

    public void RequestAnalysis(SymbolLookup2.LocationSet locations) => RequestAnalysis(false, null, locations);

    /// <summary>
    /// Shows "Analyzing dependencies..." and queues a planner. The planner gets the selected scope
    /// with the current primary quoting mode and a snapshot array of the auxiliary scopes. A full
    /// refresh is forced while no editing scopes exist yet. Any exception thrown while building or
    /// queuing the planner becomes the annotation text.
    /// </summary>
    internal void RequestAnalysis(bool fullRefresh = false, EditedFile[] editedFiles = null, SymbolLookup2 lookup = null)
    {
        if (_updateBatch?.DeferAnalysis(fullRefresh, editedFiles) ?? false)
            return;

        UpdateExtraContext();
        PrimaryScopeAnnotationText = "Analyzing dependencies...";
        try
        {
            var planner = new ScopedEditPlanner(session,
                m_SelectedEditingScope?.GetScopeForEditing() ?? default,
                _auxiliaryScopes.Values.OfType<AuxiliaryScopeItem.SemanticScope>().ToArray(),
                _cursor,
                fullRefresh || m_editingScopes == null,
                editedFiles,
                lookup);
            session.scopeAnalysis.Enqueue(planner);
        }
        catch (Exception ex)
        {
            PrimaryScopeAnnotationText = ex.Message;
        }
    }

    /// <summary>
    /// For example, 3 auxiliary scopes and 2 enabled guidelines give "+" followed by Pluralizer's
    /// texts for 3 "symbol" and 2 "guideline", joined by "; ". With neither, the summary is empty.
    /// </summary>
    void UpdateExtraContext()
    {
        int guidelineCount = guidelines?.CountEnabled() ?? 0;
        int symbolCount = _auxiliaryScopes.Count;

        var parts = new List<string>();
        if (symbolCount > 0)
            parts.Add(Pluralizer.Pluralize(symbolCount, "symbol", Pluralizer.CountFormat.Default));
        if (guidelineCount > 0)
            parts.Add(Pluralizer.Pluralize(guidelineCount, "guideline", Pluralizer.CountFormat.Default));

        if (parts.Count > 0)
        {
            ExtraContextSummary = "+" + string.Join("; ", parts.ToArray());
            return;
        }

        ExtraContextSummary = "";
    }

    /// <summary>
    /// A reference matching the selected primary scope's key is ignored. For a key already present,
    /// only the quoting mode changes and no analysis is requested. A new key adds an item, marks it
    /// pending and requests analysis.
    /// </summary>
    public void AddScopeFromReference(DocumentContextItem reference, ReferencedNodeQuotingMode quotingMode)
    {
        var scope = reference.ToPersistentScope(quotingMode, session.CurrentStepIndex);
        var key = scope.ComputeKey();

        if (key == m_SelectedEditingScope?.ScopeKey)
            return;

        if (_auxiliaryScopes.TryGetValue(key, out var existing))
        {
            existing.QuotingMode = quotingMode;
            UpdateFilteredScopes();
            return;
        }

        var item = new AuxiliaryScopeItem.SemanticScope(this, scope, reference.OutlineNode);
        _auxiliaryScopes[key] = item;
        UpdateFilteredScopes();
        NotifyScopeChanged(item, JobState.Pending);
        RequestAnalysis();
    }

    public void RemoveSelectedScope()
    {
        var scope = SelectedAuxiliaryScope;
        if (scope == null)
            return;
        RemoveScope(scope);
    }

    public AuxiliaryScopeItem.SemanticScope FindScopeItem(ResolvedReference2 key) => _auxiliaryScopes.GetOrDefault(key);

    /// <summary>
    /// Throws before changing anything when the scope cannot be removed; otherwise removes it by
    /// the key computed from its scope and requests analysis.
    /// </summary>
    public void RemoveScope(AuxiliaryScopeItem scope)
    {
        var key = scope.GetScope().ComputeKey();
        if (!scope.CanBeRemoved)
            throw new InvalidOperationException(scope.Name + " was added at an earlier step and cannot be removed now.");

        OnAuxiliaryScopeRemoving(key);
        _auxiliaryScopes.Remove(key);
        NotifyScopeChanged(scope, JobState.Running);
        UpdateFilteredScopes();
        RequestAnalysis();
    }

    /// <summary>
    /// Deterministic references count as auto-discovered. When ShowAutoReferences is on, they are
    /// listed after the other scopes; when it is off, they are hidden. The toggle text is null when
    /// there are none.
    /// </summary>
    private void UpdateFilteredScopes()
    {
        IEnumerable<AuxiliaryScopeItem.SemanticScope> scopes = _auxiliaryScopes.Values;
        int autoReferenceCount = scopes.Count(x => x.IsDeterministicReference);

        if (ShowAutoReferences)
            scopes = scopes.Where(x => !x.IsDeterministicReference).Concat(scopes.Where(x => x.IsDeterministicReference));
        else
            scopes = scopes.Where(x => !x.IsDeterministicReference);

        FilteredAuxiliaryScopes = scopes.ToArray();

        if (autoReferenceCount < 1)
            AutoReferencesText = null;
        else
            AutoReferencesText = $"Show auto-discovered references ({autoReferenceCount})";

        OnPropertyChanged(nameof(ShowAuxiliaryScopeHint));
    }

    public bool ShowAutoReferences
    {
        get => _showAutoReferences;
        set
        {
            _showAutoReferences = value;
            OnPropertyChanged(nameof(ShowAutoReferences));
            UpdateFilteredScopes();
        }
    }

    public string AutoReferencesText
    {
        get => m_displayShowAutoReferencesText;
        private set
        {
            m_displayShowAutoReferencesText = value;
            OnPropertyChanged(nameof(AutoReferencesText));
        }
    }

    public AuxiliaryScopeItem[] FilteredAuxiliaryScopes
    {
        get => m_FilteredAuxiliaryScopes;
        private set
        {
            m_FilteredAuxiliaryScopes = value;
            OnPropertyChanged(nameof(FilteredAuxiliaryScopes));
        }
    }

    public AuxiliaryScopeItem SelectedAuxiliaryScope
    {
        get => m_SelectedAuxiliaryScope;
        set
        {
            m_SelectedAuxiliaryScope = value;
            OnPropertyChanged(nameof(SelectedAuxiliaryScope));
        }
    }

    public bool HasAuxiliaryScopes => _auxiliaryScopes.Any();

    internal void ResetScopes()
    {
        // The MatchCase flag keeps the primary scope, while the clear WholeWord bit rebuilds the
        // auxiliary scopes from the default summary's SecondaryScopes.
        ApplyRequestSummary(default, SearchOptions.MatchCase, default);
        UpdateFilteredScopes();
    }

    #endregion

    #region Whole direct scope of editing

    public IReferenceScopeOptions ScopeEditor => primaryScopeEditor?.ScopeEditor;

    public EditingScopeItem SelectedEditingScope
    {
        get => m_SelectedEditingScope;
        set => UpdateSelectedPrimaryScopeConfigurator(value, true);
    }

    /// <summary>
    /// Each call creates a new PrimaryScopeEditor with the stored PrimaryScopeParameters,
    /// discarding any edits held by the previous editor. If the new primary key also names an
    /// auxiliary scope, that scope is notified as running but stays in the dictionary. Only user
    /// selection, where notify is true and the value is non-null, requests analysis.
    /// </summary>
    private void UpdateSelectedPrimaryScopeConfigurator(EditingScopeItem value, bool notify)
    {
        m_SelectedEditingScope = value;
        var reference = value?.sourceReference;
        if (reference != null)
            primaryScopeEditor = new PrimaryScopeEditor(this, reference, new ReferencedNodeQuotingMode.Full { Parameters = PrimaryScopeParameters });
        else
            primaryScopeEditor = null;

        OnPropertyChanged(nameof(SelectedEditingScope));

        // A null selection looks up the default key.
        if (_auxiliaryScopes.TryGetValue(value?.ScopeKey ?? default, out var item))
        {
            NotifyScopeChanged(item, JobState.Running);
            UpdateFilteredScopes();
        }

        OnPropertyChanged("PrimaryScopeConfigurator");
        if (notify && value != null)
        {
            UpdateFilteredScopes();
            RequestAnalysis();
        }
    }

    #endregion

    #region Primary scope / prompt scopes flags

    /// <summary>
    /// List of nodes to use as primary scope
    /// </summary>
    public EditingScopeItem[] EditingScopes
    {
        get => m_editingScopes;
        private set
        {
            m_editingScopes = value;
            OnPropertyChanged(nameof(EditingScopes));
        }
    }

    public bool IsInitialStep => session.CurrentStepIndex == 0;

    public void HandleStepChanges(Capabilities changes)
    {
        // IsInitialStep is re-announced only when the Admin bit is set in the changes.
        if ((changes & Capabilities.Admin) != 0)
            OnPropertyChanged(nameof(IsInitialStep));
    }

    #endregion

    #region Guidelines

    public void SetGuidelines(AIGuidelineReference[] gl) => guidelines?.ApplyOverrides(gl);

    public AIGuidelineReference[] GetGuidelines()
    {
        return guidelines?.GetEnabledReferences();
    }

    /// <summary>
    /// Carries the enabled guidelines of the previous tree, if any, over to the new tree, and
    /// requests analysis whenever the new tree raises Changed2.
    /// </summary>
    public void InitializeGuidelines()
    {
        var currentGuidelines = GetGuidelines();
        guidelines = new GuidelineTree(_engine, _sessionId, true);
        guidelines.Changed2 += OnGuidelinesChanged;

        if (currentGuidelines != null)
            guidelines.ApplyOverrides(currentGuidelines);
        OnPropertyChanged(nameof(GuidelineTree));
        OnPropertyChanged(nameof(GuidelineListEmpty));
    }

    private void OnGuidelinesChanged(object sender, EventArgs e)
    {
        // Ignores events from any tree other than the current one.
        if (sender == guidelines)
            RequestAnalysis();
    }

    #endregion

    #region References

    /// <summary>
    /// Treats the references as prompt-tag scopes of the current step, keyed by ComputeKey. Because
    /// keepOtherCurrentItems is false, current-step prompt-tag scopes missing from the list are
    /// removed.
    /// </summary>
    public void AddReferences(PromptBasedReference[] references)
    {
        var scopes = references.EnsureNotNull()
            .Select(ToPersistentScope)
            .ToOverridingDictionary(x => x.ComputeKey(), x => new ScopeNodePair(x, null), null);

        if (UpdateScopesAndNodeStatusIfChanged(typeof(PersistentScopeOrigin.PromptTag), scopes, false))
        {
            UpdateFilteredScopes();
            RequestAnalysis();
        }
    }

    public bool TrySelectScope(ResolvedReference2 key)
    {
        if (_auxiliaryScopes.TryGetValue(key, out var scope))
        {
            scope.Select(session.host.IdeHost);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without a primary editor, this falls back to Full mode with the stored parameters.
    /// </summary>
    public ReferencedNodeQuotingMode PrimaryScopeQuotingMode
        => primaryScopeEditor?.QuotingMode ?? new ReferencedNodeQuotingMode.Full { Parameters = PrimaryScopeParameters };

    public FullQuotingModeParameters PrimaryScopeParameters
    {
        get => _engine.ProjectInfoProvider.store.Value.PrimaryScopeParameters;
        // The store is marked unsaved before the new parameters are written to it.
        set => _engine.ProjectInfoProvider.store.MarkUnsaved().PrimaryScopeParameters = value;
    }

    private PersistentScope ToPersistentScope(PromptBasedReference reference) => reference.ToPersistentScope(session.CurrentStepIndex);

    #endregion

    /// <summary>
    /// Pairs a scope with an optional outline node. Equality and the hash both compare the two
    /// fields with the default comparers, so pairs that are equal have the same hash.
    /// </summary>
    public struct ScopeNodePair : IEquatable<ScopeNodePair>
    {
        private PersistentScope _scope;
        private RootedSemanticOutlineNode _node;

        public ScopeNodePair(PersistentScope scope, RootedSemanticOutlineNode node)
        {
            _scope = scope;
            _node = node;
        }

        public PersistentScope Scope
        {
            get => _scope;
            set => _scope = value;
        }

        public RootedSemanticOutlineNode Node
        {
            get => _node;
            set => _node = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("ScopeWithOptionalNode { Scope = ");
            builder.Append(Scope.ToString());
            builder.Append(", Node = ");
            builder.Append(Node);
            builder.Append(" }");
            return builder.ToString();
        }

        public static bool operator !=(ScopeNodePair left, ScopeNodePair right) => !(left == right);

        public static bool operator ==(ScopeNodePair left, ScopeNodePair right) => left.Equals(right);

        public override int GetHashCode()
        {
            return EqualityComparer<PersistentScope>.Default.GetHashCode(_scope) * -1521134295
                + EqualityComparer<RootedSemanticOutlineNode>.Default.GetHashCode(_node);
        }

        public override bool Equals(object obj) => obj is ScopeNodePair other && Equals(other);

        public bool Equals(ScopeNodePair other)
        {
            return EqualityComparer<PersistentScope>.Default.Equals(_scope, other._scope)
                && EqualityComparer<RootedSemanticOutlineNode>.Default.Equals(_node, other._node);
        }

        public void Deconstruct(out PersistentScope scope, out RootedSemanticOutlineNode node)
        {
            scope = Scope;
            node = Node;
        }
    }

    /// <summary>
    /// Collects analysis requests while it is installed on its owner: fullRefresh flags are OR-ed
    /// together and edited files are appended in order.
    /// </summary>
    private class UpdateBatch : IDisposable
    {
        private ContextScopeViewModel _owner;
        private bool _fullRefresh;
        private List<EditedFile> _editedFiles;
        private bool _analysisRequested;

        public UpdateBatch(ContextScopeViewModel owner)
        {
            _owner = owner;
            owner._updateBatch = this;
        }

        public void Dispose()
        {
            // Only the batch still installed issues the merged request, and only if something
            // asked for analysis while it was open.
            if (_owner._updateBatch == this)
            {
                _owner._updateBatch = null;
                if (_analysisRequested)
                    _owner.RequestAnalysis(_fullRefresh, _editedFiles?.ToArray(), null);
            }
        }

        /// <summary>
        /// Always returns true, so RequestAnalysis returns without running while a batch is open.
        /// </summary>
        public bool DeferAnalysis(bool fullRefresh, EditedFile[] editedFiles)
        {
            _fullRefresh |= fullRefresh;
            if (!editedFiles.IsNullOrEmpty())
                (_editedFiles ?? (_editedFiles = new List<EditedFile>())).AddRange(editedFiles);
            _analysisRequested = true;
            return true;
        }
    }

    public partial class PrimaryScopeEditor
    {
        private readonly ContextScopeViewModel _owner;
        private ReferencedNodeQuotingMode _quotingMode;
        private ConfiguratorFactoryBase _factory;
        private bool _modeChanged;
        private IReferenceScopeOptions _scopeEditor;

        /// <summary>
        /// With AI enabled, the factory comes from the session regardless of the reference.
        /// Otherwise it comes from the reference's outline node and may be null, which leaves
        /// ScopeEditor null.
        /// </summary>
        public PrimaryScopeEditor(ContextScopeViewModel owner, DocumentContextItem reference, ReferencedNodeQuotingMode quotingMode)
        {
            _owner = owner;
            _quotingMode = quotingMode;
            if (owner.session.IsAiEnabled)
            {
                _factory = new ScopeConfiguratorFactory(owner.session);
                return;
            }

            _factory = reference?.OutlineNode?.CreateScopeEditor();
        }

        /// <summary>
        /// After the editor has raised any property change, the mode is read back from it on each
        /// access; the last known mode is kept when the editor returns null.
        /// </summary>
        public ReferencedNodeQuotingMode QuotingMode
        {
            get
            {
                if (_modeChanged && _scopeEditor != null)
                    _quotingMode = _scopeEditor.GetQuotingMode() ?? _quotingMode;
                return _quotingMode;
            }
        }

        public IReferenceScopeOptions ScopeEditor => _scopeEditor ?? (_scopeEditor = CreateScopeEditor());

        /// <summary>
        /// The factory's editor of the quoting mode (none without a factory); its changes mark the
        /// mode changed and ask for a new analysis.
        /// </summary>
        private IReferenceScopeOptions CreateScopeEditor()
        {
            var editor = _factory?.CreateConfigurator(_quotingMode, false);
            if (editor is INotifyPropertyChanged notifier)
                notifier.PropertyChanged += OnScopeEditorPropertyChanged;
            return editor;
        }

        private void OnScopeEditorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _modeChanged = true;
            _owner.RequestAnalysis();
        }
    }

    /// <summary>
    /// One selectable primary scope. Its Icon is a warning when the item was built from a bare
    /// PersistentScope rather than a document reference.
    /// </summary>
    public class EditingScopeItem : NotifyPropertyChangedImpl
    {
        ContextScopeViewModel _owner;
        readonly PersistentScope _scope;
        public readonly DocumentContextItem sourceReference;

        public VisitableNodeReference Node => _scope.Node;

        /// <summary>
        /// Shows "Loading..." when the scope's text is null.
        /// </summary>
        public string Name => _scope.ToString() ?? "Loading...";

        public object Icon
        {
            get
            {
                if (sourceReference != null)
                    return (sourceReference.OutlineNode?.Icon) ?? GeneralizedSymbolType.Unknown;
                return StatusReportType.Warning;
            }
        }

        public string SizeHint => null;

        public EditingScopeItem(ContextScopeViewModel owner, PersistentScope scope)
        {
            _owner = owner;
            _scope = scope;
        }

        public EditingScopeItem(ContextScopeViewModel owner, DocumentContextItem reference)
        {
            _owner = owner;
            // Items built from a reference use a null quoting mode and step 0.
            _scope = reference.ToPersistentScope(null, 0);
            sourceReference = reference;
        }

        public ResolvedReference2 ScopeKey => _scope.ComputeKey();

        /// <summary>
        /// Applies the owner's current primary quoting mode to the scope before it is handed to the
        /// planner.
        /// </summary>
        public PersistentScope GetScopeForEditing()
        {
            var scope = _scope;
            scope.Mode = _owner.PrimaryScopeQuotingMode;
            return scope;
        }
    }
}
