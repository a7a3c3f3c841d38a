using Dravidor.ObjectSystem.Keyboard;

namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>
	/// What one attachment (a provider of outline augmentations, such as the AI edit session's scope
	/// tracker) shows for one outline node: the description its link row shows, and what a click on
	/// it does. SemanticOutlineAnnotation turns it into the clickable links of the node's label.
	/// </summary>
	public interface ICodeAnnotation
	{
		/// <summary>What the link row shows: a command with a glyph, or the context sizes of a scope; null for nothing.</summary>
		AnnotationContent2 Description { get; }

		/// <summary>Raised with the new description whenever it changes, so the link row is rebuilt.</summary>
		event ValueChangedHandler<ICodeAnnotation, AnnotationContent2> DescriptionChanged;

		/// <summary>
		/// The link handler that opens the annotation's popups. It is set while the annotation
		/// belongs to a live line tag of an editor and null otherwise, so the annotation does work
		/// (e.g. measuring sizes) only while it can be shown.
		/// </summary>
		IAnnotationLinkOwner Task { get; set; }

		/// <summary>The annotation is in a state of its own (e.g. its scope is highlighted), so its row gets an extra glyph link that activates it directly.</summary>
		bool HasHighlight { get; }

		void HandleClick(ActivationKind kind, PortableKeyModifiers modifiers);

		/// <summary>
		/// The annotation shows something of its own while no label shows its links (a highlight),
		/// so it is made again at once when its attachment changes, not when its links are next read.
		/// </summary>
		bool NeedsRebuild();
	}

	/// <summary>The content of an annotation's link row.</summary>
	public abstract class AnnotationContent2
	{
		/// <summary>A single command: its text, and a glyph before it (the default glyph for none).</summary>
		public sealed class NamedCommand2 : AnnotationContent2
		{
			public NamedCommand2(string description, CommonVectorGlyph glyph)
			{
				Description = description;
				Glyph = glyph;
			}

			public string Description { get; }

			public CommonVectorGlyph Glyph { get; }
		}

		/// <summary>
		/// The sizes (in characters) a scope takes in the context window when quoted in full and when
		/// quoted as an outline (brief). (0, 0) stands for sizes not measured yet.
		/// </summary>
		public sealed class IContextSource : AnnotationContent2
		{
			public IContextSource(int fullSize, int briefSize)
			{
				FullSize = fullSize;
				BriefSize = briefSize;
			}

			public int FullSize { get; }

			public int BriefSize { get; }

			/// <summary>True once the sizes were measured (a measured scope is never empty).</summary>
			public bool IsKnown() => FullSize > 0 || BriefSize > 0;

			/// <summary>"1,234 characters".</summary>
			public string FormatFullSize() => Pluralizer.Pluralize(FullSize, "character", Pluralizer.CountFormat.Default);

			public string FormatBriefSize() => Pluralizer.Pluralize(BriefSize, "character", Pluralizer.CountFormat.Default);
		}
	}

	/// <summary>
	/// What opens an annotation's popups: the handler of the annotation's links in the editor.
	/// </summary>
	public interface IAnnotationLinkOwner
	{
		/// <summary>Shows the items of the request in a popup under the annotation's link (the link of the given activation kind).</summary>
		void ShowPopup(ActivationKind kind, ItemsEventArgs request);
	}

	/// <summary>What holds the annotations of an outline node, one per attachment index (SemanticOutlineAnnotation).</summary>
	public interface IAnnotationLinkHost
	{
		ICodeAnnotation GetAnnotation(int index, bool create);
	}

	/// <summary>A link of an annotation row (a text and glyph button) that acts on a click.</summary>
	public interface AnnotationLinkBase : IClickableCodeAnnotationLink
	{
	}

	/// <summary>How a popup request is shown.</summary>
	[System.Flags]
	public enum ItemsEventFlags
	{
		None = 0,
	}

	/// <summary>
	/// The request of a link to show a view model (e.g. a scope's quoting choices, or a list of
	/// actions) in a popup: the editor's annotation label asks its control factory for the popup
	/// of the query, an ItemsQuery that carries the model.
	/// </summary>
	public class ItemsEventArgs : KeyboardEventArgs
	{
		public ItemsEventArgs(IItemsProvider items, ItemsEventFlags flags)
			: base(new ItemsQuery(items, flags))
		{
		}

		public IItemsProvider Items => ((ItemsQuery)GetQuery()).Items;

		public ItemsEventFlags Flags => ((ItemsQuery)GetQuery()).Flags;
	}

	/// <summary>The control query of an ItemsEventArgs: the popup factories (IElementSourceOwner) make the popup of Items.</summary>
	public class ItemsQuery : ControlQuery
	{
		public ItemsQuery(IItemsProvider items, ItemsEventFlags flags)
		{
			Items = items;
			Flags = flags;
		}

		public IItemsProvider Items { get; }

		public ItemsEventFlags Flags { get; }
	}
}

/// <summary>A view model that a popup of a code annotation shows (IModeSelector, IAnalysisPanel, a list of actions).</summary>
public interface IItemsProvider
{
}

/// <summary>A list of actions that a popup or a line's link row offers.</summary>
public interface ISelectableItems
{
	System.Collections.Generic.IEnumerable<EditAction> Items { get; }
}

/// <summary>A toggle button that an outline augmenter adds to the navigation bar above an editor.</summary>
public interface INavigationBarToggleButton : INavigationBarAttachment
{
	object Icon { get; }

	string ToolTip { get; }

	bool IsChecked { get; set; }
}
