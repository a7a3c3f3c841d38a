using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Xunit;

namespace Dravidor.Tests
{
    public class EditorTests
    {
        static EditorDocument CreateDocument(string text, bool readOnly = false)
        {
            var doc = new EditorDocument(null, new DocumentOptions(null), false, null, null);
            doc.InsertText(new SourceCoordinates(0, 0), text);
            doc.SetReadOnly(readOnly);
            return doc;
        }

        static (Window window, AdvancedEditorPresenter editor) Show(EditorDocument doc, int height = 200)
        {
            var editor = new AdvancedEditorPresenter(doc, AdvancedEditorPresenter.AdvancedEditorPresenterFlags.None);
            var window = new Window { Width = 400, Height = height, Content = editor };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return (window, editor);
        }

        class Link : IClickableCodeAnnotationLink
        {
            public IUniversalCodeAnnotationElement[] Elements { get; set; } = Array.Empty<IUniversalCodeAnnotationElement>();
            public List<PortableKeyModifiers> Clicks { get; } = new List<PortableKeyModifiers>();
            public void HandleClick(PortableKeyModifiers modifiers) => Clicks.Add(modifiers);
        }

        class TextElement : ITextBasedCodeAnnotationElement
        {
            public TextElement(string text) => Text = text;
            public string Text { get; }
        }

        class NoControls : IControlFactory
        {
            public Control CreateControl(ControlQuery query) => null;
        }

        class StatusBrushes : IBrushProvider<TextLineStatusKind>
        {
            public IBrush GetBrush(TextLineStatusKind key) => Brushes.Orange;
        }

        [AvaloniaFact]
        public void StatusMarginShowsTheDiffMarksWhileAReviewIsActive()
        {
            var doc = CreateDocument("a\nb");
            doc.GetLine(0).Status = TextLineStatusKind.Modified;
            doc.AttachAnnotation(1, new DiffAnnotation(DiffLineStatus.Added, null));
            var (_, editor) = Show(doc);
            var margin = new DiffStatusMargin(editor, new StatusBrushes());
            editor.AddEditorBar(margin);
            string Marks()
            {
                Dispatcher.UIThread.RunJobs();
                return string.Join(",", ((Avalonia.Visual)margin.Layer).GetVisualChildren().Select(v => v.GetType().Name));
            }

            Assert.Equal("StatusIconElement", Marks());
            margin.SetReviewActive(true);
            Assert.Equal("DiffMarkElement", Marks());
            margin.SetReviewActive(false);
            Assert.Equal("StatusIconElement", Marks());
        }

        class Overlay : IClosableOverlay
        {
            public object PresentableControl { get; } = new TextBlock { Text = "x = 1" };
            public List<bool> Displayed { get; } = new List<bool>();
            public void OnIsDisplayedChanged(bool isDisplayed) => Displayed.Add(isDisplayed);
            public event ChangeEventHandler<IClosableOverlay> RequestingClose;
            public void Close() => RequestingClose?.Invoke(this, EventArgs.Empty);
        }

        class OverlayWatcher : ILayoutPassSource
        {
            public bool LastSeen;
            public ILayoutPass BeginLayoutPass(IEditorViewState state)
            {
                LastSeen = state.HasLineLinkedOverlay;
                return null;
            }
        }

        [AvaloniaFact]
        public void OverlayTiedToALineIsShownUntilItAsksToClose()
        {
            var (_, editor) = Show(CreateDocument("int x = 1;\nreturn x;"));
            var watcher = new OverlayWatcher();
            editor.AddCustomElementSource(watcher);
            var overlay = new Overlay();
            editor.SetLineAttachedOverlay(overlay, 0);
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(((Control)overlay.PresentableControl).GetVisualRoot());
            Assert.True(watcher.LastSeen);

            overlay.Close();
            Dispatcher.UIThread.RunJobs();
            Assert.Null(((Control)overlay.PresentableControl).GetVisualRoot());
            Assert.False(watcher.LastSeen);
            Assert.Equal(new[] { true, false }, overlay.Displayed);
        }

        class PassRecorder : ILayoutPassSource, ILayoutPass
        {
            readonly List<LayoutPassPhase> _Log;

            public PassRecorder(List<LayoutPassPhase> log, LayoutPassPhase pass)
            {
                _Log = log;
                Pass = pass;
            }

            public LayoutPassPhase Pass { get; }
            public ILayoutPass BeginLayoutPass(IEditorViewState state) => this;

            public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext context, ILayoutPresenter template)
            {
                _Log.Add(Pass);
                return null;
            }

            public void Dispose()
            {
            }
        }

        [AvaloniaFact]
        public void ElementSourcesOfALineRunInTheOrderOfTheirPasses()
        {
            var (_, editor) = Show(CreateDocument("a"));
            var log = new List<LayoutPassPhase>();
            foreach (var pass in new[] { LayoutPassPhase.Decorations, LayoutPassPhase.Measure, LayoutPassPhase.BeforeText })
                editor.AddCustomElementSource(new PassRecorder(log, pass));
            Dispatcher.UIThread.RunJobs();
            log.Clear();
            editor.InvalidateEditorLayout();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { LayoutPassPhase.Measure, LayoutPassPhase.BeforeText, LayoutPassPhase.Decorations }, log);
        }

        [AvaloniaFact]
        public void LineNumberBarNumbersTheVisibleLines()
        {
            var (_, editor) = Show(CreateDocument("alpha\nbeta\ngamma"));
            var numbers = editor.GetVisualDescendants().OfType<GlyphRunElement>().Select(e => e.Text).ToArray();
            Assert.Equal(new[] { "1", "2", "3" }, numbers);
        }

        [AvaloniaFact]
        public void TypingGoesInAtTheCaretUnlessTheDocumentIsReadOnly()
        {
            var doc = CreateDocument("ac");
            var (window, editor) = Show(doc);
            editor.Focus();
            doc.GetController().SetCaretPosition(new SourceCoordinates(0, 1), LineRevealMode.None);
            window.KeyTextInput("b");
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Assert.Equal("ab\nc", doc.GetText());
            Assert.Equal(new SourceCoordinates(1, 0), doc.GetController().CaretPosition);

            window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
            Assert.Equal("abc", doc.GetText());

            doc.SetReadOnly(true);
            window.KeyTextInput("x");
            Assert.Equal("abc", doc.GetText());
        }

        [AvaloniaFact]
        public void ScrollingPastTheEndGoesAsFarAsTheProportionAllowsUnlessLimitedAsInATerminal()
        {
            var doc = CreateDocument(string.Join("\n", Enumerable.Range(1, 50).Select(i => "line " + i)));
            var (_, editor) = Show(doc);
            editor.ScrollToLine(int.MaxValue);
            int lastAtBottom = editor.FirstVisibleLine;
            Assert.True(lastAtBottom < 49 && lastAtBottom + editor.VisibleLineCount >= 50);

            editor.ScrollToEndProportion = 1;
            editor.ScrollToLine(int.MaxValue);
            Assert.Equal(49, editor.FirstVisibleLine);

            editor.EnableTerminalScrollingLimits = true;
            editor.ScrollToLine(int.MaxValue);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(lastAtBottom, editor.FirstVisibleLine);
        }

        [AvaloniaFact]
        public void AutoHiddenScrollBarsShowOnlyWhileTheTextOverflows()
        {
            var doc = CreateDocument(string.Join("\n", Enumerable.Range(1, 50).Select(i => "line " + i)));
            var (_, editor) = Show(doc);
            editor.AutoHideVScrollBar = editor.AutoHideHScrollBar = true;
            Dispatcher.UIThread.RunJobs();
            var bars = editor.GetVisualChildren().OfType<Control>().Where(c => c is AdvancedScrollBar || c is IScrollBarAdornment);
            Assert.Equal(new[] { true, false }, bars.Select(b => b.IsVisible));

            doc.ApplyEdits(null, new[] { new TextEdit(new SourceRange(new SourceCoordinates(1, 0), new SourceCoordinates(int.MaxValue, int.MaxValue)), "") });
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain(true, bars.Select(b => b.IsVisible));
        }

        class Completion : ICompletionModel
        {
            public List<string> Log { get; } = new List<string>();
            public object Control { get; } = new TextBlock { Text = "printf" };
            public event Action CloseRequested;
            public void OnCaretMoved(SourceCoordinates caret) => Log.Add("caret " + caret.CharOffset);
            public InterceptResult OnCharacterIntercepted(char ch)
            {
                Log.Add("char " + ch);
                return new InterceptResult { MarkHandled = ch == '\t' };
            }
            public bool OnCompletionKeyIntercepted(CompletionKey key)
            {
                Log.Add("key " + key);
                return true;
            }
            public void CommitSelection() => CloseRequested?.Invoke();
            public void RefilterCollection() { }
            public void Dispose() => Log.Add("disposed");
        }

        [AvaloniaFact]
        public void CompletionPopupTakesTheKeysUntilItAsksToClose()
        {
            var doc = CreateDocument("pr");
            var (window, editor) = Show(doc);
            editor.Focus();
            doc.GetController().SetCaretPosition(new SourceCoordinates(0, 2), LineRevealMode.None);
            var model = new Completion();
            editor.ShowCompletionPopup(new CompletionPopupRequest(model, new SourceCoordinates(0, 0)));
            Assert.NotNull(((Control)model.Control).GetVisualRoot());

            window.KeyTextInput("i");
            window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
            window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.None);
            Assert.Equal("pri", doc.GetText());
            model.CommitSelection();
            Dispatcher.UIThread.RunJobs();
            Assert.Null(((Control)model.Control).GetVisualRoot());
            Assert.Equal(new[] { "char i", "caret 3", "key Down", "char \t", "disposed" }, model.Log);
        }

        [AvaloniaFact]
        public void TextPositionsAndEditorPixelsMapOntoEachOther()
        {
            var doc = CreateDocument("alpha\nbeta");
            var (_, editor) = Show(doc);
            var point = editor.TranslateCoordinatesToPosition(new SourceCoordinates(1, 2)).Value;
            var marker = editor.PixelCoordinatesToVisualPosition(point + new Avalonia.Point(1, 2));
            Assert.Equal((1, 2), (marker.Line, marker.Offset));
            Assert.True(editor.GetLineBottom(1) > point.Y);
            Assert.False(editor.PixelCoordinatesToVisualPosition(new Avalonia.Point(5, -3)).IsValid());
        }

        [AvaloniaFact]
        public void RestingThePointerOverTheTextAsksForATooltip()
        {
            var (window, editor) = Show(CreateDocument("counter++;"));
            editor.EnableTooltipManager = true;
            editor.SetTooltipDelay(50);
            var asked = new List<int>();
            editor.ProvideTooltipContent += (s, e) =>
            {
                asked.Add(editor.PixelCoordinatesToVisualPosition(e.MouseArgs.GetPosition(editor)).Line);
                e.ShowTooltip("int counter");
            };
            var at = editor.TranslateCoordinatesToPosition(new SourceCoordinates(0, 3)).Value + new Avalonia.Point(0, 4);
            window.MouseMove(at);
            // The hover delay runs on dispatcher timers, which only the dispatcher's loop drives.
            Dispatcher.UIThread.MainLoop(new System.Threading.CancellationTokenSource(500).Token);
            Assert.Equal(new[] { 0 }, asked);
        }

        [AvaloniaFact]
        public void UndoStateBringsTheTextBack()
        {
            var doc = CreateDocument("int x;");
            var (_, editor) = Show(doc);
            var state = editor.CreateUndoStateReference();
            Assert.False(state.HasEditsSince);
            doc.InsertText(new SourceCoordinates(0, 0), "static ");
            Assert.True(state.HasEditsSince);
            state.RevertToState();
            Assert.Equal("int x;", doc.GetText());
            Assert.False(state.HasEditsSince);
        }

        [AvaloniaFact]
        public void MovingTheCaretToTheEndWithBottomRevealScrollsTheLastLineIntoView()
        {
            var doc = CreateDocument(string.Join("\n", Enumerable.Range(1, 200).Select(i => "line " + i)));
            var (_, editor) = Show(doc);
            Assert.Equal(0, editor.FirstVisibleLine);

            doc.GetController().SetCaretPosition(new SourceCoordinates(int.MaxValue, 0), LineRevealMode.Bottom);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(new SourceCoordinates(199, 0), doc.GetController().CaretPosition);
            Assert.True(editor.FirstVisibleLine > 150);
            var numbers = editor.GetVisualDescendants().OfType<GlyphRunElement>().Select(e => e.Text).ToArray();
            Assert.Contains("200", numbers);
            Assert.DoesNotContain("1", numbers);
        }

        [AvaloniaFact]
        public void CodeAnnotationLabelAboveALineRunsTheClickedLink()
        {
            var doc = CreateDocument("int a;\nint b;\nint c;");
            var link = new Link { Elements = new IUniversalCodeAnnotationElement[] { new TextElement("3 references") } };
            doc.AttachAnnotation(1, new DataTag(link));
            var (_, editor) = Show(doc);
            editor.AddCustomElementSource(new CodeAnnotationLabel.ElementSource(new NoControls()));
            Dispatcher.UIThread.RunJobs();

            var label = editor.GetVisualDescendants().OfType<CodeAnnotationLabel>().Single();
            var lineHeight = editor.GlyphFactory.LineHeight;
            // The label takes a band of its own between line 1 and line 2.
            Assert.Equal(lineHeight, label.Bounds.Top, 0);

            var button = label.GetVisualDescendants().OfType<Button>()
                .Single(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "3 references"));
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Single(link.Clicks);
        }

        [AvaloniaFact]
        public void TokensOfTheBackendColourTheirSpans()
        {
            var doc = CreateDocument("key = value");
            doc.SetBackend(new KeywordBackend("key"));
            var tokens = doc.GetTokens(doc.GetLine(0));
            Assert.Equal(new[] { (0, 3) }, tokens.Select(t => (t.Start, t.Length)).ToArray());
            Assert.Equal("keyword", tokens[0].Type.Group);
        }

        class KeywordBackend : IEditorBackend, ITokenizer
        {
            readonly string _Keyword;
            readonly TokenType _Type = TokenTypeMapper.MakeGroup("keyword");
            public KeywordBackend(string keyword) => _Keyword = keyword;
            public ITokenizer Tokenizer => this;
            public TokenizationRequest CreateTokenizationRequestTemplate() => null;
            public SourceRange GetWordExtents(SourceCoordinates coords, WordSearchFlags flags) => SourceRange.Invalid;
            public SmartIndentResult<Replacement> HandleSmartIndentation(SourceCoordinates insertionPoint, string insertedText, EditingParameters editingParameters) => default;
            public IEnumerable<TokenSpan> TokenizeLine(TokenizationRequest request, ref TokenizationState stateStorage)
            {
                int i = request.TextLine.IndexOf(_Keyword, StringComparison.Ordinal);
                return i < 0 ? null : new[] { new TokenSpan(_Type, i, _Keyword.Length, request.TextLine) };
            }
        }
    }

    public class TextDocumentTests
    {
        [Fact]
        public void EditsAtIntMaxValueAppendAndEachEditSeesTheTextOfTheOnesBefore()
        {
            var doc = new TextDocument(null);
            var end = SourceRange.MakeEmpty(new SourceCoordinates(int.MaxValue, int.MaxValue));
            doc.ApplyEdits(null, new[] { new TextEdit(end, "one\n"), new TextEdit(end, "two\n") });
            Assert.Equal("one\ntwo\n", doc.GetText());
            Assert.Equal(3, doc.LineCount);
        }

        [Fact]
        public void AReplacementOverSeveralLinesKeepsTheLinesOutsideIt()
        {
            var doc = new TextDocument(null);
            doc.InsertText(default, "a\nb\nc\nd");
            var first = doc.GetLine(0);
            var last = doc.GetLine(3);
            doc.ApplyEdits(null, new[] { new TextEdit(new SourceRange(new SourceCoordinates(1, 0), new SourceCoordinates(2, 1)), "X\nY\nZ") });
            Assert.Equal("a\nX\nY\nZ\nd", doc.GetText());
            Assert.Same(first, doc.GetLine(0));
            Assert.Same(last, doc.GetLine(4));
            Assert.Equal(4, last.Index);
        }

        [Fact]
        public void TextWithCrLfDecidesTheLineEndingAndIndentationConvertsBothWays()
        {
            var doc = new TextDocument(null);
            doc.InsertText(default, "if\r\n        x\r\n    y");
            Assert.Equal("\r\n", doc.LineEnding);
            Assert.Equal("if\r\n        x\r\n    y", doc.GetText());

            doc.ConvertIndentation(true, 4);
            Assert.Equal(new[] { "if", "\t\tx", "\ty" }, doc.Lines.Select(l => l.Text).ToArray());
            Assert.True(doc.DetectIndentationWithTabs());

            doc.ConvertIndentation(false, 2);
            Assert.Equal(new[] { "if", "    x", "  y" }, doc.Lines.Select(l => l.Text).ToArray());
            Assert.Throws<ArgumentException>(() => doc.SetLineEnding("\r"));
        }
    }
}
