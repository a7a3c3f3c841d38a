using DravidorDevTools.Editor.Coordinates;

/// <summary>A region of a document that the editor can fold (a parsed region, or a fold over changed code).</summary>
public interface FoldingRegion
{
	bool IsCollapsed { get; }

	/// <summary>Folds or unfolds the region; folds made through an ILayoutChangeSource callback are not the user's choice and are not saved.</summary>
	void SetCollapsed(bool collapsed, ICollapseCallback callback);
}

/// <summary>A span of a document whose edges the editor tracks across edits (a highlight, a fold, a jump target).</summary>
public interface IRegionState
{
}

/// <summary>What keeps the foldable regions of a document (its CollapsibleRegionStore).</summary>
public interface ICollapsibleRegionProvider
{
}

/// <summary>A highlighted span of a document.</summary>
public interface ITextHighlight2
{
	SourceRange Range { get; }
}

/// <summary>A line tag or span that gives the editor highlighted ranges (a highlight, a diff line, a detail).</summary>
public interface IHighlightSource
{
}

/// <summary>An inline element that shows a text in place of a range (the placeholder of a folded region).</summary>
public interface IOutlineTextSource
{
	string Text { get; }
}

/// <summary>The source of a run of a line that is not plain text: an inline element with the object it stands for.</summary>
public interface IOutlineDataSource
{
	object Data { get; }
}

/// <summary>An inline element with a frame of its own, drawn on a layer of the line.</summary>
public interface IOutlineDecorated
{
	RegionDecoration Decoration { get; set; }
}

/// <summary>The frame around an inline element; None draws it as plain text.</summary>
public enum RegionDecoration
{
	None = 0,
}

public partial class Folding
{
	/// <summary>A folded or open region as the saved syntax exports write it: its range, placeholder text and state.</summary>
	public class FoldingDescriptor
	{
		public FoldingDescriptor(SourceRange range, string label, bool isCollapsed)
		{
			Range = range;
			Label = label;
			IsCollapsed = isCollapsed;
		}

		public SourceRange Range { get; }

		public string Label { get; }

		public bool IsCollapsed { get; }
	}
}
