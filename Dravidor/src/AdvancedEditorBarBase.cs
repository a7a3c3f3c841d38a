/*
 * Provides left-edge editor margins that build one element for each visible line. EditorMarginBase
 * hosts those elements in a child layer and paints the editor background. Its LineLayoutPass
 * forwards every line to CreateLineElement. LineNumberMarginBase sizes itself from a character
 * count and builds glyph runs of each line's text, reusing them when possible, and
 * LineNumberMargin supplies the count and the text from the document.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

public abstract class EditorMarginBase : PortableSimpleControlWithChildren, IEditorLineItem, IEditorAdornment, ILayoutPassSource
{
	protected readonly AdvancedEditorPresenter Presenter;
	protected abstract ILayoutPresenter CreateLineElement(IEditorLineContext lineInfo, ILayoutPresenter existing);
	public Control Control => this;
	public PortableDirection Edge => PortableDirection.Left;
	public virtual int Order => 0;
	public ILayoutPassSource Layout => this;
	/// <summary>
	/// The layer handed to line elements is the same host added to Children in the constructor, so
	/// they render inside this clipped margin.
	/// </summary>
	public ElementLayer Layer => ChildContainer;

	protected PresenterVisualHost ChildContainer = new PresenterVisualHost();

	protected EditorMarginBase(AdvancedEditorPresenter editor)
	{
		this.Presenter = editor;
		Children.Add(ChildContainer);
		ClipToBounds = true;
	}

	public ILayoutPass BeginLayoutPass(IEditorViewState info) => new LineLayoutPass(this);

	/// <summary>
	/// Fills the whole margin with the editor's background brush before the child layer draws over
	/// it.
	/// </summary>
	protected override void OnRender(Avalonia.Media.DrawingContext context)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		context.DrawRectangle(Presenter.Background, null, rect);
	}

	protected class LineLayoutPass : ILayoutPass, IDisposable
	{
		EditorMarginBase m_Dad;

		public LineLayoutPass(EditorMarginBase dad)
		{
			this.m_Dad = dad;
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Measure;

		/// <summary>
		/// The pass holds no state of its own and passes each call to the margin's
		/// CreateLineElement.
		/// </summary>
		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext lineInfo, ILayoutPresenter existing) => m_Dad.CreateLineElement(lineInfo, existing);

		public void Dispose()
		{
		}
	}

	protected class LineTextRun : GlyphRunElement
	{
		private readonly EditorMarginBase m_Dad;
		private readonly double m_RequiredWidth;
		public LineTextRun(EditorMarginBase dad,
			GlyphRun producedRun, double[] cumulativeAdvances, IBrush foreground,
			int linespace, ElementLayer layoutInfo, string text, double requiredWidth) : base(producedRun, cumulativeAdvances, foreground,
				 linespace, layoutInfo, text)
		{
			m_Dad = dad;
			m_RequiredWidth = requiredWidth;
		}
	}
}

public abstract class LineNumberMarginBase : EditorMarginBase
{
	protected double measuredWidth;
	protected LineNumberMarginBase(AdvancedEditorPresenter editor) : base(editor)
	{
	}

	protected abstract string GetLineText(IEditorLineContext lineInfo);
	protected abstract int MaxTextWidthInCharacters { get; }

	/// <summary>
	/// Allows one monospace character per allowed digit plus padding on both sides, e.g. 8 × 5 + 4
	/// × 2 = 48. The result is also stored in measuredWidth and passed to the runs built later.
	/// </summary>
	protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
		=> new Avalonia.Size(measuredWidth = Presenter.GlyphFactory.MonospaceWidth * MaxTextWidthInCharacters + Presenter.PortableTheme.LineNumberBarPadding * 2, availableSize.Height);

	protected override ILayoutPresenter CreateLineElement(IEditorLineContext lineInfo, ILayoutPresenter existing)
	{
		if (lineInfo.ViewMode == EditorViewMode.NoText)
			return null;

		string txt = GetLineText(lineInfo);
		if (txt == null)
			return null;
		// An existing run with identical text is returned as is, so unchanged lines need no new
		// glyph run.
		if (existing is LineTextRun old && old.Text == txt)
			return old;
		var run = Presenter.GlyphFactory.CreateGlyphRun(txt, out var cumulativeAdvances);
		return new LineTextRun(this, run, cumulativeAdvances, Presenter.PortableTheme.LineNumberText, Presenter.GlyphFactory.LineHeight, Layer, txt, measuredWidth)
		{ LayoutKind = PresenterKind.Overlay };
	}
}


public class LineNumberMargin : LineNumberMarginBase
{
	public LineNumberMargin(AdvancedEditorPresenter editor) : base(editor)
	{
	}

	protected override int MaxTextWidthInCharacters
	{
		get
		{
			if (Presenter.Document is TextDocument doc)
				return doc.GetLineNumberBarWidth();
			// Falls back to five characters when the document is not a TextDocument.
			return 5;
		}
	}

	protected override string GetLineText(IEditorLineContext lineInfo)
	{
		// A null line yields null, which makes CreateLineElement return no element.
		return lineInfo.Line?.GetLineNumberText();
	}
}
