/*
 * A user control that shows a build log in an advanced text editor. It adds background bands for
 * error and warning lines, highlights for search matches, and an optional left-edge bar of timing
 * blocks. The nested ModelImpl holds the current document, the visibility flag and cached line
 * brushes; the control feeds property changes, theme changes and visibility into it, and the
 * editor's layout passes call back into it. The document is attached to the model as its viewer
 * only while the control is visible. Context-menu handlers read the log line under the caret and
 * raise ProcessUserRequest so the host can act on it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using GardaTec.Theming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.BuildLog;

namespace GardaTec.Build
{
    public partial class AdvancedBuildLogPresenter : UserControl
    {
        /// <summary>
        /// Toggling this adds or removes the TimingBar in OnPropertyChanged.
        /// </summary>
        public static readonly Avalonia.StyledProperty<bool> ShowTimingBarProperty = Avalonia.AvaloniaProperty.Register<AdvancedBuildLogPresenter, bool>(nameof(ShowTimingBar));
        /// <summary>
        /// Setting this moves the search subscription to the new document's searcher, passes the
        /// document to Model, and rebuilds the scroll-bar overlays.
        /// </summary>
        public static readonly Avalonia.StyledProperty<DravidorDevTools.Editor.Coordinates.ITextDocument> DocumentProperty = Avalonia.AvaloniaProperty.Register<AdvancedBuildLogPresenter, DravidorDevTools.Editor.Coordinates.ITextDocument>(nameof(Document));
        /// <summary>
        /// Model.TokenColors hands this to the editor only while the document has colorization
        /// enabled.
        /// </summary>
        public static readonly Avalonia.StyledProperty<Dravidor.GUI.Portable.AdvancedEditor.ITokenColorMap> TokenColorsProperty = Avalonia.AvaloniaProperty.Register<AdvancedBuildLogPresenter, Dravidor.GUI.Portable.AdvancedEditor.ITokenColorMap>(nameof(TokenColors));
        /// <summary>
        /// Used to reach the theming engine; TryGetServices can return null, so every use goes
        /// through a null-conditional.
        /// </summary>
        readonly GUIServiceLocator _GUIServiceLocator;
        private IDisposable _ThemeHandle;
        /// <summary>
        /// Non-null exactly while a bar is attached to the editor; OnPropertyChanged compares
        /// against this to decide whether to add or remove one.
        /// </summary>
        TimingBar _TimingBar;
        /// <summary>
        /// Raised by the context-menu handlers and by Model.GoToLocation; the host decides how to
        /// run, dump or navigate.
        /// </summary>
        public event EventHandler<ProcessUserRequestEventArgs> ProcessUserRequest;

        public AdvancedBuildLogPresenter()
        {
            // Model is created first because the visibility monitor and the theme-element source
            // below both take or call into it.
            Model = new ModelImpl(this);
            InitializeComponent();
            // Visibility changes attach or detach the document's viewer through the model.
            this.MonitorVisibility(a => Model.ApplyVisibility(a));
            _GUIServiceLocator = new(this);
            // All three sources build elements for the background pass during each editor layout.
            txtEditor.AddCustomElementSource(new BackgroundHighlighter(this));
            txtEditor.AddCustomElementSource(new HighlightCustomThemeElementsSource(Model));
            txtEditor.AddCustomElementSource(new SearchResultHighlighter(this));
            txtEditor.AddPreviewKeyDownHandler((a, c) =>
            {
                // Escape clears the document filter, then redraws the whole editor because a
                // filter change can affect every visible line.
                if (c.Key == Key.Escape)
                {
                    Model.ResetHighlightsAndFilters();
                    txtEditor.InvalidateEverything();
                }
            });

            // Each theme change either stores the theme's brushes or clears the cached ones so
            // they are derived again from the editor background.
            _ThemeHandle = this.WatchThemeProperty<BuildLogViewerTheme>(a => Model.ApplyTheme(a));

            // Raising change notifications for HasCommandLine and HasMessage here makes menu item
            // visibility reflect the caret line at the moment the menu opens.
            ContextMenu.Opening += (a, ea) => Model.UpdateMenuVisibility();
        }

        /// <summary>
        /// Subscriptions go straight to the inner editor; this control keeps no handler list of its
        /// own.
        /// </summary>
        public event EventHandler<AdvancedEditorPresenter.PortableKeyboardEventArgs> PreviewPortableKeyboardEvent
        {
            add => txtEditor.PreviewPortableKeyboardEvent += value;
            remove => txtEditor.PreviewPortableKeyboardEvent -= value;
        }

        public ModelImpl Model { get; }

        public bool ShowTimingBar { get => GetValue(ShowTimingBarProperty); set => SetValue(ShowTimingBarProperty, value); }

        public ITextDocument Document { get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }

        public ITokenColorMap TokenColors { get => GetValue(TokenColorsProperty); set => SetValue(TokenColorsProperty, value); }

        protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == DocumentProperty)
            {
                // Unhooks the old searcher so its later searches no longer redraw this editor.
                var olcCtl = (change.OldValue as ITextDocument)?.Searcher;
                if (olcCtl != null)
                    olcCtl.SearchPerformed -= NewCtl_SearchPerformed;

                var newCtl = change.NewValue as ITextDocument;
                if (newCtl?.Searcher is { } s)
                {
                    // Removing before adding keeps exactly one registration even when the same
                    // searcher is assigned again.
                    s.SearchPerformed -= NewCtl_SearchPerformed;
                    s.SearchPerformed += NewCtl_SearchPerformed;
                }

                // The model detaches the previous document's viewer before taking the new one.
                Model.UpdateDocument(newCtl);

                // The left overlay is rebuilt from the new document's markers; it becomes null
                // when the services can't be reached.
                txtEditor.LeftScrollBarOverlay = _GUIServiceLocator.TryGetServices()?.ThemingEngine.CreateMarkerSet<ScrollBarTagType>(newCtl?.LeftScrollBarMarkers);
                // Only terminal output buffers that expose command markers set the middle overlay;
                // for other documents it is left as it was.
                if (newCtl is DravidorDevTools.TerminalEmulator.OutputBufferBase buf && buf.CommandsAndKeyMarkers is { } cm)
                {
                    txtEditor.MidScrollBarOverlay = _GUIServiceLocator.TryGetServices()?.ThemingEngine.CreateMarkerSet<ScrollBarTagType>(buf.GetMarkersForType(cm));
                }

                return;
            }

            if (change.Property == Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty && change.NewValue is Avalonia.Media.ISolidColorBrush b)
            {
                // Dropping the cached brushes makes GetBackgroundBrush derive them again on its
                // next call.
                Model.ResetColors();
                return;
            }

            if (change.Property == ShowTimingBarProperty && change.NewValue is bool tb)
            {
                // Acts only when the requested state differs from the current one, so setting true
                // twice still adds a single bar.
                if (tb != (_TimingBar is object))
                {
                    if (tb)
                        txtEditor.AddEditorBar(_TimingBar = new TimingBar(this));
                    else
                        txtEditor.RemoveEditorBar(Interlocked.Exchange(ref _TimingBar, null));
                }
            }
        }

        /// <summary>
        /// Any new search result changes match highlights, so the whole editor is redrawn.
        /// </summary>
        private void NewCtl_SearchPerformed(object sender, EventArgs e) => txtEditor.InvalidateEverything();

        /// <summary>
        /// Copies the rendered text of the entire document; any failure is reported through
        /// ShowAppError instead of propagating.
        /// </summary>
        void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Document is { } d)
                    this.CopyTextToClipboard(d.TextRenderer.CopyText(DravidorDevTools.Editor.Coordinates.SourceRange.EntireDocument));
            }
            catch (Exception ex)
            {
                this.ShowAppError(ex);
            }
        }

        /// <summary>
        /// Asks the host to write the caret line's command line to a batch file; nothing is raised
        /// when that line has no command line.
        /// </summary>
        private void DumpCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var li = Model.GetActiveLogLine();
                if (li.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new ProcessUserRequestEventArgs.CommandLineRequest(li.CommandLine, ProcessUserRequestEventArgs.CommandLineAction.DumpToBatchFile));
            }
            catch (Exception ex)
            {
                this.ShowAppError(ex);
            }
        }

        /// <summary>
        /// Same as DumpCommandLine_Click except the host is asked to run the command in a terminal.
        /// </summary>
        private void RunCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var li = Model.GetActiveLogLine();
                if (li.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new ProcessUserRequestEventArgs.CommandLineRequest(li.CommandLine, ProcessUserRequestEventArgs.CommandLineAction.RunInTerminal));
            }
            catch (Exception ex)
            {
                this.ShowAppError(ex);
            }
        }
        /// <summary>
        /// Asks the host to open the source location linked to the caret line's build message, when
        /// the line has one.
        /// </summary>
        private void GoToBuildMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var li = Model.GetActiveLogLine();
                if (li.Message != null)
                    ProcessUserRequest?.Invoke(this, new ProcessUserRequestEventArgs.Go_To_Linked_Source_Location(li.Message));
            }
            catch (Exception ex)
            {
                this.ShowAppError(ex);
            }
        }

        /// <summary>
        /// Applies brushes and font to the inner editor; the background also goes to
        /// Model.EditorBackground, which raises a change notification.
        /// </summary>
        public void ApplyTheme(Avalonia.Media.IBrush background, Avalonia.Media.IBrush foreground, Avalonia.Media.Typeface font, double fontSize)
        {
            txtEditor.Foreground = foreground;
            txtEditor.Background = background;
            Model.EditorBackground = background;

            txtEditor.FontFamily = font.FontFamily;
            txtEditor.FontStyle = font.Style;
            txtEditor.FontWeight = font.Weight;
            txtEditor.FontStretch = font.Stretch;
            txtEditor.FontSize = fontSize;
        }

        /// <summary>
        /// Copies the selection when it is valid; otherwise copies the caret's whole line followed
        /// by a newline.
        /// </summary>
        void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Document is { } d)
                {
                    var sel = d.Coordinates.SelectionRange;
                    if (sel.IsValid)
                        this.CopyTextToClipboard(d.TextRenderer.CopyText(sel));
                    else if (d.Coordinates.CaretPosition is { Valid: true } cp)
                    {
                        //Copying the whole line with the caret
                        var text = d.TextRenderer.GetLine(cp.Line).LineText;
                        if (text != null)
                            this.CopyTextToClipboard(text + Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ShowAppError(ex);
            }
        }

        /// <summary>
        /// Editor model and build-log viewer for the presenter: it answers line-info, colour and
        /// brush queries during layout and forwards navigation requests to the control's event.
        /// </summary>
        public class ModelImpl : NotifyPropertyChangedImpl, IAdvancedEditorModel, IBuildLogViewer
        {
            private AdvancedBuildLogPresenter _Control;
            private ITextDocument _Document;
            private bool _IsVisible;
            /// <summary>
            /// Two-entry arrays, even brush first, picked by message index so adjacent messages
            /// alternate shades.
            /// </summary>
            private IBrush[] _ErrorBackgrounds;
            private IBrush[] _WarningBackgrounds;
            /// <summary>
            /// A null value here marks the brush cache as empty; GetBackgroundBrush checks it to
            /// decide whether to recompute.
            /// </summary>
            private IBrush _ActiveErrorBackground;
            private IBrush _ActiveWarningBackground;
            /// <summary>
            /// Non-null only for a theme that defines EvenErrorBackground; when set it overrides
            /// colours derived from the background.
            /// </summary>
            private BuildLogViewerTheme _LastKnownTheme;
            private IBrush _EditorBackground;

            public ModelImpl(AdvancedBuildLogPresenter control)
            {
                _Control = control;
            }

            /// <summary>
            /// Looks up the line under the caret; -1 is passed when there are no coordinates, and
            /// default is returned when there is no document.
            /// </summary>
            public BuildLogLineInfo GetActiveLogLine()
            {
                int? line = _Document?.Coordinates?.CaretPosition.Line;
                return _Document?.GetLineInfo(line ?? -1) ?? default;
            }

            /// <summary>
            /// Recomputed from the caret on every read; UpdateMenuVisibility raises the
            /// notification that makes bindings read it again.
            /// </summary>
            public bool HasCommandLine => GetActiveLogLine().CommandLine != null;

            public bool HasMessage => GetActiveLogLine().Message != null;

            internal void UpdateMenuVisibility()
            {
                OnPropertyChanged(nameof(HasCommandLine));
                OnPropertyChanged(nameof(HasMessage));
            }

            public void Invalidate() => _Control.txtEditor.InvalidateEverything();

            public void RequestFocus() => _Control.txtEditor.FocusOnTextArea();

            /// <summary>
            /// Returns null while the document has colorization turned off, otherwise the control's
            /// TokenColors.
            /// </summary>
            public ITokenColorSource TokenColors
            {
                get
                {
                    if (!_Document.IsColorizationEnabled)
                        return null;
                    return _Control.TokenColors;
                }
            }

            public IBrush Foreground => _Control.Foreground;

            public void GoToLocation(LinkedSourceLocation location)
            {
                _Control.ProcessUserRequest?.Invoke(_Control, new ProcessUserRequestEventArgs.Go_To_Source_Location(location));
            }

            /// <summary>
            /// Reads through the control's Document property, falling back to default when none is
            /// set.
            /// </summary>
            public BuildLogLineInfo TryGetLineInfo(int line) => _Control.Document?.GetLineInfo(line) ?? default;

            /// <summary>
            /// Passes a null filter to the document; the Escape handler redraws the editor
            /// afterwards.
            /// </summary>
            internal void ResetHighlightsAndFilters()
            {
                _Control.Document?.ApplyFilter(null);
            }

            /// <summary>
            /// The old document is detached first so it does not keep pointing at this viewer; the
            /// new one is attached only while the control is visible.
            /// </summary>
            public void UpdateDocument(ITextDocument document)
            {
                _Document?.SetViewer(null);
                _Document = document;
                if (_Document != null && _IsVisible)
                    _Document.SetViewer(this);
            }

            /// <summary>
            /// Keeps the flag for UpdateDocument and attaches or detaches the current document
            /// straight away.
            /// </summary>
            public void ApplyVisibility(bool visible)
            {
                _IsVisible = visible;
                _Document?.SetViewer(visible ? this : null);
            }

            public IBrush EditorBackground
            {
                get => _EditorBackground;
                // Raises a change notification on every set, even when the value is the same.
                set
                {
                    _EditorBackground = value;
                    OnPropertyChanged(nameof(EditorBackground));
                }
            }

            /// <summary>
            /// Theme brushes win when a usable theme is known; the background argument is then
            /// ignored. Otherwise brushes are derived from the background: 0.6 saturation for the
            /// active message, 0.2 and 0.3 for even and odd messages.
            /// </summary>
            internal void RecomputeColors(Color background)
            {
                if (_LastKnownTheme != null)
                {
                    _ActiveErrorBackground = _LastKnownTheme.ActiveErrorBackground;
                    _ErrorBackgrounds = new[] { _LastKnownTheme.EvenErrorBackground, _LastKnownTheme.OddErrorBackground };
                    _ActiveWarningBackground = _LastKnownTheme.ActiveWarningBackground;
                    _WarningBackgrounds = new[] { _LastKnownTheme.EvenWarningBackground, _LastKnownTheme.OddWarningBackground };
                    return;
                }

                _ActiveErrorBackground = MakeThemedBrush(background, 0, 0.6, 0.6);
                _ErrorBackgrounds = new IBrush[] { MakeThemedBrush(background, 0, 0.2, 0.2), MakeThemedBrush(background, 0, 0.3, 0.3) };
                _ActiveWarningBackground = MakeThemedBrush(background, 0.152, 0.6, 0.6);
                _WarningBackgrounds = new IBrush[] { MakeThemedBrush(background, 0.152, 0.2, 0.2), MakeThemedBrush(background, 0.152, 0.3, 0.3) };
            }

            /// <summary>
            /// Keeps the background's lightness and picks the saturation by it: a lightness of 0.8
            /// uses saturationOnLight, 0.2 uses saturationOnDark.
            /// </summary>
            private ISolidColorBrush MakeThemedBrush(Color background, double hue, double saturationOnLight, double saturationOnDark)
            {
                double lightness = ColorUtils.GetLightness(background);
                if (lightness >= 0.5)
                    return new SolidColorBrush(ColorUtils.FromHsl(hue, saturationOnLight, lightness), 1);
                return new SolidColorBrush(ColorUtils.FromHsl(hue, saturationOnDark, lightness), 1);
            }

            /// <summary>
            /// Fills the brush cache on first use, but only when the editor background is a solid
            /// colour; otherwise no band is drawn. The active message gets the strong brush and
            /// other messages alternate by index: MessageIndex 3 gives 3 % 2 = 1, the odd brush.
            /// </summary>
            public IBrush GetBackgroundBrush(BuildLogLineInfo line)
            {
                if (_ActiveErrorBackground == null && _Control.txtEditor.Background is ISolidColorBrush bg)
                    RecomputeColors(bg.Color);

                if (_ActiveErrorBackground == null)
                    return null;

                switch (line.Message?.Type)
                {
                    case ParsedBuildMessageType.Error:
                        if (line.Message != _Document.ActiveMessage)
                            return _ErrorBackgrounds[line.MessageIndex % _ErrorBackgrounds.Length];
                        return _ActiveErrorBackground;
                    case ParsedBuildMessageType.Warning:
                        if (line.Message != _Document.ActiveMessage)
                            return _WarningBackgrounds[line.MessageIndex % _WarningBackgrounds.Length];
                        return _ActiveWarningBackground;
                }

                return null;
            }

            /// <summary>
            /// Clears only the active brushes, since a null active error brush alone is what
            /// triggers recomputation.
            /// </summary>
            internal void ResetColors()
            {
                _ActiveErrorBackground = _ActiveWarningBackground = null;
            }

            /// <summary>
            /// A theme without EvenErrorBackground counts as no theme. With one, brushes are taken
            /// from it immediately; without, the cache is cleared so brushes are derived lazily
            /// from the editor background.
            /// </summary>
            internal void ApplyTheme(BuildLogViewerTheme theme)
            {
                if (theme?.EvenErrorBackground == null)
                    theme = null;

                _LastKnownTheme = theme;
                if (theme != null)
                    RecomputeColors(default);
                else
                    ResetColors();
            }
        }

        /// <summary>
        /// Highlights search matches on each visible line using the document searcher's per-line
        /// results.
        /// </summary>
        private class SearchResultHighlighter : ICustomElementSource
        {
            private AdvancedBuildLogPresenter _Presenter;

            public SearchResultHighlighter(AdvancedBuildLogPresenter presenter)
            {
                _Presenter = presenter;
            }

            public ICustomElementLayoutPass BeginLayoutPass(EditorLayoutContext ctx) => new LayoutPass(this, _Presenter, ctx);

            private class LayoutPass : ICustomElementLayoutPass, IDisposable
            {
                private readonly ITextSearcher _Searcher;
                private readonly VisualThemingEngine _ThemingEngine;
                private EditorLayoutContext _Ctx;

                /// <summary>
                /// The searcher and theming engine are captured once per layout pass, so a document
                /// change applies from the next pass.
                /// </summary>
                public LayoutPass(SearchResultHighlighter highlighter, AdvancedBuildLogPresenter presenter, EditorLayoutContext ctx)
                {
                    _Searcher = presenter.Document?.Searcher;
                    _ThemingEngine = presenter._GUIServiceLocator.TryGetServices()?.ThemingEngine;
                    _Ctx = ctx;
                }

                public CustomElementPass Pass => CustomElementPass.Background;

                public CustomEditorElement CreateLineRelatedElement(LineLayoutInfo line, CustomEditorElement previousElement)
                {
                    // Lines that aren't document lines, and passes with no searcher, produce no
                    // element.
                    if (line.Line is not IDocumentLine docLine || _Searcher == null)
                        return null;

                    var segments = new List<HighlightElements.RangeHighlight.Segment>();
                    if (_Searcher.TryGetMatchesForLine(docLine.LineNumber, out var matches))
                    {
                        IBrush brush = null;
                        foreach (var match in matches.EnsureNotNull())
                        {
                            // Match offsets are turned into structured positions, then into pixel
                            // X coordinates within the laid-out line.
                            var start = line.Line.GetStructuredPosition(match.Offset, StructuredPositionBias.Default);
                            int startX = (int)line.StructuredPositionToPixels(start.Segment, start.Offset).X;
                            var end = line.Line.GetStructuredPosition(match.Offset + match.Length, StructuredPositionBias.Default);
                            int endX = (int)line.StructuredPositionToPixels(start.Segment, end.Offset).X;

                            // Matches that map to negative or zero-width spans are skipped.
                            if (startX >= 0 && endX >= 0 && endX > startX)
                            {
                                // The highlight brush is looked up once per line, on the first
                                // usable match; it stays null without a theming engine.
                                if (brush == null)
                                    brush = _ThemingEngine?.GetBrushSet<AdvancedTextHighlightKind>(VisualThemingEngine.BrushCategory.TextHighlights)?.GetBrush(AdvancedTextHighlightKind.SearchResult);

                                segments.Add(new HighlightElements.RangeHighlight.Segment(startX, endX, brush));
                            }
                        }
                    }

                    if (segments.Count > 0)
                    {
                        var area = line.InlineAreaRelativeToLine;
                        // An identical previous element with the same area is returned as is
                        // instead of building a new one.
                        if (previousElement is HighlightElements.RangeHighlight prev && prev.Segments.SequenceEqual(segments) && prev.HasSameArea(area))
                            return previousElement;

                        // The highlight goes in the layer below the selection highlight.
                        return new HighlightElements.RangeHighlight(line.BelowSelectionHighlightLayer, area, segments, false, null);
                    }

                    return null;
                }

                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// Paints a full-width band behind each line that carries an error or warning message,
        /// using brushes chosen by the model.
        /// </summary>
        private class BackgroundHighlighter : ICustomElementSource
        {
            private AdvancedBuildLogPresenter _Window;

            public BackgroundHighlighter(AdvancedBuildLogPresenter window)
            {
                _Window = window;
            }

            public ICustomElementLayoutPass BeginLayoutPass(EditorLayoutContext ctx) => new LayoutPass(this, _Window, ctx);

            private class LayoutPass : ICustomElementLayoutPass, IDisposable
            {
                private BackgroundHighlighter _Highlighter;
                private AdvancedBuildLogPresenter _Presenter;
                private ITextDocument _Document;
                private EditorLayoutContext _Ctx;
                private bool _Colorize;

                public LayoutPass(BackgroundHighlighter highlighter, AdvancedBuildLogPresenter presenter, EditorLayoutContext ctx)
                {
                    _Highlighter = highlighter;
                    _Presenter = presenter;
                    _Document = _Presenter.Document;
                    _Ctx = ctx;
                    // Captured once per pass, so toggling colorization takes effect from the next
                    // layout pass.
                    _Colorize = _Document?.IsColorizationEnabled == true;
                }

                public CustomElementPass Pass => CustomElementPass.Background;

                public CustomEditorElement CreateLineRelatedElement(LineLayoutInfo line, CustomEditorElement previousElement)
                {
                    if (line.Line is not IDocumentLine docLine || !_Colorize)
                        return null;

                    var segments = new List<HighlightElements.RangeHighlight.Segment>();
                    // Line info is fetched by document line number; only lines with a message can
                    // get a band.
                    var info = _Presenter.Model.TryGetLineInfo(docLine.LineNumber);
                    if (info.Message != null)
                    {
                        var brush = _Presenter.Model.GetBackgroundBrush(info);
                        if (brush != null)
                            segments.Add(new HighlightElements.RangeHighlight.Segment(0, (int)line.EntireAreaRelativeToLine.Width, brush));
                    }

                    if (segments.Count > 0)
                    {
                        var area = line.InlineAreaRelativeToLine;
                        // Same reuse rule as the search highlighter: matching segments and area
                        // keep the previous element.
                        if (previousElement is HighlightElements.RangeHighlight prev && prev.Segments.SequenceEqual(segments) && prev.HasSameArea(area))
                            return previousElement;

                        return new HighlightElements.RangeHighlight(line.BelowSelectionHighlightLayer, area, segments, false, null);
                    }

                    return null;
                }

                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// Left-edge editor bar that draws, for each timing block, a coloured vertical strip and a
        /// right-aligned label beside it.
        /// </summary>
        private class TimingBar : PortableSimpleControl, IEditorBar, ILayoutPassListener
        {
            private AdvancedBuildLogPresenter _Presenter;
            private int _DesiredWidth;
            private TimingBlock[] _TimingBlocks;
            private double _LineHeight;
            private readonly IBrush _FastBrush;
            private readonly IBrush _MediumBrush;
            private readonly IBrush _SlowBrush;

            /// <summary>
            /// Sets the bar's width: the bar is sized to fit a label of this many characters.
            /// </summary>
            private const string MaxWidthLabel = "9999 ms";
            private const int VerticalLineWidth = 3;
            private const int LineSpacingLeft = 3;
            private const int LineSpacingRight = 2;

            public TimingBar(AdvancedBuildLogPresenter presenter)
            {
                _Presenter = presenter;
                _FastBrush = Brushes.DarkGreen;
                _MediumBrush = Brushes.DarkGoldenrod;
                _SlowBrush = Brushes.DarkRed;
            }

            public Control Control => this;

            public PortableDirection Edge => PortableDirection.Left;

            public int Order => 0;

            /// <summary>
            /// Recomputes blocks from the lines just rendered, but only documents implementing
            /// IDocumentWithTimingBlocks supply them; the bar redraws only when the blocks differ
            /// from the last set.
            /// </summary>
            public void OnLayoutPassCompleted(LayoutPassResult result)
            {
                if (result.Document is IDocumentWithTimingBlocks doc)
                {
                    var blocks = doc.ComputeTimingBlocks(result.RenderedLines) ?? Array.Empty<TimingBlock>();
                    _LineHeight = result.RenderedLines.FirstOrDefault()?.InlineRectangleRelativeToTextArea.Height ?? 0;

                    // TimingBlock is a record struct, so SequenceEqual compares blocks field by
                    // field.
                    if (!blocks.SequenceEqual(_TimingBlocks ?? Array.Empty<TimingBlock>()))
                    {
                        _TimingBlocks = blocks;
                        InvalidateVisual();
                    }
                }
            }

            protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
            {
                var editor = _Presenter.txtEditor;
                // With CharWidth 8 and padding 4: 8 * 7 + 4 * 2 + 3 + 3 + 2 = 72 pixels, rounded
                // up.
                _DesiredWidth = (int)Math.Ceiling(editor.GlyphFactory.CharWidth * MaxWidthLabel.Length + editor.PortableTheme.LineNumberBarPadding * 2 + VerticalLineWidth + LineSpacingLeft + LineSpacingRight);
                return new Avalonia.Size(_DesiredWidth, availableSize.Height);
            }

            protected override void OnRender(DrawingContext context)
            {
                double width = this.GetActualWidth();
                base.OnRender(context);
                // Nothing is drawn until a layout pass has delivered blocks.
                if (_TimingBlocks == null)
                    return;

                var foreground = _Presenter.txtEditor.Foreground;
                foreach (var block in _TimingBlocks)
                {
                    double top = block.Top;
                    double bottom = block.Bottom;
                    // The strip sits against the right edge, inset by LineSpacingRight.
                    double lineX = width - LineSpacingRight - VerticalLineWidth;

                    // Fast and Medium are named; every other value, Slow included, uses the slow
                    // brush.
                    IBrush brush = block.Type switch
                    {
                        TimingBlockType.Fast => _FastBrush,
                        TimingBlockType.Medium => _MediumBrush,
                        _ => _SlowBrush,
                    };

                    // The height is at least 1 pixel, so a block whose top equals its bottom is
                    // still visible.
                    context.DrawRectangle(brush, null, new Avalonia.Rect(lineX, top, VerticalLineWidth, Math.Max(1, bottom - top)));

                    var glyphFactory = _Presenter.txtEditor.GlyphFactory;
                    var run = glyphFactory.CreateGlyphRun(block.Text, out double[] advances);
                    // Centres the label vertically: top 100, bottom 160 and line height 16 give
                    // 100 + (60 - 16) / 2 = 122.
                    double textY = top + (bottom - top - glyphFactory.LineHeight) / 2;
                    // Right-aligns the label by subtracting the summed glyph advances from the
                    // strip's left edge less the spacing.
                    double textX = lineX - LineSpacingLeft - advances.Sum();
                    context.DrawGlyphRunAt(foreground, run, new Avalonia.Point(textX, textY));
                }
            }
        }

        /// <summary>
        /// Vertical span in editor pixels, speed class and label text of one block.
        /// </summary>
        public record struct TimingBlock(double Top, double Bottom, TimingBlockType Type, string Text);

        /// <summary>
        /// Implemented by documents that can produce timing blocks for the lines currently
        /// rendered.
        /// </summary>
        public interface IDocumentWithTimingBlocks
        {
            TimingBlock[] ComputeTimingBlocks(RenderedLine[] renderedLines);
        }

        public enum TimingBlockType
        {
            Fast,
            Medium,
            Slow,
        }
    }
}
