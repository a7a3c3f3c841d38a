/*
 * Adds a toggle button to the navigation bar of each attached editor target. While the toggle is
 * on and no AI session is running, it also puts an annotation on each filterable outline symbol
 * that starts AI editing. The controller registers itself as an attachment factory; each
 * attachment it creates joins a shared set, and toggle or session changes refresh all of them.
 * Clicking an annotation shows a template popup when templates exist for the symbol's kind, and
 * otherwise begins an editing session at that symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using ObroVex.GUI.ToolWindows;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.SymbolIndexes;
using DravidorDevTools.Tools;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;

internal class AnnotationsToggleController : IAiSessionHost, IAttachmentFactory<IAttachmentTarget, IAttachment>, IDisposable
{
	private AIEditingEngine _engine;
	private IDisposable _subscription;
	private readonly AnnotationsToggleButton _toggleButton;
	/// <summary>
	/// Holds live attachments; each adds itself on construction and removes itself on Dispose, so
	/// refreshes reach only current targets.
	/// </summary>
	private HashSet<EditAnnotationAttachment> _attachments = new HashSet<EditAnnotationAttachment>();

	private void UpdateFilterList()
	{
		var state = IsAnnotationsEnabled;
		foreach (var attachment in _attachments)
			attachment.Refresh(state);
	}

	public AnnotationsToggleController(AIEditingEngine engine)
	{
		_engine = engine;
		_subscription = _engine.AugmentationRegistry?.Register(this);
		_toggleButton = new AnnotationsToggleButton(this);
		_engine.ActiveSessionChanged += (s, e) => UpdateFilterList();
	}

	public bool IsAnnotationsEnabled
	{
		// Annotations are suppressed while any session is active, which is why
		// ActiveSessionChanged refreshes the attachments.
		get => _toggleButton.IsChecked && _engine.ActiveSession == null;
	}

	public IAttachment CreateAttachment(IAttachmentTarget target) => new EditAnnotationAttachment(this, target);

	public void Dispose()
	{
		DisposeHelper.Dispose(ref _subscription);
	}

	private class AnnotationsToggleButton : NotifyPropertyChangedImpl, INavigationBarToggleButton
	{
		private readonly AnnotationsToggleController _controller;
		private bool _isChecked;

		public AnnotationsToggleButton(AnnotationsToggleController controller)
		{
			_controller = controller;
			// The initial state comes from the persisted project setting that the setter writes
			// back.
			_isChecked = _controller._engine.ProjectInfoProvider.store.Value.ShowNewEditAnnotations;
		}

		public object Icon => AIToolWindowType.AdvancedLinearSession;

		public string ToolTip => "Show AI editing links in code";

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				if (value == _isChecked)
					return;
				_isChecked = value;
				OnPropertyChanged(nameof(IsChecked));
				_controller.UpdateFilterList();
				_controller._engine.ProjectInfoProvider.store.MarkUnsaved().ShowNewEditAnnotations = value;
			}
		}
	}

	private class EditAnnotationAttachment : IAttachment, IDisposable
	{
		public readonly AnnotationsToggleController Owner;
		public readonly IAttachmentTarget Target;
		private IDisposable _registration;

		public EditAnnotationAttachment(AnnotationsToggleController owner, IAttachmentTarget target)
		{
			Owner = owner;
			Target = target;
			// Every target shows the same toggle button instance, so checking it in one bar
			// changes the state for all of them.
			_registration = target.CreateNavigationBar(Owner._toggleButton);
			Owner._attachments.Add(this);
		}

		public void Dispose()
		{
			Owner._attachments.Remove(this);
			DisposeHelper.Dispose(ref _registration);
		}

		public void Refresh(bool visible) => Target.Refresh();

		/// <summary>The outline was rebuilt: the links follow the current toggle state.</summary>
		public void Invalidate() => Refresh(Owner.IsAnnotationsEnabled);

		internal void ApplyTemplate(RootedSemanticOutlineNode scope, AIQuickEditTemplateBody editSessionTemplate)
		{
			var context = Owner._engine.WorkspaceServices.CreateStructuredEditingContext(scope, null);
			var session = Owner._engine.BeginEditingSession(context, false);
			session?.ApplyQuickEditTemplate(editSessionTemplate);
		}

		public ICodeAnnotation CreateScopeItem(RootedSemanticOutlineNode node)
		{
			// Nodes without the FilterableSymbol flag, and any node while annotations are off, get
			// no annotation.
			if (!Owner.IsAnnotationsEnabled)
				return null;
			var flags = node.Flags;
			const SemanticOutlineFlags required = SemanticOutlineFlags.FilterableSymbol;
			if ((flags & required) != required)
				return null;

			// hasData becomes true only when the template tree has a folder for the node's
			// non-default FilterableKind with at least one direct child; otherwise the annotation
			// gets no tree, and clicking it starts a session directly.
			var tree = Owner._engine.DocumentRouter.BuildTemplateTree();
			bool hasData = false;
			if (tree != null)
			{
				var kind = node?.FilterableKind;
				if (kind.HasValue && kind.Value != default(IndexableNameSubtype))
				{
					var folder = tree.GetIndexedFolder(kind.Value);
					if (folder?.DirectChildren?.Any() == true)
						hasData = true;
				}
			}
			return new BeginEditMenuItem(this, node, hasData ? tree : null);
		}

		public void OnDetached()
		{
		}

		private class BeginEditMenuItem : ICodeAnnotation, IDisposable
		{
			private readonly EditAnnotationAttachment _attachment;
			private readonly RootedSemanticOutlineNode _node;
			private readonly TemplateTree _tree;

			public event ValueChangedHandler<ICodeAnnotation, AnnotationContent2> DescriptionChanged;

			private readonly AnnotationContent2 _descriptor = new AnnotationContent2.NamedCommand2("Begin editing with AI", default(CommonVectorGlyph));

			public BeginEditMenuItem(EditAnnotationAttachment attachment, RootedSemanticOutlineNode node, TemplateTree tree)
			{
				_attachment = attachment;
				_node = node;
				_tree = tree;
			}

			public bool HasSymbols => _tree != null;

			/// <summary>
			/// Whether templates apply decides both highlighting and whether the annotation asks to
			/// be rebuilt.
			/// </summary>
			bool ICodeAnnotation.HasHighlight => HasSymbols;

			bool ICodeAnnotation.NeedsRebuild() => HasSymbols;

			public bool IsToggle => false;

			public IAnnotationLinkOwner Task { get; set; }

			public AnnotationContent2 Description => _descriptor;

			public void HandleClick(ActivationKind kind, PortableKeyModifiers modifiers)
			{
				// A primary click with templates lists the tree's actions for this node; choosing
				// one runs ApplyTemplate, which starts a session and applies that template.
				if (kind == ActivationKind.Primary && _tree != null)
				{
					var actions = _tree.BuildOutline(_node, _attachment.ApplyTemplate);
					Task?.ShowPopup(kind, new ItemsEventArgs(new ActionItemsSource(actions), default(ItemsEventFlags)));
					return;
				}

				var engine = _attachment.Owner._engine;
				var context = engine.WorkspaceServices.CreateStructuredEditingContext(_node, null);
				var settingsView = new ContextSettingsViewModel(engine, null, null);
				bool showScopePopup = engine.ProjectInfoProvider.store.Value.ShowScopePopupWhenStartingSession;
				// Ctrl inverts the ShowScopePopupWhenStartingSession setting. With the setting on,
				// a plain click shows the settings popup and Ctrl+click skips it; with the setting
				// off, it is the reverse.
				if (modifiers.HasFlag(PortableKeyModifiers.CtrlModifier) != showScopePopup)
				{
					var workspace = engine.IdeHost;
					// The popup is also withheld while the IDE's debug session controller reports
					// being active.
					bool canShowPopup = (workspace?.Cache?.DebugSession as IDebugSessionController)?.IsActive != true;
					if (canShowPopup)
						Task?.ShowPopup(kind, new ItemsEventArgs(settingsView, default(ItemsEventFlags)));
				}
				// The session starts whether or not the popup was shown; it is handed to the
				// settings view afterwards, so the view is created without one.
				var session = engine.BeginEditingSession(context, false);
				settingsView.Session = session;
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// Wraps the template actions for the popup; Selected is stored without raising a
			/// change notification.
			/// </summary>
			private class ActionItemsSource : NotifyPropertyChangedImpl, ISelectableItems, IItemsProvider
			{
				private bool _selected;
				private readonly IEnumerable<EditAction> _items;

				public ActionItemsSource(EditAction[] items)
				{
					_items = items;
				}

				public bool Selected
				{
					get => _selected;
					set => _selected = value;
				}

				public IEnumerable<EditAction> Items => _items;

				public event EventHandler ItemsChanged;
			}
		}
	}
}
