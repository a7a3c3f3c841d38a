/*
 * Shows clickable annotation links under editor lines and opens their popups or menus. For each
 * line, a layout pass reads the line's DataTag annotations. If any link has elements, it reuses or
 * creates a ModelImpl that owns a CodeAnnotationLabel; otherwise it uses a control-less
 * DummyTrackingModel. Assigning Tags points each tag's Model back at its model and rebuilds the
 * link wrappers the label binds to. When links change, the model either invalidates editor layout,
 * so the next pass picks the other model kind, or reapplies tags in place.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor.Interfaces;
using System;
using System.Linq;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	public partial class CodeAnnotationLabel : UserControl
	{
		/// <summary>
		/// Registered as styled properties, so values can come from styles or from local sets
		/// through the CLR wrappers below.
		/// </summary>
		public static readonly StyledProperty<IBrush> NormalColorProperty = StyledProperty<IBrush>.Register<CodeAnnotationLabel, IBrush>(nameof(NormalColor));

		public static readonly StyledProperty<IBrush> HoverColorProperty = StyledProperty<IBrush>.Register<CodeAnnotationLabel, IBrush>(nameof(HoverColor));

		public static readonly StyledProperty<IBrush> PushedColorProperty = StyledProperty<IBrush>.Register<CodeAnnotationLabel, IBrush>(nameof(PushedColor));

		/// <summary>
		/// Model is assigned before InitializeComponent, so a FontSize change raised while the XAML
		/// loads does not hit a null Model in OnPropertyChanged.
		/// </summary>
		public CodeAnnotationLabel(ModelImpl model)
		{
			this.Model = model;
			InitializeComponent();
		}

		public IBrush NormalColor
		{
			get => this.GetValue(NormalColorProperty);
			set => this.SetValue(NormalColorProperty, value);
		}


		public IBrush HoverColor
		{
			get => this.GetValue(HoverColorProperty);
			set => this.SetValue(HoverColorProperty, value);
		}

		public IBrush PushedColor
		{
			get => this.GetValue(PushedColorProperty);
			set => this.SetValue(PushedColorProperty, value);
		}

		/// <summary>
		/// Only FontSize is forwarded, because LinkFontSize is derived from it and its bindings
		/// must be told to re-read it.
		/// </summary>
		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == TemplatedControl.FontSizeProperty)
				Model.RaiseFontSizeChanged();
		}

		public ModelImpl Model { get; }

		public abstract class ModelBase : NotifyPropertyChangedImpl, IEditorAttachable, ILayoutPresenter, IAnnotationTagModel
		{
			/// <summary>
			/// Null means no tags; the Tags setter treats null and an empty array alike.
			/// </summary>
			protected DataTag[] _Tags;
			private readonly IRebuildable _Rebuilder;
			public ElementLayer Destination { get; }
			public abstract PresenterKind LayoutKind { get; }
			public abstract Control Control { get;  }
			public abstract void ArrangeOnLayer(IEditorLineContext ctx,  LayoutSlot bounds);
			public abstract Size Measure(Size availableSize);
			protected abstract bool IsIrrelevant(bool tagsChanged);
			/// <summary>
			/// The setter returns early for the same reference or the same tags in order. It clears
			/// the back-reference only on old tags that still point here, so a tag already taken by
			/// another model keeps its owner. Then it attaches the new tags, notifies, and calls
			/// ApplyTags, which may receive null.
			/// </summary>
			public DataTag[] Tags
			{
				get => _Tags; set
				{
					if (value == _Tags || (_Tags ?? Array.Empty<DataTag>()).SequenceEqual(value ?? Array.Empty<DataTag>()))
						return;
					foreach (var t in (_Tags ?? Array.Empty<DataTag>()))
						if (t.Model == this)
							t.Model = null;
					_Tags = value;
					foreach (var t in (_Tags ?? Array.Empty<DataTag>()))
						t.Model = this;
					OnPropertyChanged(nameof(Tags));

					ApplyTags(value);
				}
			}

			protected virtual void ApplyTags(DataTag[] tags)
			{
			}

			public ModelBase(IRebuildable rebuilder, ElementLayer destination)
			{
				_Rebuilder = rebuilder;
				Destination = destination;
			}

			public virtual void OnRemovedFromEditor()
			{
				Tags = null;
			}

			/// <summary>
			/// The argument is true when any tag now has a non-empty Links. For example, a
			/// ModelImpl whose links were all removed gets false, so IsIrrelevant returns true and
			/// layout is invalidated. The next pass then builds a DummyTrackingModel; otherwise the
			/// tags are simply reapplied.
			/// </summary>
			public virtual void OnLinksChanged(DataTag tag)
			{
				if (IsIrrelevant(Tags?.Any(t => !t.Links.IsNullOrEmpty()) == true))
					_Rebuilder?.InvalidateEditorLayout();
				else
					ApplyTags(Tags);
			}

			public virtual void ShowPopup(IClickableCodeAnnotationLink link, KeyboardEventArgs ctx)
			{
			}
		}

		public class ModelImpl : ModelBase, ILayoutPresenter, ILayoutAdjuster
		{
			private CodeAnnotationLabel _Label;
			public readonly IControlFactory PresenterCreator;

			public ModelImpl(IRebuildable rebuilder, ElementLayer destination, IControlFactory presenterCreator) : base(rebuilder, destination)
			{
				_Label = new CodeAnnotationLabel(this);
				this.PresenterCreator = presenterCreator;
			}

			/// <summary>
			/// Example: FontSize 14 gives 12.6.
			/// </summary>
			public double LinkFontSize => _Label.FontSize * 0.9;

			public ClickableLinkWrapper[] Links { get; private set; }

			protected override void ApplyTags(DataTag[] tags)
			{
				base.ApplyTags(tags);
				// Gathers, across all tags, every link whose Elements is non-empty; a null tag
				// array or null Links count as empty.
				var newLinks = tags.EnsureNotNull().SelectMany(t => t.Links.EnsureNotNull()).Where(l => !l.Elements.IsNullOrEmpty()).ToArray();
				// If the links are the same objects in the same order, the existing wrappers are
				// kept together with the PresentingButton each one holds.
				if (newLinks != null && Links != null && Enumerable.SequenceEqual(newLinks, Links.Select(l => l.Link)))
					return;

				// Old wrappers are disposed before the array is replaced.
				foreach (var l in Links ?? Array.Empty<ClickableLinkWrapper>())
					l.Dispose();

				Links = newLinks.ArraySelect(l => new ClickableLinkWrapper(this, l));
				OnPropertyChanged(nameof(Links));
			}
			/// <summary>
			/// Irrelevant once no tag has links, so a rebuild swaps in the dummy model.
			/// </summary>
			protected override bool IsIrrelevant(bool tagsChanged) => !tagsChanged;
			public override Control Control => _Label;
			public override PresenterKind LayoutKind => PresenterKind.Line;

			/// <summary>
			/// Stored by ArrangeOnLayer and applied later in PerformFinalAdjustments.
			/// </summary>
			private LayoutSlot _PendingBounds;

			public class ClickableLinkWrapper : IClickableLinkWrapper, IDisposable
			{
				private ModelImpl _ModelImpl;

				public IClickableCodeAnnotationLink Link { get; }

				/// <summary>
				/// True unless the link implements the highlight-hiding interface and asks to hide.
				/// </summary>
				public bool HighlightLink
				{
					get
					{
						var hh = Link as IClickableCodeAnnotationLinkWithHighlightHiding;
						return hh == null || !hh.HideHighlight;
					}
				}

				/// <summary>
				/// Set when the button loads; ShowPopup uses it to place a context menu under the
				/// clicked button.
				/// </summary>
				public Button PresentingButton { get; set; }

				public ClickableLinkWrapper(ModelImpl modelImpl, IClickableCodeAnnotationLink link)
				{
					_ModelImpl = modelImpl;
					Link = link;
				}

				public void Dispose()
				{
				}

			}

			public override void ArrangeOnLayer(IEditorLineContext ctx, LayoutSlot bounds)
			{
				_PendingBounds = bounds;
			}
			/// <summary>
			/// Zero width and a height of FontSize plus 2; for example, 14 reserves 16.
			/// </summary>
			public override Size Measure(Size availableSize) => new Size(0, _Label.FontSize + 2);

			/// <summary>
			/// Aligns the label with the line's first non-whitespace text; it needs ArrangeOnLayer
			/// to have stored _PendingBounds first.
			/// </summary>
			public void PerformFinalAdjustments(IEditorLineContext ctx)
			{
				var left = ctx.NonWhitespaceTextAreaRelativeToLine.Left;
				_PendingBounds.GetPixelPerfectCodeElementBoxBounds((int)left)
					.ApplyLayout(_Label, Destination);
			}

			internal void HandleClick(PortableKeyModifiers ctx, ClickableLinkWrapper clickableLinkWrapper)
			{
				clickableLinkWrapper.Link.HandleClick(ctx);
			}

			public void RaiseFontSizeChanged()
			{
				OnPropertyChanged(nameof(LinkFontSize));
			}

			/// <summary>
			/// The base call clears Tags, which can replace Links through ApplyTags; whatever
			/// wrappers remain are then disposed.
			/// </summary>
			public override void OnRemovedFromEditor()
			{
				base.OnRemovedFromEditor();
				foreach (var l in Links.EnsureNotNull())
					l.Dispose();
			}

			public override void ShowPopup(IClickableCodeAnnotationLink link, KeyboardEventArgs ctx)
			{
				// If no wrapper matches, the button is null and a menu opens at offset 0.
				var linkModel = Links?.FirstOrDefault(c => c.Link == link);

				_Label.PresentLinkContent(ctx, linkModel?.PresentingButton);

			}
		}

		/// <summary>
		/// Ties a popup to closable content: a close request from the content shuts the popup. Once
		/// the popup closes, both handlers are removed and closing support is turned off. The event
		/// subscriptions keep the instance alive.
		/// </summary>
		private class PopupMonitor
		{
			private Popup _MainPopup;
			private ControlQuery _Content;
			public PopupMonitor(Popup mainPopup, ControlQuery content)
			{
				this._MainPopup = mainPopup;
				this._Content = content;

				content.SupportsClosing = true;
				content.RequestClose += Content_RequestClose;
				_MainPopup.Closed += _MainPopup_Closed;
			}

			private void Content_RequestClose(object sender, EventArgs e)
			{
				_MainPopup.IsOpen = false;
			}

			private void _MainPopup_Closed(object sender, EventArgs e)
			{
				_MainPopup.Closed -= _MainPopup_Closed;
				_Content.RequestClose -= Content_RequestClose;
				_Content.SupportsClosing = false;
			}
		}

		/// <summary>
		/// The monitor is attached before the popup opens, so a close request that arrives early is
		/// still handled.
		/// </summary>
		public static void PresentUIElement(Popup mainPopup, ContentControl content, Control control, ControlQuery host)
		{
			content.Content = control;
			new PopupMonitor(mainPopup, host);
			mainPopup.IsLightDismissEnabled = true;
			mainPopup.Placement = PlacementMode.BottomEdgeAlignedLeft;
			mainPopup.Margin = new Avalonia.Thickness();
			mainPopup.IsOpen = true;
		}

		private void PresentLinkContent(KeyboardEventArgs ctx, Button presentingButton)
		{
			// A request while the popup is open is ignored instead of replacing the content.
			if (mainPopup.IsOpen)
				return;

			// A control from the factory takes precedence; the context menu is only the fallback
			// for menu queries.
			var control = Model.PresenterCreator.CreateControl(ctx.GetQuery());
			if (control != null)
			{
				PresentUIElement(mainPopup, popupContent, control, ctx.GetQuery());
				return;
			}

			if (ctx.GetQuery() is MenuControlQuery menuQuery)
			{
				var menu = ContextMenuFactory.CreateContextMenu(menuQuery, AppHost.FindHost(this, false));
				if (menu != null)
				{
					int offset = 0;
					if (presentingButton != null)
						offset = (int)(presentingButton.TranslatePoint(new Point(), this)?.X ?? 0);

					menu.HorizontalOffset = offset;
					menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
					menu.Open(this);
				}
			}
		}

		private void Link_Clicked(object sender, RoutedEventArgs e)
		{
			try
			{
				// Without a host, no modifiers are assumed.
				var modifiers = AppHost.FindHost(this, false)?.CurrentModifiers ?? default(PortableKeyModifiers);
				Model.HandleClick(modifiers, (sender as Button)?.DataContext as ModelImpl.ClickableLinkWrapper);
			}
			catch (Exception ex)
			{
				// Exceptions are reported here rather than escaping the click handler.
				AppHost.ReportException(this, ex);
			}
		}

		private void LinkButton_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is Button button && button.DataContext is ModelImpl.ClickableLinkWrapper wrapper)
				wrapper.PresentingButton = button;
		}

		public class ElementSource : ILayoutPassSource
		{
			public ElementSource(IControlFactory presenterCreator)
			{
				PresenterCreator = presenterCreator;
			}

			public IControlFactory PresenterCreator { get; }

			private class LayoutPass : ILayoutPass, IDisposable
			{
				private ElementSource _Source;
				private IEditorViewState _Ctx;

				public LayoutPass(ElementSource source, IEditorViewState ctx)
				{
					_Source = source;
					_Ctx = ctx;
				}

				public LayoutPassPhase Pass => LayoutPassPhase.Measure;

				public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext ctx, ILayoutPresenter previous)
				{
					// Lines with no DataTag annotations get no presenter.
					var tags = ctx.Line.GetAnnotations(false) ?.OfType<DataTag>().ToArray();
					if (tags.IsNullOrEmpty())
						return null;

					// Uses the same test as ApplyTags (a link with non-empty Elements) to choose
					// between a visible label and a tracking-only model. A previous presenter of
					// the matching type is reused, keeping its wrappers.
					if (!tags.SelectMany(t => t.Links.EnsureNotNull()).Where(l => !l.Elements.IsNullOrEmpty()).ToArray().IsNullOrEmpty())
					{
						var result = (previous as ModelImpl) ?? new CodeAnnotationLabel.ModelImpl(ctx.Rebuilder, ctx.InteractiveControlsLayer, _Source.PresenterCreator);
						result.Tags = tags;
						return result;
					}
					else
					{
						var result = (previous as DummyTrackingModel) ?? new DummyTrackingModel(ctx.Rebuilder, ctx.InteractiveControlsLayer);
						result.Tags = tags;
						return result;
					}
				}

				public void Dispose()
				{
				}
			}

			public ILayoutPass BeginLayoutPass(IEditorViewState ctx)
			{
				return new LayoutPass(this, ctx);
			}
		}

		/// <summary>
		/// Has no control and zero size; it only holds tags so their link changes reach
		/// OnLinksChanged. Once any tag gains links, IsIrrelevant returns true and layout is
		/// rebuilt into a ModelImpl.
		/// </summary>
		private class DummyTrackingModel : ModelBase
		{
			public DummyTrackingModel(IRebuildable rebuilder, ElementLayer destination) : base(rebuilder, destination)
			{
			}

			public override Control Control => null;

			protected override bool IsIrrelevant(bool tagsChanged) => tagsChanged;

			public override PresenterKind LayoutKind => PresenterKind.Line;

			public override void ArrangeOnLayer(IEditorLineContext ctx, LayoutSlot bounds)
			{
			}

			public override Size Measure(Size availableSize) => default;
		}
	}
}
