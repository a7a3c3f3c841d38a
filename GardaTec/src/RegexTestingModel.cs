/*
 * Backs an editor for a sheet of regular-expression rules arranged as a tree of groups, fixed rule
 * sets and rules. It also tests the selected rule against lines typed into a shared text buffer.
 * The constructor turns the sheet's items into tree nodes and keys its schemas by ID, and
 * BuildSheet turns the nodes back into a sheet. Selecting a node swaps the buffer's text in and
 * out of that node's stored test lines, and MarkDirty sets the unsaved flag and reruns
 * UpdateParsedTree, which fills ParsedMessageTree with one row per matching line, unless a
 * BeginUpdateMappings scope batches the rerun. AIEditViewModel runs a background regex generator
 * for the selected rule and feeds its result into the rule's step history.
 */
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using ObroVex.GUI.Models;
using ObroVex.GUI.RegexEditor;
using ObroVex.GUI.ToolWindows;
using DravidorDevTools.RegularExpressions;
using DravidorDevTools.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Editor.Coordinates;

public partial class RegexTestingModel : NotifyPropertyChangedImpl
{
    readonly TreeControl<RegexTreeNode> tree = new TreeControl<RegexTreeNode>();
    public TreeControl<RegexTreeNode> Tree => tree;

    /// <summary>
    /// Wraps each sheet item in the matching node kind and appends it to dst with the given parent;
    /// items matching none of the three types are skipped. GroupNode and FixedSetNode constructors
    /// call back here for their own children, so the whole subtree is built recursively.
    /// </summary>
    void AddModelsTo(RegularExpressionSheet.Item[] modelsToConvert, IList<RegexTreeNode> dst, RegexTreeNode parent = null)
    {
        foreach (var model in modelsToConvert.EnsureNotNull())
        {
            if (model is RegularExpressionSheet.RuleGroup group)
                dst.Add(new GroupNode(this, group, parent));
            else if (model is RegularExpressionSheet.FixedRuleSet set)
                dst.Add(new FixedSetNode(this, set, parent));
            else if(model is RegularExpressionSheet.Rule rule)
                dst.Add(new RuleNode(this, rule, parent));
        }
    }

    /// <summary>
    /// Converts each node through its own ToSheetItem, keeping the order of src, so a GroupNode
    /// recurses into its children from here.
    /// </summary>
    public RegularExpressionSheet.Item[] ToSheetItems(IList<RegexTreeNode> src)
    {
        List<RegularExpressionSheet.Item> dst = new List<RegularExpressionSheet.Item>();
        foreach (var v in src)
            dst.Add(v.ToSheetItem());
        return dst.ToArray().NullIfEmpty();
    }

    /// <summary>
    /// Holds the test lines on screen. They belong to whichever node GetEffectiveParent picks for
    /// the selection, and are copied back into that node's TestLines2 when the selection changes or
    /// a sheet is built.
    /// </summary>
    readonly TextBuffer _Buffer;
    readonly EditorDocument5 _TestLines;
    public DocumentCore TestLines => _TestLines;

    /// <summary>
    /// Doubles as the status line: UpdateParsedTree writes either a match count or the message of
    /// the exception that stopped matching.
    /// </summary>
    private string _TestSummary = "View regex matches";
    public string TestSummary
    {
        get { return _TestSummary; }
        private set
        { 
            _TestSummary = value;
            OnPropertyChanged(nameof(TestSummary)); 
        }
    }

    /// <summary>
    /// Match rows for the selected rule, cleared and rebuilt on each UpdateParsedTree run.
    /// </summary>
    readonly TreeControl<MatchLine> _ParsedMessageTree = new TreeControl<MatchLine>();
    public TreeControl<MatchLine> ParsedMessageTree => _ParsedMessageTree;
    public AIEditViewModel AIEditModel { get; }

    /// <summary>
    /// Schemas keyed by ID, with a null ID stored under the empty string; RuleNode looks its schema
    /// up here by SchemaID and AddConfiguredRulesTo scans the keys by prefix.
    /// </summary>
    private readonly Dictionary<string, RegularExpressionSchema> _Schemas;
    private readonly AIEditingEngine _Engine;

    /// <summary>
    /// _Schemas must be filled before AddModelsTo, because each RuleNode constructor reads it to
    /// find its schema. The last loop refreshes the group slots of every rule under each root node.
    /// </summary>
    public RegexTestingModel(AIEditingEngine engine, RegularExpressionSheet prefill, IFocusAware host, string title)
    {
        _Schemas = prefill.Schemas.EnsureNotNull().ToOverridingDictionary(v => v.ID ?? "");
        _Engine = engine;
        _Title = title;
        AIEditModel = new AIEditViewModel(this);
        if (prefill.Items != null)
            AddModelsTo(prefill.Items, Tree.Nodes);

        _Buffer = new TextBuffer(null);
        _TestLines = new EditorDocument5(host, _Buffer, false, null, null);
        _Buffer.GetDocument().AddChangeHandler(OnBufferChanged, ChangeHandlerPriority.Late);
        ParsedMessageTree.SelectionChanged += ParsedMessageSelectionChanged;
        Tree.SelectionChanged += SelectedEntityChanged;

        foreach (var v in Tree.Nodes)
            v.UpdateMappingsRecursively();
    }

    /// <summary>
    /// Rules that sit directly under a FixedSetNode with a non-null FixedLayout share that set's
    /// test lines, so the set is returned for them; any other node, including the set itself, keeps
    /// its own lines. A null node gives null.
    /// </summary>
    private RegexTreeNode GetEffectiveParent(RegexTreeNode node)
    {
        var set = node?.Parent as FixedSetNode;
        if (set != null && set.FixedLayout != null)
            return set;
        return node;
    }

    bool _ShowTestLines;
    public bool ShowTestLines
    {
        get => _ShowTestLines;
        private set
        {
            _ShowTestLines = value;
            OnPropertyChanged(nameof(ShowTestLines));
        }
    }

    public RuleNode SelectedRegexNode => Tree.GetSelectedItem() as RuleNode;

    /// <summary>
    /// Hands the buffer from the old selection to the new one: the buffer text is saved into the
    /// old node's effective parent, then the new one's stored lines are joined with "\n" and
    /// replace the whole buffer (empty when it has none). The edit is tagged with
    /// UserAuthor.Instance so OnBufferChanged ignores it and the sheet is not marked unsaved.
    /// Matching reruns, and ShowTestLines is true, only when the new selection is a RuleNode.
    /// </summary>
    void SelectedEntityChanged(object sender, SelectionChangedArgs<RegexTreeNode, ISelectionContext> e)
    {
        OnPropertyChanged(nameof(SelectedRegexNode));
        var item = GetEffectiveParent(e.Old);
        if (item != null)
            item.TestLines2 = _Buffer.GetContents(false);
        var newItem = GetEffectiveParent(e.New);
        if (newItem != null)
            _Buffer.ApplyEdits(UserAuthor.Instance, new[] { TextEdit.FromText(string.Join("\n", newItem.TestLines2 ?? new string[0]), ReplaceMode.EntireBuffer) });

        AIEditModel.SelectedNode = e.New as RuleNode;
        if (e.New is RuleNode)
            UpdateParsedTree();

        ShowTestLines = e.New is RuleNode;
        AIEditModel.AreAIControlsVisible = false;   //A little inconvenient, but we don't want to commit AI prompts after selection change
    }

    /// <summary>
    /// Selecting a match row pushes that row's Match into its rule, which fills each group slot's
    /// LastKnownValue; clearing the selection does nothing.
    /// </summary>
    void ParsedMessageSelectionChanged(object sender, SelectionChangedArgs<MatchLine, ISelectionContext> e)
    {
        e.New?.Node.ApplyMatch(e.New?.Match);
    }

    /// <summary>
    /// Only edits not tagged with UserAuthor.Instance mark the sheet unsaved and rerun matching;
    /// the buffer replacements in SelectedEntityChanged and SendToAI are skipped.
    /// </summary>
    private void OnBufferChanged(DocumentModel sender, DocumentChangeEventArgs e)
    {
        if (e.Source != UserAuthor.Instance)
            MarkDirty();
    }

    /// <summary>
    /// Raised on each matching run that finds a schema on the selected rule, even when it is the
    /// same schema as before.
    /// </summary>
    public event Action<RegularExpressionSchema> SchemaSelected;

    public RegularExpressionSchema CurrentSchema { get; private set; }

    /// <summary>
    /// Runs the selected rule's expression over every non-empty buffer line. Any exception in the
    /// outer block, including the two thrown for a missing schema or expression, clears the rows
    /// and becomes TestSummary. The schema is published through CurrentSchema and SchemaSelected
    /// before the expression is checked, so a rule with a schema but no expression still announces
    /// it.
    /// </summary>
    void UpdateParsedTree()
    {
        var selectedRule = Tree.GetSelectedItem() as RuleNode;
        var referencedRule = selectedRule?.ToRule();
        // Blank lines are dropped here, so the indexes given to MatchLine and the total in the
        // summary count only non-empty lines; buffer lines "a", "", "b" give indexes 0 and 1 and a
        // total of 2.
        var lines = _Buffer.GetContents(false).Where(v => !string.IsNullOrEmpty(v)).Select(v => new TestLine { line = v }).ToArray();
        try
        {
            var schema = selectedRule?.schema;
            if (schema == null)
                throw new Exception("Missing regex schema");

            CurrentSchema = schema;
            SchemaSelected?.Invoke(schema);

            if (string.IsNullOrEmpty(referencedRule?.RegularExpression))
                throw new Exception("Missing regex");

            var r = referencedRule.CreateRegex();

            List<MatchLine> items = new List<MatchLine>();
            for (int i = 0; i < lines.Length; i++)
            {
                // A failure while matching one line skips that line only: it gets no row and is
                // not counted, and the other lines go on.
                try
                {
                    var m = r.Match(lines[i].line);
                    if (m.Success)
                    {
                        lines[i].results ??= new List<MatchValues>();
                        // Maps each field name to its position in schema.Fields, so a group's
                        // value lands in its field's column. With fields File, Line, Message and a
                        // mapping of group 2 to Line, m.Groups[2].Value goes into
                        // effectiveFields[1]; unmapped fields stay null and mappings naming an
                        // unknown field are skipped.
                        var mappings = Enumerable.Range(0, schema.Fields.Length).ToOverridingDictionary(a => schema.Fields[a].Name, a => a, null);
                        var effectiveFields = new string[schema.Fields.Length];
                        foreach (var map in referencedRule.Mappings.EnsureNotNull())
                        {
                            string matchValue = m.Groups[map.GroupIndex].Value;
                            if (mappings.TryGetValue(map.Field ?? "", out var index))
                                effectiveFields[index] = matchValue;
                        }

                        var values = new MatchValues { Values = effectiveFields };
                        lines[i].results.Add(values);
                        items.Add(new MatchLine(this, i, lines[i].line, selectedRule, values, m));
                    }
                }
                catch (Exception)
                {
                }
            }

            using(ParsedMessageTree.DeferUpdates(false))
            {
                ParsedMessageTree.Nodes.Clear();
                foreach (var v in items)
                    ParsedMessageTree.Nodes.Add(v);
            }

            // Three of five non-empty lines matching gives "3/5 lines match the regular
            // expression".
            TestSummary = $"{items.Count}/{lines.Length} lines match the regular expression";
        }
        catch (Exception ex)
        {
            ParsedMessageTree.Nodes.Clear();
            TestSummary = ex.Message;
        }
    }

    /// <summary>
    /// The setter raises UnsavedChanged on every assignment, even when the value does not change.
    /// </summary>
    bool _IsUnsaved;
    public bool IsUnsaved { get => _IsUnsaved;
        private set
        {
            _IsUnsaved = value;
            OnPropertyChanged(nameof(IsUnsaved));
            UnsavedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    readonly string _Title;
    public string Title => _Title;

    public event EventHandler UnsavedChanged;

    /// <summary>
    /// Nesting depth of BeginUpdateMappings scopes; while above zero, MarkDirty only sets the flag
    /// and the matching rerun waits for the outermost scope to end.
    /// </summary>
    int _MappingUpdateDepth;
    public void MarkDirty()
    {
        IsUnsaved = true;
        if (_MappingUpdateDepth == 0)
            UpdateParsedTree();
    }

    /// <summary>
    /// Opens a batching scope; disposing the returned object calls EndUpdateMappings. ApplyStep
    /// uses it so that setting the expression and every group slot, each of which calls MarkDirty,
    /// leads to one UpdateParsedTree at the end.
    /// </summary>
    private IDisposable BeginUpdateMappings()
    {
        _MappingUpdateDepth++;
        return new DisposeHelper(EndUpdateMappings);
    }

    /// <summary>
    /// The new node goes under the nearest GroupNode at or above the selection, or at the root when
    /// there is none, so nothing is added inside a rule or fixed set. Any kind other than Group or
    /// FixedSet creates a rule. The node is selected afterwards, which runs SelectedEntityChanged
    /// for it.
    /// </summary>
    public RegexTreeNode AddNode(NodeKind kind)
    {
        var parent = Tree.GetSelectedItem();
        while (parent != null && !(parent is GroupNode))
            parent = parent.Parent;

        using (Tree.DeferUpdates(false))
        {
            RegexTreeNode newItem;
            if (kind == NodeKind.Group)
                newItem = new GroupNode(this, new RegularExpressionSheet.RuleGroup { Name = "New Group" }, parent);
            else if (kind == NodeKind.FixedSet)
            {
                // A new fixed set starts with layout "MultiLineMessage" and one rule for each
                // schema whose ID starts with "MultiLineMessage.".
                var model = new RegularExpressionSheet.FixedRuleSet() { Name = "New Set", FixedLayout = "MultiLineMessage" };
                AddConfiguredRulesTo(model);
                newItem = new FixedSetNode(this, model, parent);
            }
            else
                newItem = new RuleNode(this, new RegularExpressionSheet.Rule { Name = "New Regex", SchemaID = "BuildMessage" }, parent);

            // Fills the empty group slots for every rule in the new node before it is shown.
            newItem.UpdateMappingsRecursively();
            MarkDirty();
            (((ChildCollectionAccess<RegexTreeNode, TextHighlightKind>)parent)?.GetChildren() ?? Tree.Nodes).Add(newItem);
            newItem.SetNodeState(NodeState.Default);
            Tree.Select(newItem);
            return newItem;
        }
    }

    /// <summary>
    /// Schemas "MultiLineMessage.Header" and "MultiLineMessage.Body" give two rules named by their
    /// schema titles with those SchemaIDs; a null FixedLayout makes the prefix just ".".
    /// </summary>
    private void AddConfiguredRulesTo(RegularExpressionSheet.FixedRuleSet model)
    {
        var prefix = model.FixedLayout + ".";
        model.Rules = _Schemas.Where(a => a.Key.StartsWith(prefix)).Select(a => new RegularExpressionSheet.Rule { Name = a.Value.Title, SchemaID = a.Key }).ToArray();
    }

    /// <summary>
    /// The buffer is first saved into the selected node's effective parent, so test lines typed
    /// since the last selection change are part of the result. Passing false leaves IsUnsaved as it
    /// was.
    /// </summary>
    public RegularExpressionSheet BuildSheet(bool resetDirtyFlag)
    {
        var parent = GetEffectiveParent(Tree.GetSelectedItem());
        if (parent != null)
            parent.TestLines2 = _Buffer.GetContents(false);
        var rv = new RegularExpressionSheet { Schemas = _Schemas.Values.ToArray(), Items = ToSheetItems(Tree.Nodes) };
        if (resetDirtyFlag)
            IsUnsaved = false;
        return rv;
    }

    public void ApplySettings(FocusState state)
    {
    }

    RegexTestingToolWindow.ModelImpl _ToolWindow;

    /// <summary>
    /// Gets or creates the regex-testing tool window from the IDE host and points it at this model;
    /// the cast throws if the host returns another kind of model.
    /// </summary>
    public void BindToolWindow()
    {
        _ToolWindow = (RegexTestingToolWindow.ModelImpl)_Engine.IdeHost.GetOrCreate(AIToolWindowType.RegexTesting, FeatureFlags.Enabled);
        _ToolWindow.InnerModel = this;
    }

    /// <summary>
    /// Replaces the buffer with the given lines (null gives an empty buffer), tagged so the sheet
    /// is not marked unsaved. It then opens the AI controls, which cancels any running task and
    /// reloads the model list, and starts generation, which throws when no rule or no model is
    /// selected.
    /// </summary>
    public void SendToAI(string[] lines)
    {
        _Buffer.ApplyEdits(UserAuthor.Instance, new[] { TextEdit.FromText(string.Join("\n", lines ?? new string[0]), ReplaceMode.EntireBuffer) });
        AIEditModel.AreAIControlsVisible = true;
        AIEditModel.StartGeneration();
    }

    /// <summary>
    /// Closing the outermost scope reruns matching once for everything changed inside it.
    /// </summary>
    void EndUpdateMappings()
    {
        _MappingUpdateDepth--;
        if (_MappingUpdateDepth == 0)
            UpdateParsedTree();
    }

    /// <summary>
    /// Base of the tree's node kinds; each kind converts back to its sheet item through ToSheetItem
    /// and keeps its own TestLines2, which the model swaps in and out of the shared buffer.
    /// </summary>
    public abstract class RegexTreeNode : TreeNodeBase3<RegexTreeNode, TextHighlightKind>, IBindable
    {
        protected readonly RegexTestingModel model;
        RegexTreeNode _Parent;
        string[] _TestLines;

        public abstract RegularExpressionSheet.Item ToSheetItem();

        /// <summary>
        /// Brings the group mappings of every rule at or below this node up to date.
        /// </summary>
        internal virtual void UpdateMappingsRecursively()
        {
            foreach (var child in GetChildren())
                child.UpdateMappingsRecursively();
        }

        public RegexTreeNode Parent { get => _Parent;
            internal set => _Parent = value;
        }

        public string[] TestLines2 { get => _TestLines; set => _TestLines = value; }

        public RegexTreeNode(RegexTestingModel model, string name, RegexTreeNode parent = null) : base(TextHighlightKind.RegularText, name, null)
        {
            this.model = model;
            Parent = parent;
        }

        /// <summary>
        /// Removes the node from its parent's children, or from the root list when it has no
        /// parent, then marks the sheet dirty and detaches it.
        /// </summary>
        public override void Delete()
        {
            if (Parent != null)
                Parent.GetChildren().Remove(this);
            else
                model.Tree.Nodes.Remove(this);
            model.MarkDirty();
            Parent = null;
        }
    }

    /// <summary>
    /// Holds nested items; its children are built from group.Children in the constructor and
    /// written back in order by ToSheetItem.
    /// </summary>
    public class GroupNode : RegexTreeNode
    {
        public GroupNode(RegexTestingModel model, RegularExpressionSheet.RuleGroup group, RegexTreeNode parent = null) : base(model, group.Name, parent)
        {
            model.AddModelsTo(group.Children, GetChildren(), this);
        }

        public override object Icon => RegexTreeIcons.Folder;

        public override RegularExpressionSheet.Item ToSheetItem()
        {
            RegularExpressionSheet.RuleGroup group = new RegularExpressionSheet.RuleGroup();
            group.Name = this.Name;
            group.Children = model.ToSheetItems(GetChildren());
            return group;
        }
    }

    /// <summary>
    /// A set of rules tied to a FixedLayout; its enabled state is its check box state, and its
    /// rules share its test lines through GetEffectiveParent.
    /// </summary>
    public class FixedSetNode : RegexTreeNode
    {
        public readonly string FixedLayout;
        private bool _isEnabled;

        public FixedSetNode(RegexTestingModel model, RegularExpressionSheet.FixedRuleSet set, RegexTreeNode parent = null) : base(model, set.Name, parent)
        {
            FixedLayout = set.FixedLayout;
            TestLines2 = set.TestLines;
            _isEnabled = set.IsEnabled;
            model.AddModelsTo(set.Rules, GetChildren(), this);
        }

        public override object Icon => RegexTreeIcons.FixedSet;

        public override RegularExpressionSheet.Item ToSheetItem()
        {
            RegularExpressionSheet.FixedRuleSet set = new RegularExpressionSheet.FixedRuleSet();
            set.Name = this.Name;
            set.FixedLayout = FixedLayout;
            set.TestLines = TestLines2;
            // Only Rule items are kept from the children, since a fixed set stores rules and not
            // groups.
            set.Rules = model.ToSheetItems(GetChildren())?.OfType<RegularExpressionSheet.Rule>().ToArray();
            set.IsEnabled = _isEnabled;
            return set;
        }

        protected override bool? ComputeChecked() => _isEnabled;

        /// <summary>
        /// A null value leaves _isEnabled unchanged, but the sheet is still marked dirty.
        /// </summary>
        public override void SetIsChecked(bool? value, bool refreshChildren)
        {
            if (value != null)
                _isEnabled = value.Value;
            model.MarkDirty();
            base.SetIsChecked(value, refreshChildren);
        }
    }

    /// <summary>
    /// One non-empty buffer line with the field values of its matches; results is created on the
    /// first successful match.
    /// </summary>
    public struct TestLine
    {
        public string line;
        public List<MatchValues> results;
        public override string ToString() => line;
    }

    /// <summary>
    /// Wraps one rule: its expression, enabled state, schema and one GroupMapping slot per capture
    /// group, plus back and forward lists of earlier rule snapshots for stepping through generated
    /// results.
    /// </summary>
    public class RuleNode : RegexTreeNode
    {
        /// <summary>
        /// The item the node was created from; ToRule clones it so properties not edited here carry
        /// over.
        /// </summary>
        private readonly RegularExpressionSheet.Rule m_PrefillFrom;
        /// <summary>
        /// Slot i maps capture group i + 1 to a schema field. UpdateMappings only grows the array,
        /// so it can hold more slots than the current expression has groups.
        /// </summary>
        private GroupMapping[] _Mappings;
        private string _ExpressionOverride;
        private bool _isEnabled;
        /// <summary>
        /// Highest positive group number in the current expression; Mappings exposes only this many
        /// slots.
        /// </summary>
        private int _CurrentlyUsedGroups;

        const string UnassignedFieldText = "-";

        private StatusReport _ErrorMessage;
        public readonly RegularExpressionSchema schema;

        private List<RegularExpressionSheet.Rule> _BackwardHistory = new List<RegularExpressionSheet.Rule>();
        private List<RegularExpressionSheet.Rule> _ForwardHistory = new List<RegularExpressionSheet.Rule>();

        /// <summary>
        /// The setter also recomputes the group slots and reruns matching unless a
        /// BeginUpdateMappings scope is open.
        /// </summary>
        public string Expression
        {
            get => _ExpressionOverride ?? m_PrefillFrom.RegularExpression;
            set
            {
                _ExpressionOverride = value;
                OnPropertyChanged(nameof(Expression));
                OnPropertyChanged(nameof(HasExpression));
                UpdateMappings();
                model.MarkDirty();
            }
        }
        public bool HasExpression => !string.IsNullOrEmpty(Expression);

        public override string Name
        {
            get => base.Name;
            set
            {
                base.SetName(value);
                model.MarkDirty();
            }
        }

        public string Title => schema?.Title;
        public string Description => schema?.Description;

        /// <summary>
        /// On a successful match, slot i takes the text of capture group i + 1; a null or failed
        /// match clears every slot's value.
        /// </summary>
        internal void ApplyMatch(Match match)
        {
            if (match != null && match.Success)
            {
                for (int i = 0; i < _Mappings.Length; i++)
                    if (i < match.Groups.Count)
                        _Mappings[i].LastKnownValue = match.Groups[i + 1].Value;
                return;
            }

            foreach (var map in _Mappings)
                map.LastKnownValue = null;
        }

        public ISelectionPrompt[] Mappings => _Mappings.Take(_CurrentlyUsedGroups).ToArray();

        /// <summary>
        /// The schema is looked up by SchemaID, null read as the empty string, and stays null when
        /// no schema has that ID; such a rule offers only "-" as a field and UpdateParsedTree
        /// reports a missing schema for it.
        /// </summary>
        public RuleNode(RegexTestingModel model, RegularExpressionSheet.Rule prefillFrom, RegexTreeNode parent = null) : base(model, prefillFrom.Name, parent)
        {
            m_PrefillFrom = prefillFrom;
            schema = model._Schemas.GetOrDefault(prefillFrom.SchemaID ?? "");
            TestLines2 = prefillFrom.TestLines;
            InitFromTemplate(prefillFrom);
        }

        /// <summary>
        /// Loads expression, enabled state and mappings from a rule, replacing the current ones;
        /// used at construction and when stepping through history. GroupIndex g goes to slot g - 1,
        /// so mappings for groups 1 and 3 give three slots with slot 1 empty until UpdateMappings
        /// fills it with "-". Indexes of zero or below are ignored.
        /// </summary>
        private void InitFromTemplate(RegularExpressionSheet.Rule v)
        {
            _ExpressionOverride = v.RegularExpression;
            _isEnabled = v.IsEnabled;
            _Mappings = new GroupMapping[v.Mappings?.MaxOrDefault(a => a.GroupIndex) ?? 0];
            foreach (var map in v.Mappings.EnsureNotNull())
                if (map.GroupIndex > 0)
                    _Mappings[map.GroupIndex - 1] = new GroupMapping(model, schema, map.GroupIndex - 1, map.Field);

            UpdateMappings();
            OnPropertyChanged(nameof(Expression));
            OnPropertyChanged(nameof(HasExpression));
        }

        public StatusReport ErrorMessage
        {
            get => _ErrorMessage;
            private set
            {
                _ErrorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        internal override void UpdateMappingsRecursively()
        {
            UpdateMappings();
            base.UpdateMappingsRecursively();
        }

        /// <summary>
        /// Finds the group count by compiling the expression: for "(\d+):(\w+)" GetGroupNumbers
        /// gives 0, 1, 2, so two slots are used. If the expression does not compile, the error goes
        /// to ErrorMessage and the previous count stays. Slots then grow to the count and every
        /// empty slot gets a GroupMapping set to "-".
        /// </summary>
        private void UpdateMappings()
        {
            try
            {
                int[] groupNumbers = new Regex(Expression ?? "").GetGroupNumbers();
                _CurrentlyUsedGroups = groupNumbers.Where(a => a > 0).MaxOrDefault(a => a).GetValueOrDefault();
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                ErrorMessage = new StatusReport(ex);
            }

            if ((_Mappings?.Length ?? 0) < _CurrentlyUsedGroups)
                Array.Resize(ref _Mappings, _CurrentlyUsedGroups);

            for (int i = 0; i < _Mappings.Length; i++)
                _Mappings[i] = _Mappings[i] ?? new GroupMapping(model, schema, i, UnassignedFieldText);
            OnPropertyChanged(nameof(Mappings));
        }

        public override object Icon => RegexTreeIcons.Regex;

        /// <summary>
        /// Builds a fresh Rule from the prefill clone and current edits. Slot i becomes GroupIndex
        /// i + 1, and slots that are empty or "-" are dropped, so slot 1 set to Line gives a
        /// mapping of group 2 to Line. Every slot is read, including any beyond the groups the
        /// current expression uses.
        /// </summary>
        public RegularExpressionSheet.Rule ToRule()
        {
            var rule = m_PrefillFrom.ShallowClone();
            rule.Name = this.Name;
            rule.RegularExpression = Expression;
            rule.TestLines = TestLines2;
            rule.IsEnabled = _isEnabled;
            var additional = new List<RegularExpressionSheet.FieldMapping>();
            for (int i = 0; i < _Mappings.Length; i++)
            {
                string v = _Mappings[i].SelectedField;
                if (!string.IsNullOrEmpty(v) && v != UnassignedFieldText)
                    additional.Add(new RegularExpressionSheet.FieldMapping { Field = v, GroupIndex = i + 1 });
            }
            rule.Mappings = additional.ToArray();
            return rule;
        }

        public override RegularExpressionSheet.Item ToSheetItem()
        {
            return ToRule();
        }

        protected override bool? ComputeChecked() => _isEnabled;

        /// <summary>
        /// As in FixedSetNode, null keeps the enabled flag but still marks the sheet dirty.
        /// </summary>
        public override void SetIsChecked(bool? value, bool refreshChildren)
        {
            if (value != null)
                _isEnabled = value.Value;
            model.MarkDirty();
            base.SetIsChecked(value, refreshChildren);
        }

        public bool CanStepBack => _BackwardHistory.Count > 0;
        public bool CanStepForward => _ForwardHistory.Count > 0;

        /// <summary>
        /// Saves the current rule to the back list, unless its expression is empty, and empties the
        /// forward list. The new pattern and fields are applied inside one batching scope; slot i
        /// gets the generated field for index i or "-". The early return still disposes the scope,
        /// so matching reruns once either way.
        /// </summary>
        internal void ApplyStep(RegexGenerator.CompiledPattern result)
        {
            try
            {
                if(!string.IsNullOrEmpty(Expression))
                    _BackwardHistory.Add(ToRule());
                _ForwardHistory.Clear();
                OnPropertyChanged(nameof(CanStepBack));
                OnPropertyChanged(nameof(CanStepForward));
            }
            catch
            {
            }

            using (model.BeginUpdateMappings())
            {
                Expression = result.Pattern;
                if (_Mappings == null)
                    return;
                for (int i = 0; i < _Mappings.Length; i++)
                    _Mappings[i].Selection = result.GroupFields.TryGet(i) ?? UnassignedFieldText;
            }
        }

        /// <summary>
        /// The target snapshot is taken off the end of one list and the current rule is pushed onto
        /// the other, then the node reloads from the target. The chosen list must not be empty,
        /// which CanStepBack and CanStepForward report; Last() throws on an empty list.
        /// </summary>
        public void StepHistory(bool backward)
        {
            RegularExpressionSheet.Rule targetRule;
            if (backward)
            {
                targetRule = _BackwardHistory.Last();
                _BackwardHistory.RemoveAt(_BackwardHistory.Count - 1);
                _ForwardHistory.Add(ToRule());
            }
            else
            {
                targetRule = _ForwardHistory.Last();
                _ForwardHistory.RemoveAt(_ForwardHistory.Count - 1);
                _BackwardHistory.Add(ToRule());
            }
            OnPropertyChanged(nameof(CanStepBack));
            OnPropertyChanged(nameof(CanStepForward));
            InitFromTemplate(targetRule);
        }

        /// <summary>
        /// One capture group's slot in the rule editor: the field it maps to, the choices offered
        /// and the last value seen when a match row was selected.
        /// </summary>
        public class GroupMapping : NotifyPropertyChangedImpl, ISelectionPrompt
        {
            private readonly RegexTestingModel _Owner;
            private readonly string[] _FieldNames;
            private string _SelectedField;
            private readonly string _Title;
            private string _LastKnownValue;

            public string[] FieldNames => _FieldNames;

            public string SelectedField
            {
                get => _SelectedField;
                set
                {
                    // Setting the same value does nothing; a new value marks the sheet dirty and,
                    // outside a batching scope, reruns matching.
                    if (_SelectedField != value)
                    {
                        _SelectedField = value;
                        OnPropertyChanged(nameof(SelectedField));
                        _Owner.MarkDirty();
                    }
                }
            }

            public string[] Choices => FieldNames;

            public string Selection
            {
                get => _SelectedField;
                set => SelectedField = value;
            }

            public string Title => _Title;

            public string LastKnownValue
            {
                get => _LastKnownValue;
                internal set
                {
                    _LastKnownValue = value;
                    OnPropertyChanged(nameof(LastKnownValue));
                }
            }

            /// <summary>
            /// Choices are "-" first, then the schema's field names in order; without a schema only
            /// "-" is offered. The title is one-based, so index 0 shows "Group #1". The initial
            /// field is set without marking the sheet dirty.
            /// </summary>
            public GroupMapping(RegexTestingModel owner, RegularExpressionSchema schema, int index, string field)
            {
                _Owner = owner;
                _Title = $"Group #{index + 1}";
                if (schema == null)
                    _FieldNames = new[] { UnassignedFieldText };
                else
                    _FieldNames = schema.Fields.EnsureNotNull().Select(f => f.Name).PrependSlow(UnassignedFieldText).ToArray();
                _SelectedField = field;
            }
        }
    }

    /// <summary>
    /// One row of the match list: the line's position among the non-empty test lines, the rule and
    /// Match that produced it, and the values shown in its columns.
    /// </summary>
    public class MatchLine : INamedNode<MatchLine>, IListInfo
    {
        private readonly int _LineIndex;
        private readonly RuleNode _Node;
        private readonly Match _Match;
        private readonly string[] _Entries;

        /// <summary>
        /// Zero-based index among the non-empty lines; LineNumberText shows it one-based, so index
        /// 0 reads "1".
        /// </summary>
        public int ItemCount => _LineIndex;

        public RuleNode Node => _Node;

        public Match Match => _Match;

        public string[] Entries => _Entries;

        public string LineNumberText => (ItemCount + 1).ToString();

        public MatchLine(RegexTestingModel model, int lineIndex, string line, RuleNode node, MatchValues values, Match match) : base(null)
        {
            _LineIndex = lineIndex;
            _Node = node;
            _Match = match;
            _Entries = values.Values;
            // When the schema has no fields, the values array is empty and the row shows the whole
            // line as its one entry.
            if (Entries.IsNullOrEmpty())
                _Entries = new[] { line };
        }
    }

    /// <summary>
    /// A single shared change source that tags the buffer replacements this model makes, so
    /// OnBufferChanged can tell them apart from other edits.
    /// </summary>
    private class UserAuthor : ChangeSource
    {
        public static ChangeSource Instance = new UserAuthor();
    }

    public partial class AIEditViewModel : NotifyPropertyChangedImpl
    {
        /// <summary>
        /// Holds the state of the AI editing controls for the selected rule; the parent supplies
        /// the buffer, the engine's services and its language models.
        /// </summary>
        RegexTestingModel _parent;
        public AIEditViewModel(RegexTestingModel parent)
        {
            _parent = parent;
        }

        private bool _AreAIControlsVisible;
        /// <summary>
        /// Showing the controls reloads the model list sorted by last use, cancels any running task
        /// and reselects the model with the previously selected key, or the first model if that key
        /// is gone. Hiding them only clears the flag.
        /// </summary>
        public bool AreAIControlsVisible 
        {
            get => _AreAIControlsVisible;
            set 
            { 
                _AreAIControlsVisible = value;
                if(value)
                {
                    var lastKey = SelectedModel?.setup.Key;
                    Models = ShortlistedModelWrapper.SortByLastUse(_parent._Engine.Annotations.LanguageModels);
                    _task?.Cancel();
                    _task = null;
                    RefreshTaskStatus();
                    SelectedModel = Models.FirstOrDefault(v => v.setup.Key == lastKey) ?? Models.FirstOrDefault();
                }
                OnPropertyChanged(nameof(AreAIControlsVisible));
                OnPropertyChanged(nameof(ShowAIEditButtons));
            }
        }
        private ShortlistedModelWrapper _SelectedModel;
        public ShortlistedModelWrapper SelectedModel { get => _SelectedModel; set { _SelectedModel = value; OnPropertyChanged(nameof(SelectedModel)); } }

        ShortlistedModelWrapper[] _Models;
        public ShortlistedModelWrapper[] Models { get => _Models; set { _Models = value; OnPropertyChanged(nameof(Models)); } }

        IRunningTask _task;
        /// <summary>
        /// True from StartGeneration until the task completes; false before any task is started.
        /// </summary>
        public bool IsTaskRunning => _task != null && !_task.IsCompleted;

        string _AIInstructions;
        public string AIInstructions
        {
            get => _AIInstructions;
            set
            {
                _AIInstructions = value;
                OnPropertyChanged(nameof(AIInstructions));
            }
        }

        public StatusReport AITaskStatus => _task?.StatusMessage;

        /// <summary>
        /// The edit buttons show only for a selected rule while the AI controls are closed.
        /// </summary>
        public bool ShowAIEditButtons => SelectedNode != null && !AreAIControlsVisible;

        private RuleNode _SelectedNode;
        public RuleNode SelectedNode
        {
            get => _SelectedNode;
            internal set
            {
                _SelectedNode = value;
                OnPropertyChanged(nameof(SelectedNode));
                OnPropertyChanged(nameof(ShowAIEditButtons));
            }
        }

        void RefreshTaskStatus()
        {
            OnPropertyChanged(nameof(IsTaskRunning));
            OnPropertyChanged(nameof(AITaskStatus));
        }

        internal void CancelTask()
        {
            _task?.Cancel();
        }

        /// <summary>
        /// Asks the selected model for a regular expression for the selected rule: a new one built
        /// from the test lines, or the rule's expression changed as the instructions say. The
        /// result becomes a new step of the rule's history.
        /// </summary>
        public void StartGeneration()
        {
            // Lines, instructions and a rule snapshot are taken here, before the background task
            // starts, so later edits do not change what is sent. Any running task is cancelled
            // first.
            var node = SelectedNode ?? throw new Exception("Please select a regular expression first");
            var setup = SelectedModel?.setup ?? throw new Exception("Please select an AI model");
            var lines = _parent._Buffer.GetContents(false).Where(l => !string.IsNullOrEmpty(l)).ToArray();
            var instructions = AIInstructions;
            var rule = node.ToRule();
            _task?.Cancel();
            _task = _parent._Engine.Services.RunBackgroundTaskWithInvokedCompleter<RegexGenerator.CompiledPattern>(context =>
            {
                using (var generator = new RegexGenerator(node.schema, lines, _parent._Engine, setup, instructions))
                {
                    // A rule with no expression gets a new one built from an analysis of the
                    // lines; otherwise the existing rule is revised.
                    if (string.IsNullOrEmpty(rule.RegularExpression))
                        return generator.BuildRegex(context, generator.AnalyzeLines(context));
                    return generator.UpdateRegex(context, rule);
                }
            }, (context, result, error) =>
            {
                // The result becomes a history step only when the task ended without error; the
                // status is refreshed in both cases.
                if (error == null)
                    node.ApplyStep(result);
                RefreshTaskStatus();
            });
            RefreshTaskStatus();
        }

        /// <summary>
        /// Does nothing when no rule is selected; otherwise StepHistory's non-empty history
        /// precondition holds.
        /// </summary>
        public void StepSelectedNode(bool backward)
        {
            SelectedNode?.StepHistory(backward);
        }
    }

    public struct MatchValues
    {
        public string[] Values;
    }

    /// <summary>
    /// AddNode creates a rule for Rule and for any value other than FixedSet or Group.
    /// </summary>
    public enum NodeKind
    {
        Rule = 0,
        FixedSet = 1,
        Group = 2,
    }
}
