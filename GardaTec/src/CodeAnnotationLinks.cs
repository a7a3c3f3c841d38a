/*
 * Builds clickable link objects for code annotations. Each one exposes an array of elements to
 * display and a `HandleClick` that receives the key modifiers of the click. `CallbackLink`
 * forwards the click to a delegate, and `ContextWindowLink` forwards it to an annotation.
 * `SeparatorLink` is an inert " or " label. `ContextMenuItems` assembles four `MenuItemLink`s
 * whose clicks all return to the owner, which maps the clicked item to an `ActivationKind` and
 * calls a single execute callback.
 */
using System;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Tools;

internal static class CodeAnnotationLinks
{
	public class CallbackLink : AnnotationLinkBase, IClickableCodeAnnotationLink
	{
		private readonly Action<PortableKeyModifiers> _handler;
		private readonly IUniversalCodeAnnotationElement[] _elements;

		public IUniversalCodeAnnotationElement[] Elements { get { return _elements; } }

		public CallbackLink(Action<PortableKeyModifiers> handler, params IUniversalCodeAnnotationElement[] elements)
		{
			_handler = handler;
			// A null `elements` array leaves `_elements` null. Otherwise null entries and text
			// elements with null `Text` are dropped, so (a, null, Text(null)) becomes (a).
			_elements = elements?.ArrayWhere(e =>
			{
				if (e == null)
					return false;
				if (e is TextAnnotationElement t && t.Text == null)
					return false;
				return true;
			});
		}

		public void HandleClick(PortableKeyModifiers modifiers)
		{
			// With a null handler the click does nothing.
			_handler?.Invoke(modifiers);
		}
	}

	public class SeparatorLink : IClickableCodeAnnotationLink, IClickableCodeAnnotationLinkWithHighlightHiding
	{
		/// <summary>
		/// One fixed text element, plus hidden highlight and an empty click handler, make this a
		/// non-interactive separator between clickable items.
		/// </summary>
		private readonly IUniversalCodeAnnotationElement[] _elements = new IUniversalCodeAnnotationElement[] { new TextAnnotationElement(" or ") };
		public bool HideHighlight => true;
		public IUniversalCodeAnnotationElement[] Elements => _elements;
		public void HandleClick(PortableKeyModifiers modifiers)
		{
		}
	}

	public class ContextWindowLink : AnnotationLinkBase, IClickableCodeAnnotationLink
	{
		/// <summary>
		/// May be null, in which case `HandleClick` does nothing.
		/// </summary>
		private ICodeAnnotation _annotation;
		private readonly IUniversalCodeAnnotationElement[] _elements;

		public IUniversalCodeAnnotationElement[] Elements => _elements;

		public ContextWindowLink(ICodeAnnotation annotation)
		{
			_annotation = annotation;

			_elements = new IUniversalCodeAnnotationElement[] { new GlyphAnnotationElement((CommonVectorGlyph)4) };
		}

		public void HandleClick(PortableKeyModifiers modifiers)
		{
			// Always passes `ActivationKind.Default` along with the caller's modifiers.
			_annotation?.HandleClick(ActivationKind.Default, modifiers);
		}
	}

	public class ContextMenuItems
	{
		MenuItemLink _prefix;
		MenuItemLink _contextWindowToken;
		MenuItemLink _orSeparator;
		MenuItemLink _fulltextToken;
		Action<ActivationKind, PortableKeyModifiers> _execute;

		public ContextMenuItems(AnnotationContent2.IContextSource source, Action<ActivationKind, PortableKeyModifiers> execute)
		{
			_execute = execute;
			// The prefix and separator get fixed text and a hidden highlight. The two tokens start
			// with null elements and are filled in by `UpdateLabels` just below.
			_prefix = new MenuItemLink(this, "Add to context window: ") { HideHighlight = true };
			_contextWindowToken = new MenuItemLink(this, null);
			_orSeparator = new MenuItemLink(this, " or ") { HideHighlight = true };
			_fulltextToken = new MenuItemLink(this, null);

			UpdateLabels(source);
		}

		public AnnotationLinkBase[] Items
		{
			// A new array is built on each call, in display order: prefix, context-window token,
			// separator, full-text token.
			get { return new AnnotationLinkBase[] { _prefix, _contextWindowToken, _orSeparator, _fulltextToken }; }
		}

		/// <summary>
		/// When the source is known, the tokens show sizes in parentheses from
		/// `FormatBriefSize`/`FormatFullSize`; otherwise they show the fixed words "outline" and
		/// "full". Each assignment goes through the `Elements` setter and raises a change
		/// notification, so this can be called again later to refresh labels.
		/// </summary>
		public void UpdateLabels(AnnotationContent2.IContextSource source)
		{
			if (source.IsKnown())
			{
				_contextWindowToken.Elements = new IUniversalCodeAnnotationElement[] { new GlyphAnnotationElement((CommonVectorGlyph)2), new TextAnnotationElement("(" + source.FormatBriefSize() + ")") };
				_fulltextToken.Elements = new IUniversalCodeAnnotationElement[] { new GlyphAnnotationElement((CommonVectorGlyph)1), new TextAnnotationElement("(" + source.FormatFullSize() + ")") };
			}
			else
			{
				_contextWindowToken.Elements = new IUniversalCodeAnnotationElement[] { new GlyphAnnotationElement((CommonVectorGlyph)2), new TextAnnotationElement("outline") };
				_fulltextToken.Elements = new IUniversalCodeAnnotationElement[] { new GlyphAnnotationElement((CommonVectorGlyph)1), new TextAnnotationElement("full") };
			}
		}

		/// <summary>
		/// Items are matched by reference. Clicks on the prefix or separator still invoke
		/// `_execute`, with `ActivationKind.None`.
		/// </summary>
		private void HandleClick(MenuItemLink clickedElement, PortableKeyModifiers modifiers)
		{
			ActivationKind clickType = ActivationKind.None;
			if (clickedElement == _contextWindowToken)
				clickType = ActivationKind.ContextWindow;
			else if (clickedElement == _fulltextToken)
				clickType = ActivationKind.Fulltext;

			_execute?.Invoke(clickType, modifiers);
		}

		class MenuItemLink : NotifyPropertyChangedImpl, AnnotationLinkBase, IClickableCodeAnnotationLink, IClickableCodeAnnotationLinkWithHighlightHiding
		{
			ContextMenuItems _owner;
			IUniversalCodeAnnotationElement[] _elements;
			bool _hideHighlight;

			/// <summary>
			/// With null text, `Elements` stays null and no change notification is raised until it
			/// is assigned.
			/// </summary>
			public MenuItemLink(ContextMenuItems owner, string text = null)
			{
				_owner = owner;

				if (text != null)
					Elements = new IUniversalCodeAnnotationElement[] { new TextAnnotationElement(text) };
			}

			public IUniversalCodeAnnotationElement[] Elements
			{
				get { return _elements; }
				set
				{
					_elements = value;
					// Notifies listeners so a displayed label refreshes when `UpdateLabels`
					// replaces it.
					OnPropertyChanged(nameof(Elements));
				}
			}

			public bool HideHighlight
			{
				get => _hideHighlight;
				set => _hideHighlight = value;
			}

			public void HandleClick(PortableKeyModifiers modifiers)
			{
				// Routes every item's click through the owner's single private handler, which
				// decides the activation kind.
				_owner.HandleClick(this, modifiers);
			}
		}
	}
}
