/*
 * Provides the view models behind the scope popups for an AI edit session. ModeOption pairs a full
 * or brief quoting mode with a glyph and a label. ScopeItemViewModel lets the user switch one
 * semantic scope of the request between those modes, or remove it from the request.
 * ContextSettingsViewModel shows the attached session's scope analysis status, prompt size text
 * and scope configurator. It repeats the property changes of the session and its request context
 * as its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;
using DravidorDevTools.Parsing.SemanticOutline;
using ObroVex.GUI.Models;

/// <summary>
/// A quoting mode that is neither Brief nor Full leaves Glyph at its default value and Text null.
/// </summary>
public class ModeOption
{
	private const CommonVectorGlyph FullContentsGlyph = (CommonVectorGlyph)1;
	private const CommonVectorGlyph BriefListGlyph = (CommonVectorGlyph)2;

	private readonly CommonVectorGlyph _glyph;
	private readonly string _text;
	private readonly ReferencedNodeQuotingMode _quoting;

	public CommonVectorGlyph Glyph => _glyph;

	public string Text => _text;

	public ReferencedNodeQuotingMode Quoting => _quoting;

	public ModeOption(ReferencedNodeQuotingMode quoting)
	{
		if (quoting is ReferencedNodeQuotingMode.Brief)
		{
			_glyph = BriefListGlyph;
			_text = "Brief list of members (read-only)";
		}
		else if (quoting is ReferencedNodeQuotingMode.Full)
		{
			_glyph = FullContentsGlyph;
			_text = "Full contents (editable)";
		}
		_quoting = quoting;
	}
}

internal class ScopeItemViewModel : NotifyPropertyChangedImpl, IModeSelector, IItemsProvider
{
	bool _isSelected;
	ModeOption currentMode;
	readonly AuxiliaryScopeItem.SemanticScope _item;
	readonly AiEditSession _session;

	public bool IsSelected
	{
		get => _isSelected;
		set => _isSelected = value;
	}

	public event EventHandler Invalidated;

	/// <summary>
	/// Starts with fresh Full and Brief options in that order; the constructor may swap one of them
	/// for an option that wraps the item's own quoting instance.
	/// </summary>
	ModeOption[] modes = new ModeOption[] { new ModeOption(new ReferencedNodeQuotingMode.Full()), new ModeOption(new ReferencedNodeQuotingMode.Brief()) };

	public ScopeItemViewModel(AuxiliaryScopeItem.SemanticScope item)
	{
		_item = item ?? throw new Exception("Missing scope item");
		var quoting = item.QuotingMode;
		_session = item.Session;

		// Matching is by runtime type because the item's quoting is a different instance; for
		// example, an item quoted Brief replaces modes[1] and makes it current. A null QuotingMode
		// matches nothing, so the current mode falls back to modes[0], the Full option.
		for (int i = 0; i < modes.Length; i++)
		{
			if (modes[i].Quoting.GetType() == quoting?.GetType())
				modes[i] = currentMode = new ModeOption(quoting);
		}

		if (currentMode == null)
			currentMode = modes[0];
	}

	public IEnumerable<ModeOption> Modes { get { return modes; } }

	public ModeOption Mode
	{
		get { return currentMode; }
		set
		{
			if (value == null)
				return;
			// The item's quoting is assigned first, so if that throws, currentMode stays
			// unchanged, no notification is raised and the error is reported through the session's
			// host.
			try
			{
				_item.QuotingMode = value.Quoting;
				currentMode = value;
				OnPropertyChanged("Mode");
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_session.host, ex);
			}
		}
	}

	public string ShortName => _item.Name;

	/// <summary>
	/// Removes this scope from the session's request context, then raises Invalidated so
	/// subscribers can react to the removal.
	/// </summary>
	public void Apply()
	{
		_session.RequestContext.RemoveScope(_item);
		Invalidated?.Invoke(this, EventArgs.Empty);
	}
}

public class ContextSettingsViewModel : NotifyPropertyChangedImpl, IAnalysisPanel, IItemsProvider
{
	bool _isSelected;
	readonly AIEditingEngine _engine;
	AiEditSession _session;
	readonly string _caption;

	public ContextSettingsViewModel(AIEditingEngine engine, AiEditSession session, string caption)
	{
		_engine = engine;
		_caption = caption;
		Session = session;
	}

	/// <summary>
	/// The session whose scope analysis the view shows; it may be attached after the view was made
	/// (the view is shown before the session starts). The view follows the session's status and its
	/// request's configurator and size.
	/// </summary>
	public AiEditSession Session
	{
		get => _session;
		// Handlers are detached from the old session and its request context before the new ones
		// are attached, so a replaced session stops notifying this view. Every derived property
		// reads through _session, so all of them are raised afterwards.
		set
		{
			if (_session == value)
				return;
			if (_session != null)
			{
				_session.PropertyChanged -= HandleContextChanged;
				if (_session.RequestContext != null)
					_session.RequestContext.PropertyChanged -= HandleRequestContextChanged;
			}
			_session = value;
			if (_session != null)
			{
				_session.PropertyChanged += HandleContextChanged;
				if (_session.RequestContext != null)
					_session.RequestContext.PropertyChanged += HandleRequestContextChanged;
			}
			OnPropertyChanged(nameof(Session));
			OnPropertyChanged(nameof(ScopeAnalysisStatus));
			OnPropertyChanged(nameof(TotalSizeText));
			OnPropertyChanged(nameof(Configurator));
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	void HandleContextChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(AiEditSession.ScopeAnalysisStatus))
			OnPropertyChanged(nameof(ScopeAnalysisStatus));
	}

	public bool ShowPopupAutomatically
	{
		// The getter reads store.Value, while the setter writes through store.MarkUnsaved().
		get => _engine.ProjectInfoProvider.store.Value.ShowScopePopupWhenStartingSession;
		set
		{
			_engine.ProjectInfoProvider.store.MarkUnsaved().ShowScopePopupWhenStartingSession = value;
			OnPropertyChanged("ShowPopupAutomatically");
		}
	}

	public StatusReport ScopeAnalysisStatus => _session?.ScopeAnalysisStatus;

	/// <summary>
	/// These yield null while no session is attached.
	/// </summary>
	public string TotalSizeText => _session?.RequestContext.PromptMetrics.TotalSizeText;

	public IReferenceScopeOptions Configurator => _session?.RequestContext.ScopeEditor;

	public string Caption => _caption;

	public bool IsSelected => _isSelected;

	/// <summary>
	/// Maps request-context property names to this view's properties; any other name is ignored.
	/// </summary>
	void HandleRequestContextChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "PrimaryScopeConfigurator")
			OnPropertyChanged(nameof(Configurator));

		if (e.PropertyName == "PromptMetrics")
			OnPropertyChanged(nameof(TotalSizeText));
	}

	public event EventHandler Changed;

	/// <summary>
	/// Does nothing while no session is attached.
	/// </summary>
	public void Refresh()
	{
		_session?.ShowContextFineTuning();
	}
}
