using System;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.GUI.Models;
using DravidorDevTools.Parsing.SemanticOutline;

// The construction of the chat panel of an AI editing session, and the commands of its session bars.
public partial class AiEditSession
{
	/// <summary>
	/// The chat panel of <paramref name="owner"/>, an editing session over <paramref name="context"/>:
	/// it starts at the context's anchor, with the scopes and prompt of a new standard request, and
	/// follows the context's documents and the engine's guidelines.
	/// </summary>
	internal AiEditSession(AIEditingEngine engine, StructuredEditingContext context, AiEditSession2 owner)
	{
		host = engine;
		session = owner;
		editingContext = context;
		editCursor = context.Anchor;
		isAiEnabled = engine.IsFeatureAvailable(ExtraFlags.Enabled);
		scopeTrackers = new System.Collections.Generic.Dictionary<IAttachmentTarget, ContextScopeTracker>();
		scopeAnalysis = new BackgroundUpdater(this);
		scopeAnalysis.ErrorChanged += OnScopeAnalysisStatusChanged;
		requestContext = new ContextScopeViewModel(engine, this, editCursor, owner);
		requestContext.PropertyChanged += OnRequestContextPropertyChanged;
		promptModel = new PromptViewModel(engine.SystematicNode?.AddChild("AI Prompt", null), this, context.Path, requestContext, engine.IdeHost != null);
		alternativeSteps = new AlternativeStepMenu(this);

		context.DocumentsUpdated += OnContextEvent;
		engine.DocumentRouter.UnsavedStateChanged += OnDocumentRouterChanged;

		ReloadModelsAndTemplates();
		InitializeRequest();
		UpdateScopeAnalysisSubscription();
	}

	/// <summary>Stops the step that is running (the model's reply is no longer waited for).</summary>
	public void RequestStop() => session.Apply();

	/// <summary>Goes back to before the last step the user started.</summary>
	public void NavigatePrev() => RewindSteps();

	/// <summary>Applies again the step that was gone back from.</summary>
	public void NavigateNext() => CancelPendingSteps();

	/// <summary>Shows the session's window (the chat, its scopes and steps).</summary>
	public void ShowAdvancedWindow() => EnsureSessionActive();

	/// <summary>Shows the other files the session changed: the workspace's file list is filtered to them, next to the session's window.</summary>
	public void ShowOtherFiles()
	{
		var entries = ChangedFiles?.ArraySelect(x => x.CreateTreeNode());
		host.WorkspaceServices.PublishChangedFilesFilter(entries != null ? new FileFilterSource(entries) : null);
		EnsureSessionActive();
	}
}
