/*
 * Backs the panel of one AI editing session: it holds the chosen prompt template and language
 * model, the context scopes and the results of each step, and hands the step work to an inner
 * session object and to a background scope analysis. StartStep builds a request through
 * PrepareRequest and passes it to the inner session. Step outcomes arrive through OnStepFinished
 * and ApplyStatusFlags, which raise the property-change notifications the panel binds to.
 * Preference setters write into the host's project store through MarkUnsaved, and StartStep saves
 * that store if it is dirty. Reverted steps are kept as restore entries in AlternativeStepMenu,
 * and Dispose2 detaches the event handlers and background work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Augmentations;
using ObroVex.GUI.Models;
using ObroVex.GUI.ToolWindows;
using ObroVex.Interfaces;
using ObroVex.Session;
using ObroVex.Templates;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

public partial class AiEditSession : NotifyPropertyChangedImpl, IAiSessionHost, IAttachmentFactory<IAttachmentTarget, IAttachment>
{
	/// <summary>
	/// Shared engine that gives access to the IDE host, the project preference store, the document
	/// router, workspace services and the augmentation registry.
	/// </summary>
	internal readonly AIEditingEngine host;
	/// <summary>
	/// Inner session that owns the steps, their revert and replay, and the running state; most step
	/// operations here delegate to it.
	/// </summary>
	private readonly AiEditSession2 session;
	private readonly StructuredEditingContext editingContext;
	private readonly EditCursor editCursor;
	private readonly bool isAiEnabled;
	/// <summary>
	/// Scope trackers by attachment target; CreateAttachment adds entries and RemoveScopeTracker
	/// removes them.
	/// </summary>
	private Dictionary<IAttachmentTarget, ContextScopeTracker> scopeTrackers;
	/// <summary>
	/// While this updater is updating, State reports PendingScopeAnalysis, and StartStep returns
	/// early when its RequestUpdate call reports Queued.
	/// </summary>
	internal BackgroundUpdater scopeAnalysis;
	private readonly ContextScopeViewModel requestContext;
	private ShortlistedModelWrapper[] shortlistedModels;
	private PromptTemplateItem[] promptTemplates;
	private PromptTemplateItem selectedTemplate;
	private ShortlistedModelWrapper selectedModel;
	private readonly PromptViewModel promptModel;
	/// <summary>
	/// Position of the selected editing scope in RequestContext.EditingScopes, or -1 when it is not
	/// found or the array is null; CanDecreaseScope, CanIncreaseScope and MoveScope read it.
	/// </summary>
	private int scopeIndex;
	private ModelRunSummary lastRunSummary;
	private SingleFileEditor[] changedFiles;
	private string summaryLine;
	private ErrorHint advancedError;
	private bool editsPerformed;
	private FocusState scopeFilter;
	private string refinementHint;
	private readonly AlternativeStepMenu alternativeSteps;
	/// <summary>
	/// Classification of the postprocessing results last loaded by InitializeRequest; RetryLastStep
	/// picks its step action from it.
	/// </summary>
	private FilePermissions lastResultKind;
	private string incomingEditWarning;
	private ContextSelection contextSelection;
	private bool isDisposed;
	/// <summary>
	/// Registration of this object with the augmentation registry, held only while State is the
	/// default value and the session is not disposed.
	/// </summary>
	private IDisposable scopeAnalysisSubscription;
	private bool hasPendingEdits;
	private TaskQueue multiStepProgress;

	public bool IsAiEnabled => isAiEnabled;

	public ContextScopeViewModel RequestContext => requestContext;

	internal IEnumerable<ContextScopeTracker> ScopeEditors => scopeTrackers.Values;

	public StatusReport ScopeAnalysisStatus => scopeAnalysis.LastError;

	/// <summary>
	/// HasUnsavedGuidelines is refreshed on every router change, but guidelines are re-read and a
	/// new analysis requested only once the router reports no unsaved changes.
	/// </summary>
	private void OnDocumentRouterChanged(object sender, EventArgs e)
	{
		OnPropertyChanged(nameof(HasUnsavedGuidelines));
		if (!host.DocumentRouter.HasUnsavedChanges)
		{
			RequestContext.InitializeGuidelines();
			RequestContext.RequestAnalysis(false, null, null);
		}
	}

	/// <summary>
	/// A second attachment for the same target replaces the earlier tracker in the map; the tracker
	/// gets RemoveScopeTracker as its removal callback.
	/// </summary>
	IAttachment IAttachmentFactory<IAttachmentTarget, IAttachment>.CreateAttachment(IAttachmentTarget target)
	{
		var tracker = new ContextScopeTracker(this, target, RemoveScopeTracker);
		scopeTrackers[target] = tracker;
		return tracker;
	}

	/// <summary>
	/// Only a DocumentsReplaced event resets the inner session; other settings changes are ignored
	/// here.
	/// </summary>
	private void OnContextEvent(object sender, SettingsChangedEventArgs e)
	{
		if (e is SettingsChangedEventArgs.DocumentsReplaced)
			ReloadSession();
	}

	/// <summary>
	/// Rebuilds the model and template lists and tries to keep the current choices. The template
	/// name falls back to the stored preference for debugging or normal editing, depending on
	/// whether a debug session is active.
	/// </summary>
	private void ReloadModelsAndTemplates()
	{
		// The key and name are read before the lists are replaced, because the setters below
		// overwrite the current selection.
		var selectedModelKey = SelectedModel?.setup.Key;
		var templateName = SelectedTemplate?.TemplateName;
		if (templateName == null)
		{
			var preferences = host.ProjectInfoProvider.store.Value;
			if ((host.IdeHost.Cache.DebugSession as IDebugSessionController)?.IsActive == true)
				templateName = preferences.DebugAssistanceTemplate;
			else
				templateName = preferences.NormalEditingTemplate;
		}

		ShortlistedModels = ShortlistedModelWrapper.SortByLastUse(host.Annotations.LanguageModels);
		// With no previous key the predicate matches nothing and the first model of the sorted
		// list is taken; an empty list leaves SelectedModel null.
		SelectedModel = ShortlistedModels.FirstOrDefault(x => selectedModelKey.HasValue && x.setup.Key == selectedModelKey.Value) ?? ShortlistedModels.FirstOrDefault();

		var templates = host.AdvancedPromptTemplates.GetItems()
			.Select(x => new PromptTemplateItem(x))
			.OrderBy(x => x.SortOrder);

		// Scope prompting counts as possible only with AI enabled and a selected scope that is
		// valid or absent; template visibility depends on it.
		bool canPromptScope = IsAiEnabled && !IsSelectedScopeInvalid;
		PromptTemplates = templates.ArrayWhere(x => x.IsVisibleFor(canPromptScope, session.sessionKind));

		// In an error-fixing context the remembered template name is ignored and the first
		// template with an actionable error layer is chosen instead.
		if (editingContext.Options is ConfigurationState.ErrorFixingContext)
		{
			SetSelectedTemplate(PromptTemplates.FirstOrDefault(x => ErrorAnnotator.HasActionableErrorLayer(x?.Template)), false);
			return;
		}

		SetSelectedTemplate(PromptTemplates.FirstOrDefault(x => x.TemplateName == templateName) ?? PromptTemplates.FirstOrDefault(), false);
	}

	public PromptTemplateItem[] PromptTemplates
	{
		get => promptTemplates;
		private set
		{
			promptTemplates = value;
			OnPropertyChanged(nameof(PromptTemplates));
		}
	}

	public PromptTemplateItem SelectedTemplate
	{
		get => selectedTemplate;
		set
		{
			SetSelectedTemplate(value, userSelected: true);
		}
	}

	/// <summary>
	/// Stores and announces the template, then saves its name as the default for the current mode
	/// (debugging or normal editing). Templates with an actionable error layer are never saved as
	/// that default. The prompt's error sets are applied in every case, including a null template.
	/// </summary>
	private void SetSelectedTemplate(PromptTemplateItem template, bool userSelected)
	{
		selectedTemplate = template;
		OnPropertyChanged(nameof(SelectedTemplate));
		var templateName = template?.TemplateName;

		if (templateName != null)
		{
			if (!ErrorAnnotator.HasActionableErrorLayer(template?.Template))
			{
				var preferences = host.ProjectInfoProvider.store.MarkUnsaved();
				if ((host.IdeHost.Cache.DebugSession as IDebugSessionController)?.IsActive == true)
					preferences.DebugAssistanceTemplate = templateName;
				else
					preferences.NormalEditingTemplate = templateName;
			}
		}

		PromptModel.ApplyErrorSetsForTemplate(editingContext, template?.Template, userSelected);
	}

	public ShortlistedModelWrapper[] ShortlistedModels
	{
		get => shortlistedModels;
		private set
		{
			shortlistedModels = value;
			OnPropertyChanged(nameof(ShortlistedModels));
		}
	}

	public ShortlistedModelWrapper SelectedModel
	{
		get => selectedModel;
		set
		{
			selectedModel = value;
			OnPropertyChanged(nameof(SelectedModel));
		}
	}

	public PromptViewModel PromptModel => promptModel;

	public bool CanDecreaseScope => scopeIndex > 0;
	
	/// <summary>
	/// When EditingScopes is null the lifted comparison is false. With 3 scopes and index 2, 2 &lt;
	/// 2 is false, so the scope cannot grow.
	/// </summary>
	public bool CanIncreaseScope => scopeIndex < RequestContext.EditingScopes?.Length - 1;

	private void OnRequestContextPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ContextScopeViewModel.SelectedEditingScope))
		{
			var selectedScope = RequestContext.SelectedEditingScope;
			// The editing scope changed, so the index, every tracker's selection, both scope flags
			// and the registry subscription are all refreshed.
			scopeIndex = RequestContext.EditingScopes?.IndexOf(x => x == selectedScope) ?? -1;
			foreach (var t in scopeTrackers.Values)
				t.RefreshSelection();
			OnPropertyChanged(nameof(CanDecreaseScope));
			OnPropertyChanged(nameof(CanIncreaseScope));
			UpdateScopeAnalysisSubscription();
		}
	}

	/// <summary>
	/// Registers at most once while the session is idle (default state) and not disposed, and drops
	/// the registration in any other state. If the registry is null the field stays null, and
	/// registration is tried again on the next call.
	/// </summary>
	private void UpdateScopeAnalysisSubscription()
	{
		if (State == default(AISessionState) && !isDisposed)
		{
			if (scopeAnalysisSubscription == null)
				scopeAnalysisSubscription = host.AugmentationRegistry?.Register(this);
		}
		else
		{
			DisposeHelper.Dispose(ref scopeAnalysisSubscription);
		}
	}

	/// <summary>
	/// A running scope analysis takes precedence over the inner session's own state.
	/// </summary>
	public AISessionState State
	{
		get
		{
			if (scopeAnalysis.IsUpdating)
				return AISessionState.PendingScopeAnalysis;
			return session.State;
		}
	}

	public ModelRunSummary LastRunSummary
	{
		get => lastRunSummary;
		private set { lastRunSummary = value; }
	}

	public SingleFileEditor[] ChangedFiles
	{
		get => changedFiles;
		private set
		{
			changedFiles = value;
			OnPropertyChanged(nameof(ChangedFiles));
		}
	}

	public string SummaryLine
	{
		get => summaryLine;
		private set
		{
			summaryLine = value;
			OnPropertyChanged(nameof(SummaryLine));
		}
	}

	public string UsageLine => LastRunSummary.UsageSummary.NullIfEmpty();

	public StatusReport StatusMessage => session.StatusMessage;

	/// <summary>
	/// The cache share is appended only when cost, cached tokens and prompt tokens are all
	/// positive. Example: 3000 cached of 4000 prompt tokens gives 75.0 and " (75% cached)".
	/// Math.Round rounds halves to even, so 12.5 becomes 12.
	/// </summary>
	public string CostSummary
	{
		get
		{
			var summary = session.RunSummary;
			string result = summary.FormattedCost;
			if (summary.TotalCost > 0 && summary.TokensReadFromCache > 0 && summary.PromptTokens > 0)
			{
				int cachedPercent = (int)Math.Round(100.0 * summary.TokensReadFromCache / summary.PromptTokens);
				result += $" ({cachedPercent}% cached)";
			}
			return result;
		}
	}

	public ErrorHint AdvancedError
	{
		get => advancedError;
		private set
		{
			advancedError = value;
			OnPropertyChanged(nameof(AdvancedError));
		}
	}

	/// <summary>
	/// Stepping back is blocked while a step runs; stepping forward also needs rolled-back steps
	/// and is blocked after a failure.
	/// </summary>
	public bool CanGoBack => session.StepCount > 0 && session.State != AISessionState.Running;
	public bool CanGoForward => session.HasRolledBackSteps && session.State != AISessionState.Running && session.State != AISessionState.Failed;

	public bool IsFirstStep => session.StepCount == 0;

	public bool EditsPerformed
	{
		get => editsPerformed;
		private set
		{
			editsPerformed = value;
			OnPropertyChanged(nameof(EditsPerformed));
		}
	}

	public bool ShowTemplateSelector => IsFirstStep;

	/// <summary>
	/// Changing this setting also requests a new analysis, because the collected references depend
	/// on it.
	/// </summary>
	public bool CollectDeterministicReferences
	{
		get => host.ProjectInfoProvider.store.Value.CollectDeterministicReferences;
		set
		{
			host.ProjectInfoProvider.store.MarkUnsaved().CollectDeterministicReferences = value;
			OnPropertyChanged(nameof(CollectDeterministicReferences));
			RequestContext.RequestAnalysis(false, null, null);
		}
	}

	public bool OneShotMode
	{
		get => host.ProjectInfoProvider.store.Value.OneShotMode;
		set
		{
			host.ProjectInfoProvider.store.MarkUnsaved().OneShotMode = value;
			OnPropertyChanged(nameof(OneShotMode));
		}
	}

	public bool CloseWhenAcceptedChanges
	{
		get => host.ProjectInfoProvider.store.Value.CloseWhenAcceptedChanges;
		set
		{
			host.ProjectInfoProvider.store.MarkUnsaved().CloseWhenAcceptedChanges = value;
			OnPropertyChanged(nameof(CloseWhenAcceptedChanges));
		}
	}

	/// <summary>
	/// Debugging and normal editing keep separate settings; the getter and setter both choose the
	/// slot by whether a debug session is active at the moment of the call.
	/// </summary>
	public bool AlwaysQuoteFullFiles
	{
		get
		{
			if ((host.IdeHost.Cache.DebugSession as IDebugSessionController)?.IsActive == true)
				return host.ProjectInfoProvider.store.Value.QuoteFullFilesForDebugging;
			return host.ProjectInfoProvider.store.Value.QuoteFullFilesForEditing;
		}
		set
		{
			if ((host.IdeHost.Cache.DebugSession as IDebugSessionController)?.IsActive == true)
				host.ProjectInfoProvider.store.MarkUnsaved().QuoteFullFilesForDebugging = value;
			else
				host.ProjectInfoProvider.store.MarkUnsaved().QuoteFullFilesForEditing = value;
			OnPropertyChanged(nameof(AlwaysQuoteFullFiles));
		}
	}

	public FocusState ScopeFilter
	{
		get => scopeFilter;
		set => scopeFilter = value;
	}

	public bool ShowRefinementHint => false;

	public event ChangeEventHandler<AiEditSession> ScopeChanged;

	public string RefinementHint
	{
		get => refinementHint;
		set
		{
			refinementHint = value;
			OnPropertyChanged(nameof(RefinementHint));
		}
	}

	/// <summary>
	/// The request of the next step, from what the session's panel holds now: the prompt and its
	/// references, the chosen template and model, the scopes (the editing scope first), the
	/// guidelines and the merging strategy. <paramref name="force"/> marks a step the session
	/// starts by itself (a continuation) rather than one the user started. A Continue or Planning
	/// step keeps no refinement hint of the user's.
	/// </summary>
	internal ScopedAIEditingRequest PrepareRequest(StepAction action, bool force)
	{
		string prompt = PromptModel.Prompt;
		// With no editing scope selected, the primary scope is the default value.
		var scopes = new ScopedAIEditingRequest.RequestScopeSummary
		{
			PrimaryScope = RequestContext.SelectedEditingScope?.GetScopeForEditing() ?? default,
			SecondaryScopes = RequestContext.AuxiliaryScopes.Select(s => s.GetScope()).ToArray(),
		};
		// The caret is sent only when the anchor lies in the session's source document; otherwise
		// it is Invalid, and InitializeRequest then skips reopening the file at the caret.
		var anchor = session.Anchor;
		return new ScopedAIEditingRequest
		{
			TemplateID = SelectedTemplate?.TemplateName,
			OriginalUserPrompt = prompt,
			LanguageModel = SelectedModel?.setup.Key ?? default,
			PrimaryFile = session.SourceDocument,
			CaretPosition = anchor != null && anchor.GetFilePath() == session.SourceDocument ? anchor.GetPointcutLocation() : DravidorDevTools.Editor.Coordinates.SourceCoordinates.Invalid,
			ParsedPrompt = new ScopedAIEditingRequest.PromptWithTechniques { Text = prompt },
			RefinementHint = action == StepAction.Continue || action == StepAction.Planning ? null : RefinementHint,
			IsAutoStarted = force,
			Scopes = scopes,
			Guidelines = RequestContext.GetGuidelines(),
			References = PromptModel.PromptReferences,
			MergingStrategy = GetMergingStrategy(),
		};
	}

	/// <summary>
	/// The AnnotatingSlicer strategy is dropped when AI is not enabled. Without a template
	/// strategy, a Simple strategy with SeparateFullAndBriefEntities off is used.
	/// </summary>
	public CodeMergingStrategy GetMergingStrategy()
	{
		var strategy = SelectedTemplate?.Template?.MergingStrategy;
		if (strategy is CodeMergingStrategy.AnnotatingSlicer && !IsAiEnabled)
			strategy = null;
		return strategy ?? new CodeMergingStrategy.Simple
			{SeparateFullAndBriefEntities = false};
	}

	/// <summary>
	/// Throws OperationCanceledException once disposed. If no model is configured and the user
	/// agrees, it opens the provider dialog and reloads the lists before going on.
	/// </summary>
	public void StartStep(StepAction? action = null, bool clearAlternatives = true, bool force = false)
	{
		if (IsDisposed)
			throw new OperationCanceledException();

		if (SelectedModel == null && ShortlistedModels.IsNullOrEmpty() &&
		    host.IdeHost.Owner.Messages.Ask("No AI models are configured yet. Would you like to configure one?", CommonMessageBoxImageType.Question) == true)
		{
			host.ShowModelProviderDialog();
			ReloadModelsAndTemplates();
		}

		// Planning is allowed unless one-shot mode is on or the session is a debugging session.
		bool planningAllowed = !OneShotMode && session.sessionKind != SavedAISession.SavedAISessionKind.Debugging;
		if (RequestContext.HasAuxiliaryScopes || planningAllowed)
		{
			try
			{
				// If the feature check is cancelled, the extra scopes are reset and one-shot mode
				// is switched on and stored, so this step runs without planning.
				host.RequireFeature(ExtraFlags.Enabled, "fine-tuning context of AI edits");
			}
			catch (OperationCanceledException)
			{
				RequestContext.ResetScopes();
				OneShotMode = true;
				planningAllowed = false;
			}
		}

		if (clearAlternatives)
			AlternativeSteps.ClearRestoreOptions();

		// When the scope analysis queues the update, no step starts in this call; only the status
		// notifications are refreshed.
		if (scopeAnalysis.RequestUpdate(action, force) == BackgroundUpdater.UpdateResult.Queued)
		{
			ApplyStatusFlags(Capabilities.ReadWriteAll);
			return;
		}

		// With no explicit action, a step becomes Planning on the first step, when no read/write
		// steps exist yet, or when the last step pulled scopes; otherwise GetValueOrDefault yields
		// StepAction.Default.
		if (!action.HasValue && planningAllowed)
		{
			if (IsFirstStep)
				action = StepAction.Planning;
			else if (session.CountStepsByKind(FilePermissions.Read | FilePermissions.Write) == 0)
				action = StepAction.Planning;
			else if (session.LastPulledScopes != null)
				action = StepAction.Planning;
		}

		session.StartEditing(PrepareRequest(action.GetValueOrDefault(), force));
		HasPendingEdits = true;
		// Saves preference changes made through MarkUnsaved during this call, such as the forced
		// one-shot mode.
		host.ProjectInfoProvider.SaveIfDirty();
	}

	public void EnsureSessionActive()
	{
		if (isDisposed)
			throw new Exception("This AI edition session is no longer active");
		// Reading SessionModel only serves to open the session window; the value is discarded.
		_ = host.OpenAdvancedLinearSessionWindow().SessionModel;
	}

	public void ResetSession()
	{
		session.Apply();
	}

	internal void ShowDiagnostics()
	{
		host.IdeHost.GetOrCreate(AIToolWindowType.Diagnostics, FeatureFlags.Enabled);
	}

	/// <summary>
	/// Reverts steps inside one update batch and keeps going past auto-started steps. Example: user
	/// step, auto step, auto step: both auto steps are reverted, then the user step, whose
	/// IsAutoStarted is false, ends the loop. It also stops on a null revert, a missing Step, or a
	/// step without a previous step.
	/// </summary>
	public void RewindSteps()
	{
		AlternativeSteps.ClearRestoreOptions();
		using (RequestContext.BeginUpdateBatch())
		{
			AiEditSession2.ReplayableStep step;
			do
			{
				step = session.RevertLastStep();
				if (step == null)
					break;
			} while (step.Step?.IsAutoStarted == true && step.PreviousStep != null);
		}
	}

	public void CancelPendingSteps()
	{
		AlternativeSteps.ClearRestoreOptions();
		session.Reapply(false);
	}

	/// <summary>
	/// The current last step is kept as a restore option before the chosen variant is replayed, so
	/// the user can switch back to it.
	/// </summary>
	private void RestoreStep(AiEditSession2.ReplayableStep step)
	{
		var reverted = session.RevertLastStep();
		if (reverted != null)
			AlternativeSteps.AddRestoreOption(reverted);
		session.ReplayStep(step, null);
	}

	/// <summary>
	/// Restore entries never reach this method; their own click handler calls RestoreStep.
	/// </summary>
	private void OnRetryMenuItemClicked(RetryMenuItemKind kind)
	{
		if (kind == RetryMenuItemKind.Replay)
		{
			RetryLastStep();
			return;
		}
		if (kind == RetryMenuItemKind.Plan)
			RestartInPlanningMode();
	}

	public AlternativeStepMenu AlternativeSteps => alternativeSteps;

	/// <summary>
	/// A failed session retries with no action, so StartStep infers one. Otherwise the last result
	/// kind maps as: Execute to Restart, Write to Planning, Read to Default, and anything else to
	/// no action.
	/// </summary>
	public void RetryLastStep()
	{
		FilePermissions lastKind;
		if (State == AISessionState.Failed)
			lastKind = FilePermissions.None;
		else
			lastKind = lastResultKind;

		// The reverted step becomes a restore option; clearAlternatives is false below so that
		// StartStep keeps it.
		AlternativeSteps.AddRestoreOption(session.RevertLastStep());

		if (lastKind == FilePermissions.Execute)
		{
			StartStep(StepAction.Restart, false);
			return;
		}
		if (lastKind == FilePermissions.Write)
		{
			StartStep(StepAction.Planning, false);
			return;
		}
		if (lastKind == FilePermissions.Read)
		{
			StartStep(StepAction.Default, false);
			return;
		}
		StartStep(null, false);
	}

	public void InitializeRequest()
	{
		InitializeRequest(EditRequestKind.Standard, null, null, null, 0);
	}

	/// <summary>
	/// Loads a saved request into the panel. Restore requests only set MatchCase and keep the
	/// current guidelines and editor position. Other kinds apply the request's guidelines and
	/// full-quoting parameters, and Standard requests with a valid caret reopen the file there.
	/// </summary>
	public void InitializeRequest(EditRequestKind kind, ScopedAIEditingRequest request, SavedAISession.PostprocessingResults results,
		SavedAISession.PulledScopeSummary pulledScopes, int stepIndex, StepWrapper step = default)
	{
		var searchOptions = SearchOptions.None;
		if (kind == EditRequestKind.Restore)
			searchOptions |= SearchOptions.MatchCase;
		else
		{
			if (request != null)
			{
				if (request.CaretPosition.Valid && kind == EditRequestKind.Standard)
					session.Model.IdeHost.Open(request.Scopes.PrimaryScope.FilePath, request.CaretPosition.Line, request.CaretPosition.CharOffset, null, false);

				if (request.Scopes.PrimaryScope.Mode is ReferencedNodeQuotingMode.Full fullMode)
					RequestContext.PrimaryScopeParameters = fullMode.Parameters;
			}
			RequestContext.SetGuidelines(request?.Guidelines);
		}

		// Without results the kind is None, which RetryLastStep treats like a failure.
		lastResultKind = results != null ? results.Classify() : FilePermissions.None;

		// For non-Standard kinds the prompt comes from the first expanded instruction or from the
		// edit-request lines joined with "\n". It is cleared for regular edits and for any step
		// after the first; otherwise the original prompt is kept.
		string prompt = request?.OriginalUserPrompt;
		if (kind != EditRequestKind.Standard)
		{
			if (results is SavedAISession.PostprocessingResults.ExpandedInstructions expanded)
				prompt = expanded.Options?.FirstOrDefault()?.Instructions;
			else if (results is SavedAISession.PostprocessingResults.EditRequest editRequest)
				prompt = string.Join("\n", editRequest.Lines);
			else if (results is SavedAISession.PostprocessingResults.RegularEdit || stepIndex > 0)
				prompt = null;
		}

		PromptModel.SetPromptWithAlternatives(prompt, request?.References, results);

		// A null request gives an empty scope summary, which may still gain secondary scopes from
		// the pulled or AI-created scopes below.
		var scopes = request?.Scopes ?? default(ScopedAIEditingRequest.RequestScopeSummary);
		if (pulledScopes != null)
			ScopeMerger.MergeSecondaryScopes(ref scopes, session.FilterScopes(pulledScopes.DiscoveredScopes));
		else if (results is SavedAISession.PostprocessingResults.RegularEdit regularEdit)
			ScopeMerger.MergeSecondaryScopes(ref scopes, session.FilterScopes(regularEdit.PersistentScopesCreatedByAI));
		else if (kind == EditRequestKind.Restore)
			searchOptions |= SearchOptions.WholeWord;

		RequestContext.ApplyRequestSummary(scopes, searchOptions, step);
	}

	public string IncomingEditWarning
	{
		get => incomingEditWarning;
		internal set
		{
			incomingEditWarning = value;
			OnPropertyChanged(nameof(IncomingEditWarning));
		}
	}

	public event EventHandler ContextSelectionChanged;

	public ContextSelection ContextSelection
	{
		get => contextSelection;
		internal set
		{
			contextSelection = value;
			ContextSelectionChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler StepCompleted;

	/// <summary>
	/// Each flag bit selects a group of notifications. Read recomputes EditsPerformed from steps of
	/// kind Read and parses the error hint. Execute clears the changed-files filter unless the
	/// session is reviewing. Admin raises StepCompleted and refreshes the cost. RequestContext and
	/// the host are notified for any flags.
	/// </summary>
	internal void ApplyStatusFlags(Capabilities flags)
	{
		if ((flags & Capabilities.Read) != 0)
		{
			EditsPerformed = session.CountStepsByKind(FilePermissions.Read) > 0;
			OnPropertyChanged(nameof(StatusMessage));
			AdvancedError = ErrorHint.TryParse(StatusMessage);
			OnPropertyChanged(nameof(State));
			OnPropertyChanged(nameof(CanGoBack));
			OnPropertyChanged(nameof(IsFirstStep));
			OnPropertyChanged(nameof(ShowTemplateSelector));
			OnPropertyChanged(nameof(CanGoForward));
		}

		if ((flags & Capabilities.Execute) != 0)
		{
			OnPropertyChanged(nameof(State));
			if (State != AISessionState.Reviewing)
				host.WorkspaceServices.PublishChangedFilesFilter(null);
		}

		if ((flags & (Capabilities.Read | Capabilities.Execute)) != 0)
			UpdateScopeAnalysisSubscription();

		if ((flags & Capabilities.Admin) != 0)
		{
			StepCompleted?.Invoke(this, EventArgs.Empty);
			OnPropertyChanged(nameof(CostSummary));
		}

		RequestContext.HandleStepChanges(flags);
		host.RaiseStateChanged();
	}

	/// <summary>
	/// Builds the status line. Example: step index 2 with 500 response tokens in 2000 ms gives
	/// "Finished step #3 in ... seconds (250 tokens/sec)", where 500 * 1000 / 2000 = 250.
	/// </summary>
	public void OnStepFinished(int stepIndex, SavedAISession.LinearAIEditingStep step, SingleFileEditor[] changedFiles)
	{
		var summary = step?.Summary ?? default(ModelRunSummary);
		LastRunSummary = summary;
		var s = $"Finished step #{stepIndex + 1}";

		if (step?.PostprocessingResult is SavedAISession.PostprocessingResults.ExpandedInstructions)
			s = "Expanded prompt";
		else
		{
			var pulled = step?.PulledScopes;
			if (pulled != null)
			{
				if (pulled.Origin == SavedAISession.PulledScopeSummary.PulledContextOrigin.ImpactAnalysis)
					s = $"Found {pulled.DiscoveredScopes?.Length} additional symbols based on AI-suggested edits";
				else
					s = $"AI found {pulled.DiscoveredScopes?.Length} relevant symbols";
			}
		}

		// Both counts must be positive, which also keeps the rate division away from zero.
		if (summary.ResponseTokens > 0 && summary.TotalMilliseconds > 0)
		{
			s += " in " + summary.FormattedSeconds + " seconds (" +
			     Pluralizer.FormatNumber(summary.ResponseTokens * 1000 / summary.TotalMilliseconds, false) + " tokens/sec)";
		}

		if (step?.PostprocessingResult is SavedAISession.PostprocessingResults.RegularEdit edit)
		{
			// A null RejectedEdits gives a null count, and the comparison with 0 is then false.
			var skipped = edit.RejectedEdits?.Length;
			if (skipped > 0)
				s += $". Failed to apply {skipped} edit(s)";
			s += ". Context window usage: " + Pluralizer.FormatNumber(summary.TotalTokens, false) + " tokens.";
		}

		SummaryLine = s;
		ChangedFiles = changedFiles;
		// A null changedFiles array clears the workspace filter instead of publishing an empty
		// one.
		var changedFileEntries = changedFiles?.ArraySelect(x => x.CreateTreeNode());
		host.WorkspaceServices.PublishChangedFilesFilter(changedFileEntries != null ? new FileFilterSource(changedFileEntries) : null);
		OnPropertyChanged(nameof(UsageLine));
	}

	public void OpenDocument(DocumentPath path)
	{
		session.OpenFile(path);
	}

	public void SubmitDefaultEdit()
	{
		InitializeRequest();
	}

	internal void Finish()
	{
		session.NotifyStatusChanged();
	}

	public event EventHandler Disposed;

	/// <summary>
	/// The flag is set first, so StartStep and EnsureSessionActive refuse to run and
	/// UpdateScopeAnalysisSubscription cannot register again. Disposed is raised before the filter
	/// is cleared and the scope analysis is disposed.
	/// </summary>
	public void Dispose2()
	{
		isDisposed = true;
		editingContext.DocumentsUpdated -= OnContextEvent;
		host.DocumentRouter.UnsavedStateChanged -= OnDocumentRouterChanged;
		PromptModel.Dispose();
		DisposeHelper.Dispose(ref scopeAnalysisSubscription);
		Disposed?.Invoke(this, EventArgs.Empty);
		host.WorkspaceServices.PublishChangedFilesFilter(null);
		scopeAnalysis.Dispose();
	}

	public bool HasUnsavedGuidelines => session.Model.DocumentRouter.HasUnsavedChanges;

	public void SetGuidelines(string text)
	{
		session.SaveSession(text);
	}

	/// <summary>
	/// No selected scope counts as valid.
	/// </summary>
	private bool IsSelectedScopeInvalid
	{
		get
		{
			var scope = RequestContext.SelectedEditingScope;
			if (scope == null)
				return false;
			return !scope.Node.IsValid;
		}
	}

	/// <summary>
	/// Out-of-range moves are ignored; index 0 with delta -1 gives -1 and returns. Templates are
	/// reloaded only when the scope's validity flips, since that changes which templates are
	/// visible.
	/// </summary>
	public void MoveScope(int delta)
	{
		int newIndex = scopeIndex + delta;
		if (newIndex < 0 || newIndex >= RequestContext.EditingScopes.Length)
			return;

		bool wasInvalid = IsSelectedScopeInvalid;
		RequestContext.SelectedEditingScope = RequestContext.EditingScopes[newIndex];
		if (IsAiEnabled && wasInvalid != IsSelectedScopeInvalid)
			ReloadModelsAndTemplates();
	}

	public void ReloadSession()
	{
		session.Reset();
	}

	internal void RebuildTemplates()
	{
		ReloadModelsAndTemplates();
	}

	internal void ShowContextFineTuning()
	{
		host.IdeHost.GetOrCreate(AIToolWindowType.ContextFineTuning, FeatureFlags.Enabled);
	}

	public void ApplyQuickEditTemplate(AIQuickEditTemplateBody body)
	{
		if (body.Instructions is AIQuickEditInstructions.Simple simple)
		{
			PromptModel.SetPromptWithAlternatives(simple.Instructions, null, null);
			StartStep();
		}
	}

	/// <summary>
	/// Rewinds until no steps remain, and throws if one rewind fails to lower the count, which
	/// would otherwise loop forever; then it starts a Restart step.
	/// </summary>
	public void RestartInPlanningMode()
	{
		while (session.StepCount > 0)
		{
			int count = session.StepCount;
			RewindSteps();
			if (session.StepCount >= count)
				throw new Exception("Failed to step back");
		}

		StartStep(StepAction.Restart);
	}

	public bool CanGoToStep(int stepIndex)
	{
		return session.HasRegularEditsFrom(stepIndex);
	}

	public string GetModelSummary(out string modelName)
	{
		modelName = LastRunSummary.ModelName;
		return "Model: " + LastRunSummary.ModelName +
		       "\nTime taken: " + LastRunSummary.FormattedSeconds +
		       " seconds\nPrompt spent: " + Pluralizer.FormatNumber(LastRunSummary.PromptTokens, false) +
		       "\nResponse tokens: " + Pluralizer.FormatNumber(LastRunSummary.ResponseTokens, false);
	}

	internal void LoadSession(SavedAISession savedSession)
	{
		session.LoadSession(savedSession);
	}

	public void MarkChangedFilesReviewed()
	{
		foreach (var f in ChangedFiles)
			f.RevertChangeset(new ChangeSetConstants(true));
	}

	public void OnDeterministicReferencesChanged()
	{
		OnPropertyChanged(nameof(CollectDeterministicReferences));
	}

	public int CurrentStepIndex => session.StepCount;

	public ChatMessageBase[] ChatMessages => session.ChatMessages;

	public bool IsDisposed => isDisposed;

	public ConfigurationState ConfigurationState => editingContext.Options;

	public bool HasPendingEdits
	{
		get => hasPendingEdits;
		private set => hasPendingEdits = value;
	}

	public SavedAISession.PostprocessingResults LastPostprocessingResults => session?.LastPostprocessing;

	/// <summary>
	/// Clearing the progress to null also raises StepCompleted.
	/// </summary>
	public TaskQueue MultiStepProgress
	{
		get => multiStepProgress;
		internal set
		{
			multiStepProgress = value;
			OnPropertyChanged(nameof(MultiStepProgress));
			OnPropertyChanged(nameof(State));
			if (value == null)
				StepCompleted?.Invoke(this, EventArgs.Empty);
		}
	}

	public SavedAISession.SavedAISessionKind SessionKind => session.sessionKind;

	private void OnScopeAnalysisStatusChanged(BackgroundUpdater sender, StatusReport status)
	{
		OnPropertyChanged(nameof(ScopeAnalysisStatus));
	}

	/// <summary>
	/// Removes only if the map still points to this very tracker, so an outdated tracker cannot
	/// remove the one that replaced it.
	/// </summary>
	private void RemoveScopeTracker(ContextScopeTracker tracker)
	{
		if (scopeTrackers.GetOrDefault(tracker.documentView) == tracker)
			scopeTrackers.Remove(tracker.documentView);
	}

	/// <summary>
	/// Wraps a stored template; each property reads the template through the holder, except the
	/// postprocessor, which is captured once at construction.
	/// </summary>
	public class PromptTemplateItem : NotifyPropertyChangedImpl
	{
		private ItemHolder<AdvancedPromptTemplate> templateHolder;
		public readonly AdvancedPromptTemplate.PostprocessingRequest postprocessor;
		public AdvancedPromptTemplate Template => templateHolder.GetValue();

		public PromptTemplateItem(ItemHolder<AdvancedPromptTemplate> templateHolder)
		{
			this.templateHolder = templateHolder;
			postprocessor = templateHolder.GetValue().Postprocessor;
		}

		public string TemplateName => templateHolder.GetValue().Name;
		public string TemplateKey => templateHolder.Key;
		public int SortOrder => templateHolder.GetValue().Order;

		public override string ToString()
		{
			return templateHolder.GetValue().DisplayName ?? templateHolder.GetValue().Name;
		}

		/// <summary>
		/// The template must apply to the session kind, and templates with a postprocessor are
		/// hidden unless AlwaysShowInList is set. Outside debugging, PreciseEditOnly templates show
		/// only when scope prompting is possible, and Simple-merging templates only when it is not.
		/// </summary>
		public bool IsVisibleFor(bool canPromptScope, SavedAISession.SavedAISessionKind sessionKind)
		{
			if ((templateHolder.GetValue().AppliesTo & sessionKind) == 0)
				return false;
			if (postprocessor != null && !templateHolder.GetValue().AlwaysShowInList)
				return false;
			if (sessionKind != SavedAISession.SavedAISessionKind.Debugging)
			{
				if (templateHolder.GetValue().PreciseEditOnly)
					return canPromptScope;
				if (templateHolder.GetValue().MergingStrategy is CodeMergingStrategy.Simple)
					return !canPromptScope;
			}

			return true;
		}
	}

	/// <summary>
	/// Retry menu with two fixed entries followed by the restore variants; each change builds a new
	/// list, so the Options notification fires.
	/// </summary>
	public class AlternativeStepMenu : NotifyPropertyChangedImpl
	{
		private SplitButtonOptionList options;
		private AiEditSession owner;

		public SplitButtonOptionList Options
		{
			get => options;
			private set
			{
				options = value;
				OnPropertyChanged(nameof(Options));
			}
		}

		private List<RestoreStepOption> restoreOptions = new List<RestoreStepOption>();

		public AlternativeStepMenu(AiEditSession owner)
		{
			this.owner = owner;
			RebuildOptions();
		}

		internal void AddRestoreOption(AiEditSession2.ReplayableStep step)
		{
			// Null steps and steps already offered are skipped; variants are numbered from the
			// current count, so the first is "Restore variant #1".
			if (step == null || restoreOptions.Any(x => x.MatchesStep(step)))
				return;

			restoreOptions.Add(new RestoreStepOption(this, step)
			{
				Text = $"Restore variant #{restoreOptions.Count + 1}",
				Kind = RetryMenuItemKind.Restore
			});
			RebuildOptions();
		}

		internal void ClearRestoreOptions()
		{
			// An already empty list is left alone and not rebuilt.
			if (restoreOptions.Count == 0)
				return;
			restoreOptions.Clear();
			RebuildOptions();
		}

		private void RebuildOptions()
		{
			var list = new SplitButtonOptionList();
			list.Options.Add(new FixedRetryOption(owner) { Text = "Re-run last step", Kind = RetryMenuItemKind.Replay });
			list.Options.Add(new FixedRetryOption(owner) { Text = "Restart in planning mode", Kind = RetryMenuItemKind.Plan });
			list.Options.AddRange(restoreOptions.ToArray());
			Options = list;
		}

		private class FixedRetryOption : SplitButtonOption, IRetryMenuElement
		{
			private RetryMenuItemKind kind;

			public FixedRetryOption(AiEditSession owner)
			{
				// Kind is read at click time, so the value set by the object initializer after
				// construction is the one used.
				Click += (sender, e) => owner.OnRetryMenuItemClicked(Kind);
			}

			public RetryMenuItemKind Kind
			{
				get => kind;
				set => kind = value;
			}

			string IRetryMenuElement.Text => Text;
		}

		private class RestoreStepOption : SplitButtonOption, IRetryMenuElement
		{
			private AlternativeStepMenu menu;
			private AiEditSession2.ReplayableStep step;
			private RetryMenuItemKind kind;

			public RestoreStepOption(AlternativeStepMenu menu, AiEditSession2.ReplayableStep step)
			{
				this.menu = menu;
				this.step = step;
				Click += (sender, e) => menu.owner.RestoreStep(step);
			}

			public RetryMenuItemKind Kind
			{
				get => kind;
				set => kind = value;
			}

			/// <summary>
			/// Two options match when their Step members compare equal with ==.
			/// </summary>
			public bool MatchesStep(AiEditSession2.ReplayableStep other)
			{
				return step.Step == other.Step;
			}

			string IRetryMenuElement.Text => Text;
		}
	}

	/// <summary>
	/// Default is the zero value, which StartStep uses when no action is given or inferred.
	/// </summary>
	public enum StepAction
	{
		Default,
		Continue,
		Planning,
		Restart,
		Retry,
		Skip,
		Cancel,
	}

	/// <summary>
	/// Restore and Refinement take the prompt from the saved results rather than the original
	/// prompt; Standard keeps the original prompt and reopens the caret position.
	/// </summary>
	public enum EditRequestKind
	{
		Standard,
		Refinement,
		Restore,
	}

	private static class PromptKeys
	{
		public const string ElaborateRequest = "Refinement/ElaborateRequest";
		public const string GatherContext = "Context/GatherContext";
		public const string RefineWithHint = "Refinement/RefineWithHint";
		public const string AnswerQuestion = "Refinement/AnswerQuestion";
	}
}
