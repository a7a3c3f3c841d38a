/*
 * Shows a parsed build log in a read-only text editor and adds build-specific painting and
 * commands to it. The bindable Document drives the setup: changing it hooks the searcher, the
 * notification receiver and the scroll-bar overlays. The nested Model serves line data and error
 * or warning brushes to two per-line highlighters, which run in each editor layout pass next to a
 * range highlighter. An optional timing bar on the left edge draws timing blocks after each layout
 * pass. Context-menu handlers turn the active line's command line or message into
 * ProcessUserRequest events, and exceptions go to AppHost.ReportException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using GardaTec.Build;
using GardaTec.Terminal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;
using DravidorDevTools.Parsing.BuildLog;
using GardaTec;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Editor;
using Avalonia.Threading;

namespace GardaTec.Build
{
    /// <summary>
    /// Interaction logic for AdvancedBuildLogPresenter.xaml
    /// </summary>
    public partial class AdvancedBuildLogPresenter : UserControl
    {
        public static readonly StyledProperty<bool> ShowTimingBarProperty;
        public static readonly StyledProperty<BuildLogDocument> DocumentProperty;
        public static readonly StyledProperty<TokenColorPalette> TokenColorsProperty;
        /// <summary>
        /// Built from this control and queried in OnPropertyChanged and by the search highlighter
        /// for the theme host, whose theming engine supplies overlay and highlight brushes; either
        /// may be null.
        /// </summary>
        readonly ErrorReporter3 _GUIServiceLocator;
        readonly IDisposable _ThemeHandle;
        /// <summary>
        /// Non-null exactly while the timing bar is attached to the editor; the ShowTimingBar
        /// handler compares against this to decide whether to add or remove the bar.
        /// </summary>
        TimingBar _TimingBar;

        /// <summary>
        /// Registers the three styled properties: ShowTimingBar defaults to false, while Document
        /// and TokenColors default to null.
        /// </summary>
        static AdvancedBuildLogPresenter()
        {
            ShowTimingBarProperty = AvaloniaProperty.Register<AdvancedBuildLogPresenter, bool>("ShowTimingBar", false);
            DocumentProperty = AvaloniaProperty.Register<AdvancedBuildLogPresenter, BuildLogDocument>("Document", null);
            TokenColorsProperty = AvaloniaProperty.Register<AdvancedBuildLogPresenter, TokenColorPalette>("TokenColors", null);
        }

        public bool ShowTimingBar
        {
            get => GetValue(ShowTimingBarProperty);
            set => SetValue(ShowTimingBarProperty, value);
        }

        public BuildLogDocument Document
        {
            get => GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        public TokenColorPalette TokenColors
        {
            get => GetValue(TokenColorsProperty);
            set => SetValue(TokenColorsProperty, value);
        }

        public ModelImpl Model { get; }
       
        /// <summary>
        /// Model is created before InitializeComponent, so it already exists while the control is
        /// built and when the highlighters below capture it.
        /// </summary>
        public AdvancedBuildLogPresenter()
        {
            Model = new ModelImpl(this);
            this.InitializeComponent();

            // Forwards visibility changes to the Model, which attaches itself as the document's
            // notification receiver only while the control is visible.
            PortableSimpleControl.MonitorVisibility(this, _ => Model.ApplyVisibility(_));
            _GUIServiceLocator = new ErrorReporter3(this);

            // The three element sources each take part in every editor layout pass; the first
            // paints error and warning line backgrounds, the last paints search hits.
            txtEditor.AddCustomElementSource(new BackgroundHighlighter(this));
            txtEditor.AddCustomElementSource(new RangeHighlightLayout(Model));
            txtEditor.AddCustomElementSource(new SearchResultHighlighter(this));
            // Escape clears the document's message filter and then repaints the whole editor,
            // because the highlight layers are rebuilt only in a new layout pass.
            this.txtEditor.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Model.ResetHighlightsAndFilters();
                    txtEditor.InvalidateEverything();
                }
            });

            // The returned handle is kept in _ThemeHandle; each theme it reports goes to
            // Model.ApplyTheme, which replaces the error and warning brushes.
            _ThemeHandle = KeyboardHelper.SubscribeLightTheme<BuildLogViewerTheme>(this, b => Model.ApplyTheme(b));
            // Raising property changes for HasCommandLine and HasMessage just before the menu
            // opens re-reads the line under the cursor, so items bound to them match the current
            // caret.
            this.ContextMenu.Opening += (_, __) => Model.UpdateMenuVisibility();
        }

        public event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent { add { this.txtEditor.PreviewPortableKeyboardEvent += value; } remove { this.txtEditor.PreviewPortableKeyboardEvent -= value; } }

        public event EventHandler<ToolEventArgs> ProcessUserRequest;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // On a document switch, oldCtl holds the new document despite its name; it feeds
            // Model.UpdateDocument and both scroll-bar overlays.
            if (e.Property == DocumentProperty)
            {
                // Each search by the new document's searcher repaints the editor so hit
                // highlights update; the old document's searcher no longer does.
                var newEditor = (e.NewValue as BuildLogDocument)?.TryGetSearcher();
                if (newEditor != null)
                    newEditor.SubscribeToSearches(NewCtl_SearchPerformed);
                var oldCtl = (e.NewValue as BuildLogDocument);
                var oldEditor = (e.OldValue as BuildLogDocument)?.TryGetSearcher();
                if (oldEditor != null)
                    oldEditor.UnsubscribeFromSearches(NewCtl_SearchPerformed);
                Model.UpdateDocument(oldCtl);
                // Without a theme host both overlays are set to null; the left overlay takes the
                // new document's scroll-bar tags, the middle one its search results.
                var themeHost = _GUIServiceLocator.TryGetThemeHost();
                txtEditor.LeftScrollBarOverlay = themeHost == null ? null : OverlayFactory.CreateOverlay<ScrollBarTagType>(themeHost.ThemingEngine, oldCtl?.GetLeftScrollBarTags());

                var src = oldCtl?.TryGetSearcher()?.TryGetResultSource();
                // The middle overlay changes only when the new document has a result source, so a
                // document without a searcher leaves the earlier overlay in place.
                if (src != null)
                    txtEditor.MidScrollBarOverlay = themeHost == null ? null : OverlayFactory.CreateOverlay<ScrollBarTagType>(themeHost.ThemingEngine, src);
            }
            else if (e.Property == ForegroundProperty)
            {
                // Only a solid foreground clears the cached error and warning brushes;
                // GetBackgroundBrush rebuilds them from the editor background on the next paint.
                if (e.NewValue is SolidColorBrush)
                    Model.ResetColors();
            }
            else if (e.Property == ShowTimingBarProperty)
            {
                bool newValue;
                // A value that is not a bool, such as an unset value, leaves the bar as it is.
                if (e.NewValue is bool)
                    newValue = (bool)e.NewValue;
                else
                    return;

                // Acts only when the wanted state differs from the current one, so setting true
                // twice adds one bar. Interlocked.Exchange clears the field and hands the old bar
                // to RemoveEditorBar in one step.
                if (newValue != (_TimingBar != null))
                {
                    if (newValue)
                        txtEditor.AddEditorBar(_TimingBar = new TimingBar(this), false);
                    else
                        txtEditor.RemoveEditorBar(Interlocked.Exchange(ref _TimingBar, null));
                }
            }
        }

        /// <summary>
        /// Called for each search on the current document's searcher; a full repaint lets
        /// SearchResultHighlighter redraw the hits.
        /// </summary>
        void NewCtl_SearchPerformed(object sender, EventArgs e)
        {
            txtEditor.InvalidateEverything();
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the entire document text, and only when Document is an EditorDocument4;
                // the clipboard call runs without being awaited.
                if (Document is EditorDocument4 dbg)
                    TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(TextExtractor.GetText(dbg.GetLines(), SourceRange.EntireDocument));
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Sends the active line's command line with the Alternate mode; RunCommandLine_Click sends
        /// it with the Default mode. Lines without a command line do nothing.
        /// </summary>
        private void DumpCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var line = Model.GetActiveLogLine();
                if (line.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new ToolEventArgs.CommandEventArgs(line.CommandLine, ToolEventArgs.CommandMode.Alternate));
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        private void RunCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var line = Model.GetActiveLogLine();
                if (line.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new ToolEventArgs.CommandEventArgs(line.CommandLine, ToolEventArgs.CommandMode.Default));
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Raises the active line's parsed build message as a value event for listeners to navigate
        /// to; lines without a message do nothing.
        /// </summary>
        private void GoToBuildMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var line = Model.GetActiveLogLine();
                if (line.BuildMessage != null)
                    ProcessUserRequest?.Invoke(this, new ToolEventArgs.ValueEventArgs(line.BuildMessage));
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }
        /// <summary>
        /// Sets the editor colours and the Model's EditorBackground. Font family, style, weight and
        /// stretch come from the typeface only when one is given, and the size then comes from this
        /// control's FontSize.
        /// </summary>
        public void ApplyTheme(IBrush background, IBrush foreground, Typeface? font, double size)
        {
            this.txtEditor.Foreground = foreground;
            this.txtEditor.Background = background;
            this.Model.EditorBackground = background;
            if (font != null)
            {
                txtEditor.FontFamily = font.Value.FontFamily;
                txtEditor.FontStyle = font.Value.Style;
                txtEditor.FontWeight = font.Value.Weight;
                txtEditor.FontStretch = font.Value.Stretch;
                txtEditor.FontSize = this.FontSize;
            }
        }


        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With a valid selection the selected text is copied; with none, the whole caret
                // line plus a newline is copied, so copying with nothing selected still yields one
                // line.
                EditorDocument4 doc = Document;
                if (doc != null)
                {
                    var sel = doc.GetSelection().GetExtendedRange();
                    if (sel.IsValid)
                        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(TextExtractor.GetText(doc.GetLines(), sel));
                    else
                    {
                        var selCoords = doc.GetSelection().GetActiveLocation();
                        if (selCoords.Valid)
                        {
                            var text = doc.GetLines().GetLineAt(selCoords.Line).Text;
                            if (text != null)
                                TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text + Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, ILineDecorator, IDocumentVisibilityListener
        {
            /// <summary>
            /// Holds per-document state for the presenter: the current document and visibility, the
            /// cached message brushes, and the line data the highlighters and the document's
            /// notifications use.
            /// </summary>
            readonly AdvancedBuildLogPresenter _Control;
            BuildLogDocument _Document;
            bool _IsVisible;
            /// <summary>
            /// Two-element arrays indexed by message index modulo 2, giving alternating even and
            /// odd backgrounds; a null _ActiveErrorBackground marks all these brushes as not yet
            /// computed.
            /// </summary>
            IBrush[] _ErrorBackgrounds, _WarningBackgrounds;
            IBrush _ActiveErrorBackground, _ActiveWarningBackground;
            BuildLogViewerTheme _LastKnownTheme;
            IBrush _EditorBackground;

            public ModelImpl(AdvancedBuildLogPresenter window)
            {
                _Control = window;
            }

            /// <summary>
            /// Uses the caret's line index, or -1 when there is no document, and returns a default
            /// LogLineInfo when the document has no entry for it, so callers test its members for
            /// null.
            /// </summary>
            public LogLineInfo GetActiveLogLine()
            {
                int? pos = ((EditorDocument4)_Document)?.GetSelection().GetActiveLocation().Line;
                return _Document?.TryGetLogLine(pos ?? -1) ?? default(LogLineInfo);
            }

            /// <summary>
            /// Both properties are computed on each read; UpdateMenuVisibility raises their change
            /// events so bindings read them again.
            /// </summary>
            public bool HasCommandLine => GetActiveLogLine().CommandLine != null;
            public bool HasMessage => GetActiveLogLine().BuildMessage != null;

            internal void UpdateMenuVisibility()
            {
                OnPropertyChanged(nameof(HasCommandLine));
                OnPropertyChanged(nameof(HasMessage));
            }


            public void Invalidate()
            {
                _Control.txtEditor.InvalidateEverything();
            }

            public void RequestFocus()
            {
                _Control.txtEditor.FocusOnTextArea();
            }

            /// <summary>
            /// Returns null when the document has colorization disabled, and otherwise the palette
            /// set on the control's TokenColors property. Reads _Document directly, so it expects a
            /// document to be set.
            /// </summary>
            public ITokenColors TokenColors
            {
                get
                {
                    if (!_Document.IsColorizationEnabled())
                        return null;

                    return _Control.TokenColors;
                }
            }

            public IBrush Foreground => _Control.Foreground;

            /// <summary>
            /// Raises the control's ProcessUserRequest with an item event for the location; without
            /// subscribers nothing happens.
            /// </summary>
            public void GoToLocation(SourceLocation target) => _Control.ProcessUserRequest?.Invoke(_Control, new ToolEventArgs.ItemEventArgs(target));

            /// <summary>
            /// Reads the control's Document rather than _Document, and returns a default
            /// LogLineInfo for an unknown index or no document.
            /// </summary>
            public LogLineInfo TryGetLineInfo(int index)
            {
                return _Control.Document?.TryGetLogLine(index) ?? default(LogLineInfo);
            }

            internal void ResetHighlightsAndFilters()
            {
                _Control.Document?.ApplyMessageFilter(null);
            }

            /// <summary>
            /// Detaches the previous document before switching, and attaches the new one only while
            /// visible, so a hidden control receives no notifications.
            /// </summary>
            public void UpdateDocument(BuildLogDocument document)
            {
                if (_Document != null)
                    _Document.SetNotificationReceiver(null);
                _Document = document;
                if (_Document != null && _IsVisible)
                    _Document.SetNotificationReceiver(this);
            }

            /// <summary>
            /// A document set while hidden gets attached here once the control becomes visible, and
            /// detached again when it hides.
            /// </summary>
            public void ApplyVisibility(bool isVisible)
            {
                _IsVisible = isVisible;
                if (_Document != null)
                    _Document.SetNotificationReceiver(isVisible ? this : null);
            }

            public IBrush EditorBackground
            {
                get { return _EditorBackground; }
                set
                {
                    _EditorBackground = value;
                    OnPropertyChanged(nameof(EditorBackground));
                }
            }

            /// <summary>
            /// With a theme, its brushes are used and the background argument is ignored;
            /// ApplyTheme relies on this by passing a default Color. Without a theme, brushes are
            /// derived from the editor background with hue 0 for errors and 38.0/250.0 for
            /// warnings.
            /// </summary>
            internal void RecomputeColors(Color background)
            {
                if(_LastKnownTheme!=null)
                {
                    _ActiveErrorBackground = _LastKnownTheme.ActiveErrorBackground;
                    _ErrorBackgrounds = new IBrush[] { _LastKnownTheme.EvenErrorBackground, _LastKnownTheme.OddErrorBackground };
                    _ActiveWarningBackground = _LastKnownTheme.ActiveWarningBackground;
                    _WarningBackgrounds = new IBrush[] { _LastKnownTheme.EvenWarningBackground, _LastKnownTheme.OddWarningBackground };
                    return;
                }
                _ActiveErrorBackground = MakeThemedBrush(background, 0, 0.6, 0.6);
                _ErrorBackgrounds = new IBrush[2] { MakeThemedBrush(background, 0, 0.2, 0.2), MakeThemedBrush(background, 0, 0.3, 0.3) };

                _ActiveWarningBackground = MakeThemedBrush(background, 38.0 / 250.0, 0.6, 0.6);
                _WarningBackgrounds = new IBrush[2] { MakeThemedBrush(background, 38.0 / 250.0, 0.2, 0.2), MakeThemedBrush(background, 38.0 / 250.0, 0.3, 0.3) };
            }

            /// <summary>
            /// Keeps the background's brightness as the value, so the tint matches the editor's
            /// lightness, and picks sat1 for light backgrounds (brightness at least 0.5) or sat2
            /// for dark ones.
            /// </summary>
            private SolidColorBrush MakeThemedBrush(Color background, double hue, double sat1, double sat2)
            {
                if (ColorMath.GetBrightness(background) >= 0.5)
                    return new SolidColorBrush(ColorMath.FromHSV(hue, sat1, ColorMath.GetBrightness(background)));
                else
                    return new SolidColorBrush(ColorMath.FromHSV(hue, sat2, ColorMath.GetBrightness(background)));
            }

            /// <summary>
            /// Computes the brushes lazily from a solid editor background; with a non-solid
            /// background and no theme it returns null, so no line is painted. The active message
            /// gets the strong brush, others alternate: MessageIndex 5 gives 5 % 2 = 1, the odd
            /// brush.
            /// </summary>
            public IBrush GetBackgroundBrush(LogLineInfo logData)
            {
                if (_ActiveErrorBackground == null)
                {
                    if (_Control.txtEditor.Background is SolidColorBrush solid)
                        RecomputeColors(solid.Color);
                }
                if (_ActiveErrorBackground == null)
                    return null;
                switch (logData.BuildMessage?.Type)
                {
                    case ParsedBuildMessageType.Error:
                        if (logData.BuildMessage == _Document.GetActiveMessage())
                            return _ActiveErrorBackground;
                        return _ErrorBackgrounds[logData.MessageIndex % _ErrorBackgrounds.Length];

                    case ParsedBuildMessageType.Warning:
                        if (logData.BuildMessage == _Document.GetActiveMessage())
                            return _ActiveWarningBackground;
                        return _WarningBackgrounds[logData.MessageIndex % _WarningBackgrounds.Length];
                }
                return null;
            }


            /// <summary>
            /// Clearing just the active brushes is enough, since GetBackgroundBrush treats a null
            /// active error brush as the signal to rebuild every brush.
            /// </summary>
            internal void ResetColors()
            {
                _ActiveErrorBackground = _ActiveWarningBackground = null;
            }

            /// <summary>
            /// A theme without an EvenErrorBackground counts as no theme. A usable theme fills the
            /// brushes at once; without one the cache is cleared, and the editor background is used
            /// again on the next paint.
            /// </summary>
            internal void ApplyTheme(BuildLogViewerTheme body)
            {
                if (body?.EvenErrorBackground == null)
                    body = null;
                _LastKnownTheme = body;
                if (body != null)
                {
                    RecomputeColors(new Color());
                    return;
                }

                ResetColors();
            }
        }
        partial class SearchResultHighlighter : ICustomElementSource
        {
            /// <summary>
            /// Paints search hits: each layout pass asks the current document's searcher for the
            /// hits on each line and draws them in a highlight layer.
            /// </summary>
            readonly AdvancedBuildLogPresenter _Presenter;

            public SearchResultHighlighter(AdvancedBuildLogPresenter presenter)
            {
                _Presenter = presenter;
            }

            public ILayoutPass BeginLayoutPass(ILayoutContext info)
            {
                return new LayoutPass(this, _Presenter, info);
            }

            partial class LayoutPass : ILayoutPass, IDisposable
            {
                readonly ITextSearcher _Searcher;
                readonly VisualThemingEngine _ThemingEngine;
                readonly ILayoutContext _Ctx;

                /// <summary>
                /// Reads the searcher and theming engine once, so a whole pass uses the document
                /// that was current when it began.
                /// </summary>
                public LayoutPass(SearchResultHighlighter parent, AdvancedBuildLogPresenter presenter, ILayoutContext info)
                {
                    _Searcher = presenter.Document?.TryGetSearcher();
                    _ThemingEngine = presenter._GUIServiceLocator.TryGetThemeHost()?.ThemingEngine;

                    _Ctx = info;
                }

                public LayoutPassKind Pass => LayoutPassKind.Arrange;


                public ILayoutPresenter CreateLineRelatedElement(EditorLineContext context, ILayoutPresenter prev)
                {
                    // Lines without a line object, or documents without a searcher, get no
                    // element.
                    if (context.Line is not { } knownLine || _Searcher == null)
                        return null;
                    var subLines = new List<LayerHighlights.HighlightLayer.HighlightSegment>();

                    int index = knownLine.Index;
                    if (_Searcher.TryGetLineHighlights(index, out var tmpHighlights))
                    {
                        IBrush selectionBrush = null;

                        foreach (var highlight in tmpHighlights.EnsureNotNull())
                        {
                            // Converts each hit's character start and end to pixel offsets in the
                            // line; a hit that maps outside the line (negative) or to zero width
                            // is skipped.
                            var start = (int)context.StructuredPositionToPixels(null, highlight.Position).Offset;
                            var end = (int)context.StructuredPositionToPixels(null, highlight.Position + highlight.Length).Offset;
                            if (start < 0 || end < 0 || end <= start)
                                continue;
                            // The find-highlight brush is looked up once per line, at the first
                            // usable hit; without a theming engine it stays null.
                            if (selectionBrush == null)
                                selectionBrush = _ThemingEngine?.TryGetPalette<AdvancedTextHighlightKind>(HighlightKindFlags.TextHighlights)?.GetBrush(AdvancedTextHighlightKind.CodeFindTagger);

                            subLines.Add(new LayerHighlights.HighlightLayer.HighlightSegment(start, end, selectionBrush));
                        }
                    }

                    if (subLines.Count > 0)
                    {
                        var area = context.InlineAreaRelativeToLine;
                        // Returns the previous element unchanged when its segments are equal and
                        // it reports the same area as already rendered, which avoids building a
                        // new layer for an unchanged line.
                        if (prev is LayerHighlights.HighlightLayer prevHighlight && prevHighlight.Lines.SequenceEqual(subLines))
                        {
                            if (prevHighlight.RenderedArea(area))
                                return prev;
                        }
                        return new LayerHighlights.HighlightLayer(context.BelowSelectionHighlightLayer, area, subLines, false, null);
                    }

                    return null;
                }

                public void Dispose()
                {
                }
            }

        }

        partial class BackgroundHighlighter : ICustomElementSource
        {
            /// <summary>
            /// Paints full-width error and warning backgrounds under log lines that carry a build
            /// message, using brushes from Model.GetBackgroundBrush.
            /// </summary>
            readonly AdvancedBuildLogPresenter _Window;

            public BackgroundHighlighter(AdvancedBuildLogPresenter presenter)
            {
                _Window = presenter;
            }

            public ILayoutPass BeginLayoutPass(ILayoutContext info)
            {
                return new LayoutPass(this, _Window, info);
            }

            partial class LayoutPass : ILayoutPass, IDisposable
            {
                readonly BackgroundHighlighter _Highlighter;
                readonly AdvancedBuildLogPresenter _Presenter;
                readonly BuildLogDocument _Document;
                readonly ILayoutContext _Ctx;
                readonly bool _Colorize;

                public LayoutPass(BackgroundHighlighter highlighter, AdvancedBuildLogPresenter presenter, ILayoutContext info)
                {
                    _Highlighter = highlighter;
                    _Presenter = presenter;
                    _Document = _Presenter.Document;
                    _Ctx = info;

                    // Colorization is read once per pass; when it is off, CreateLineRelatedElement
                    // returns null for every line.
                    _Colorize = _Document?.IsColorizationEnabled() == true;
                }

                public LayoutPassKind Pass => LayoutPassKind.Arrange;

                public ILayoutPresenter CreateLineRelatedElement(EditorLineContext context, ILayoutPresenter prev)
                {
                    if (context.Line is not { } knownLine || !_Colorize)
                        return null;

                    var subLines = new List<LayerHighlights.HighlightLayer.HighlightSegment>();
                    var logData = _Presenter.Model.TryGetLineInfo(knownLine.Index);
                    if(logData.BuildMessage!=null)
                    {
                        var background = _Presenter.Model.GetBackgroundBrush(logData);
                        if (background != null)
                            subLines.Add(new LayerHighlights.HighlightLayer.HighlightSegment(0, (int)context.EntireAreaRelativeToLine.Width, background));
                    }
                    if (subLines.Count > 0)
                    {
                        var area = context.InlineAreaRelativeToLine;
                        // Reuses the previous element under the same rule as the search
                        // highlighter: equal segments and the same rendered area.
                        if(prev is LayerHighlights.HighlightLayer prevHighlight && prevHighlight.Lines.SequenceEqual(subLines))
                        {
                            if (prevHighlight.RenderedArea(area))
                                return prev;
                        }
                        return new LayerHighlights.HighlightLayer(context.BelowSelectionHighlightLayer, area, subLines, false, null);
                    }

                    return null;
                }

                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// One bar segment in pixel coordinates of the text area, from Top to Bottom, with its
        /// speed class and the label drawn beside it.
        /// </summary>
        public record struct TimingBlock(double Top, double Bottom, TimingBlockType Type, string Text);

        /// <summary>
        /// A document implementing this supplies timing blocks for the lines of the latest layout
        /// pass; other documents leave the timing bar without new blocks.
        /// </summary>
        public interface IDocumentWithTimingBlocks
        {
            TimingBlock[] ComputeTimingBlocks(RenderedLine[] renderedLines);
        }

        /// <summary>
        /// Chooses the bar colour: Fast dark green, Medium dark goldenrod, and any other value dark
        /// red.
        /// </summary>
        public enum TimingBlockType
        {
            Fast,
            Medium,
            Slow,
        }

        partial class TimingBar : PortableSimpleControl, IEditorBar, IBarLayout
        {
            /// <summary>
            /// Sets the bar's width: room for six monospace characters, the length of this label.
            /// </summary>
            const string MaxWidthLabel = "99.9 s";
            readonly AdvancedBuildLogPresenter _Presenter;
            readonly IBrush _FastBrush, _MediumBrush, _SlowBrush;
            TimingBlock[] _TimingBlocks;
            double _LineHeight;
            int _DesiredWidth;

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
            /// Blocks are recomputed after every layout pass, with null treated as empty. Because
            /// TimingBlock is a record struct, SequenceEqual compares values, so the bar repaints
            /// only when a block actually changed.
            /// </summary>
            public void OnLayoutPassCompleted(LayoutPassCompletedArgs info)
            {
                IDocumentWithTimingBlocks dbg = info.Document as IDocumentWithTimingBlocks;

                if (dbg != null)
                {
                    var newBlocks = dbg.ComputeTimingBlocks(info.RenderedLines) ?? new TimingBlock[0];
                    // Keeps the height of the first rendered line, or 0 when no lines were
                    // rendered.
                    _LineHeight = info.RenderedLines.FirstOrDefault()?.InlineRectangleRelativeToTextArea.Height ?? 0;
                    if (!newBlocks.SequenceEqual(_TimingBlocks ?? new TimingBlock[0]))
                    {
                        _TimingBlocks = newBlocks;
                        InvalidateVisual();
                    }
                }
            }

            protected override Size MeasureOverride(Size constraint)
            {
                // Width is the label width plus both line-number paddings plus 3 + 3 + 2 pixels,
                // rounded up. With a monospace width of 7.5 and padding 4: 7.5 × 6 = 45, plus 8,
                // plus 8, gives 61.
                _DesiredWidth = (int)Math.Ceiling(_Presenter.txtEditor.GlyphFactory.MonospaceWidth * MaxWidthLabel.Length + (_Presenter.txtEditor.PortableTheme.LineNumberBarPadding * 2) + 3 + 3 + 2);
                return new Size(_DesiredWidth, constraint.Height);
            }

            protected override void OnRender(DrawingContext ctx)
            {
                // Reads the width before painting; with no blocks received yet, only the base
                // painting runs.
                var width = Bounds.Width;
                base.OnRender(ctx);
                var fg = _Presenter.txtEditor.Foreground;
                if (_TimingBlocks == null)
                    return;
                foreach (var block in _TimingBlocks)
                {
                    var t = block.Top;
                    var bottom = block.Bottom;
                    // Each block's 3-pixel stripe ends 2 pixels from the right edge; on a 61-pixel
                    // bar it covers 56 to 59.
                    var right = width - 2 - 3;
                    IBrush bgBrush;
                    switch (block.Type)
                    {
                        case TimingBlockType.Fast:
                            bgBrush = _FastBrush;
                            break;
                        case TimingBlockType.Medium:
                            bgBrush = _MediumBrush;
                            break;
                        default:
                            bgBrush = _SlowBrush;
                            break;
                    }

                    // Height is at least 1 pixel, so a block whose Top equals its Bottom still
                    // shows.
                    ctx.DrawRectangle(bgBrush, null, new Rect(right, t, 3, Math.Max(1, bottom - t)));

                    var run = _Presenter.txtEditor.GlyphFactory.CreateGlyphRun(block.Text, out double[] widths);
                    // Centres the label vertically in the block and right-aligns it 3 pixels left
                    // of the stripe, using the summed glyph widths to find its left edge.
                    double txtTop = t + (bottom - t - _Presenter.txtEditor.GlyphFactory.LineHeight) / 2;
                    double left = right - 3 - widths.Sum();
                    GuideRenderer.DrawRun(ctx, fg, run, new Point(left, txtTop));
                }
            }


        }
    }

    /// <summary>
    /// The editor of the build log: system text box colours, no line numbers, the key events
    /// offered to the log's handlers first, and (UseCodeFont) the program's code font.
    /// </summary>
    public class BuildLogEditorPresenter : KeyRoutingEditorPresenter
    {
        /// <summary>
        /// Reuses the regular text box colours and hides the line-number bar.
        /// </summary>
        public BuildLogEditorPresenter() : base(null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
        {
            ShowLineNumberBar = false;
        }

        bool _UseCodeFont;
        IDisposable _FontFamilyBinding, _FontSizeBinding;

        /// <summary>Shows the log in the code font of the theme (CodeFontFamily, CodeFontSize).</summary>
        public bool UseCodeFont
        {
            get => _UseCodeFont;
            set
            {
                // Returns early when the value is unchanged; otherwise the old resource bindings
                // are disposed first, so at most one binding per font property is ever active.
                if (_UseCodeFont == value)
                    return;
                _UseCodeFont = value;
                _FontFamilyBinding?.Dispose();
                _FontSizeBinding?.Dispose();
                _FontFamilyBinding = _FontSizeBinding = null;
                if (value)
                {
                    // Binds family and size to theme resources, so a theme change updates the font
                    // without setting it again here.
                    _FontFamilyBinding = Bind(FontFamilyProperty, this.GetResourceObservable(Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontFamilyKey));
                    _FontSizeBinding = Bind(FontSizeProperty, this.GetResourceObservable(Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontSizeKey));
                }
            }
        }
    }
}
