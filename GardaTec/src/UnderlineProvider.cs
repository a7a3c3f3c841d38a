/*
 * Stores editor messages such as errors and warnings as tracked ranges in a document, and exposes
 * them as underline highlights. RefreshUnderlines converts each message's range, optionally
 * turning tab-expanded columns into character offsets. It widens empty ranges to a token or to the
 * line end, then hands the result to the base store's UpdateRanges. Each stored entry is an
 * UnderlineSpan, which binds itself to its message through the message's Owner property. The
 * nested HighlightProvider builds one-line highlight blocks from those entries, and its Generation
 * counter, raised after a successful refresh or a source change, tells consumers to read them
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.IDE.Framework.Languages.EditorExtensions;

public class UnderlineProvider : TrackedRangeStore<IEditorMessage>
{
    private readonly HighlightProvider _highlightBlocks;

    public ITagCollection<CommonUnderlineType> Highlights
    {
        get { return _highlightBlocks; }
    }

    public UnderlineProvider(EditorDocument2 editor) : base(editor)
    {
        _highlightBlocks = new HighlightProvider(this);
    }

    protected override AnnotatedSpan<IEditorMessage> CreateEntry(IEditorMessage record, SourceRange range, string highlightContent)
    {
        // Every entry the base store creates is an UnderlineSpan bound to this provider, which is
        // what HighlightProvider and FindErrorAt filter on.
        return new UnderlineSpan(this, record, range, host);
    }

    /// <summary>
    /// Invalid coordinates, a missing line or a negative offset come back unchanged, so a negative
    /// offset survives to mean "whole line" in PixelPositionToOffsets.
    /// </summary>
    SourceCoordinates PixelPositionToOffset(SourceCoordinates sourceCoordinates, int tabSize)
    {
        if (!sourceCoordinates.Valid)
            return sourceCoordinates;
        var line = host.GetBufferInterface().GetLine(sourceCoordinates.Line).Content;
        if (line == null || sourceCoordinates.CharOffset < 0)
            return sourceCoordinates;

        return sourceCoordinates.WithCharOffset(new EditingParameters(tabSize, false).ColumnToCharOffset(line, sourceCoordinates.CharOffset));
    }

    SourceRange PixelPositionToOffsets(SourceRange ret, int? tabSize)
    {
        // A null tab size means the range is used as given; otherwise both ends are converted with
        // the message's Index value as the tab size.
        if (tabSize != null)
            ret = new SourceRange(PixelPositionToOffset(ret.InclusiveStart, tabSize.Value), PixelPositionToOffset(ret.ExclusiveEnd, tabSize.Value));

        if (ret.IsEmpty)
        {
            if (ret.InclusiveStart.CharOffset < 0)
            {
                var line2 = host.GetBufferInterface().GetLine(ret.InclusiveStart.Line);
                var len2 = TextHelper.StripLineEnding(line2.Content)?.Length ?? 0;
                return SourceRange.MakeSingleLine(ret.InclusiveStart.Line, len2, line2.GetIdentifier());
            }
            else
            {
                var defaultRange = host.GetTextUnitBoundaries(ret.InclusiveStart, TextLocationFlags.Token);
                // The end is the token start plus at least one, so an empty range still underlines
                // something: a token at offset 7 with length 0 gives an end of 8.
                return SourceRange.MakeSingleLine(ret.InclusiveStart.Line, ret.InclusiveStart.CharOffset, defaultRange.StartOffset + System.Math.Max(1, defaultRange.GetLength()));
            }
        }

        return ret;
    }

    public bool RefreshUnderlines(IEnumerable<IEditorMessage> records)
    {
        // If UpdateRanges reports false, the generation is not raised, so highlight consumers keep
        // their current blocks.
        if (!UpdateRanges(records?.Select(m => new TrackedRangeStore<IEditorMessage>.ValueRange(m, PixelPositionToOffsets(m.Range, m.Index))), false))
            return false;
        _highlightBlocks?.IncrementGeneration();
        return true;
    }

    public RelatedItemLocation FindErrorAt(DocumentChangedEventArgs args)
    {
        var line = args.Document.Source as TextLine;
        // Takes the first UnderlineSpan among the line's segment markers whose range contains the
        // location, and returns null when none matches.
        var span = line?.GetSegments()?.Select(m => m.GetMarker()).OfType<UnderlineSpan>().FirstOrDefault(m => m.Range.Contains(args.Location));
        if (span == null)
            return null;
        return span.ToMarker();
    }

    private class HighlightProvider : ITagCollection<CommonUnderlineType>, IGenerationCounter<CommonUnderlineType>
    {
        UnderlineProvider _dataSource;

        public HighlightProvider(UnderlineProvider dataSource)
        {
            _dataSource = dataSource;
        }

        public int Generation { get; private set; }

        public IEnumerable<HighlightBlock<CommonUnderlineType>> GetHighlightBlocks()
        {
            // Each block starts on the span's first line with length 1, so a message spanning
            // several lines highlights only its first line.
            return _dataSource.Entries.OfType<UnderlineSpan>().Select(record => new HighlightBlock<CommonUnderlineType>(record.UnderlineType, record.LineNumber, 1));
        }

        internal void IncrementGeneration()
        {
            Generation++;
        }
    }

    public class UnderlineSpan : AnnotatedSpan<IEditorMessage>, IChangeNotificationConsumer, IHighlightMarker, MessageTracker.IMessageBinding
    {
        readonly UnderlineProvider _dataSource;
        /// <summary>
        /// A missing anchor makes the lifted comparison false, so this is true only when both
        /// anchors exist and the end lies past the start.
        /// </summary>
        public bool HasEdits => EndAnchor?.GetOffset() > StartAnchor?.GetOffset();

        public CommonUnderlineType UnderlineType
        {
            get
            {
                // Error and FatalError both map to Error, and any kind other than Warning gets
                // None.
                if (Value.Bounds == BuildMessageKind.Error || Value.Bounds == BuildMessageKind.FatalError)
                    return CommonUnderlineType.Error;
                if (Value.Bounds == BuildMessageKind.Warning)
                    return CommonUnderlineType.Warning;
                return CommonUnderlineType.None;
            }
        }

        public int LineNumber => StartCoordinates.Line;

        public RelatedItemLocation ToMarker()
        {
            return new NamedSource(Value.Text);
        }

        public UnderlineSpan(UnderlineProvider dataSource, IEditorMessage record, SourceRange range, EditorDocument2 editorBuffer) : base(editorBuffer, range, record, null)
        {
            // Assigning through the overriding setter links record.Owner to this span.
            Value = record;
            _dataSource = dataSource;
        }

        public override IEditorMessage Value
        {
            get => base.Value;
            set
            {
                // The previous message's Owner is cleared first, so a message points only at the
                // span that currently holds it.
                var old = base.Value;
                if (old != null)
                    old.Owner = null;

                base.Value = value;

                if (value != null)
                    value.Owner = this;
            }
        }

        public override void Dispose()
        {
            // The owner link is released before base disposal so the message no longer refers to a
            // disposed span.
            var old = Value;
            if (old != null)
                old.Owner = null;
            base.Dispose();
        }

        public override string ToString() => $"({Range}): {Value.Text}";

        public void OnSourceChanged(LineSegment3 source)
        {
            // Edits to the span's source raise the shared generation so highlight blocks are
            // rebuilt.
            _dataSource?._highlightBlocks?.IncrementGeneration();
        }
    }
}
