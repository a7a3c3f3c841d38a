/*
 * Presents a workspace host's build message regexes as an editable document. The constructor looks
 * the host up by ID, wraps its regexes in a RegexTestingModel, and builds the page over that
 * model. The model's unsaved-state changes are passed on as this document's IsUnsavedChanged. Save
 * writes the model's sheet back to the host, and ApplyOverrides adds a rule for an executable and
 * sends arguments to the AI.
 */
using System;
using System.Linq;
using DravidorDevTools.RegularExpressions;

internal class BuildMessageRegexesPresenter : DocumentHostBase, IDocument, IFocusAware, IDisposable, IOverrideApplier
{
	private IBuildMessageRegexHost host;
	private RegexTestingModel model;
	private readonly AIEditingEngine engine;
	private readonly ObroVex.GUI.RegexEditor.BuildMessageRegexesPage page;

	public BuildMessageRegexesPresenter(AIEditingEngine engine, string hostID)
		: base(ErrorReporter.CreateChild(engine.SystematicNode, "BuildMessageRegexes"))
	{
		IBuildMessageRegexHost regexHost = engine.WorkspaceServices.GetBuildMessageRegexesHost(hostID);
		host = regexHost;
		model = new RegexTestingModel(engine, regexHost.BuildMessageRegexes, this, regexHost.UserFriendlyName);
		// Subscribed here so the document raises IsUnsavedChanged whenever the model's unsaved
		// state changes.
		model.UnsavedChanged += OnModelUnsavedChanged;
		page = new ObroVex.GUI.RegexEditor.BuildMessageRegexesPage(model);
		this.engine = engine;
	}

	public bool IsUnsaved => model.IsUnsaved;

	public string Title => "Build Message Regexes";

	public object EmbeddedPresenter => page;

	public event ChangeEventHandler<IDocument> IsUnsavedChanged;

	public void Save()
	{
		RegularExpressionSheet sheet = model.BuildSheet(true);
		host.BuildMessageRegexes = sheet;
	}

	public void OnFocusStateChanged(FocusState state)
	{
		model.ApplySettings(state);
	}

	public void ApplyOverrides(Executable executable, string[] args)
	{
		RegexTestingModel.RegexTreeNode node = model.AddNode(RegexTestingModel.NodeKind.Rule);
		var rule = node as RegexTestingModel.RuleNode;
		// Only acts when the added node is a RuleNode; otherwise nothing happens.
		if (rule != null)
		{
			node.SetNodeState(NodeState.Selected);
			// The rule is named after the first token of the executable's command line, or null
			// when it splits into no tokens.
			rule.Rename(Pluralizer.SplitArguments(executable.CommandLine).FirstOrDefault());
			model.SendToAI(args);
		}
	}

	private void OnModelUnsavedChanged(object sender, EventArgs e)
	{
		// Passes on the model's event args, but with this presenter as the sender.
		IsUnsavedChanged?.Invoke(this, e);
	}
}
