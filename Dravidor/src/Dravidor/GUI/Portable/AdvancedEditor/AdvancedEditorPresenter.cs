using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;

// The advanced editor: it shows an EditorDocument line by line in the colours of the document's
// tokenizer, scrolls by lines, shows and sets the document's caret and selection (with the mouse
// and with Shift and the caret keys), copies, cuts and pastes the selection, takes typing when the
// document is not read-only, and runs the editor bars and element sources that are added to it
// through layout passes (ILayoutPassSource), placing their elements on its layers and telling the
// bars that listen (ILayoutPassListener) which lines the pass laid out. Lines are not wrapped.
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IRebuildable
    {
        [Flags]
        public enum AdvancedEditorPresenterFlags
        {
            None = 0,
            /// <summary>The background and text colours are those of a regular text box, not of the editor theme.</summary>
            ReuseRegularTextBoxColors = 4,
            /// <summary>The document is shown through a wrapper of visual lines (as terminals do); here every document is shown by lines.</summary>
            UseVisualLineDocumentWrapper = 8,
            UseFastVisualDocument = 16,
            /// <summary>No scroll bars and no bottom tray: the editor is as high as its text (a command line).</summary>
            NoScrollBars = 32,
            DefaultForTerminal = UseVisualLineDocumentWrapper | UseFastVisualDocument,
            TerminalOptions = DefaultForTerminal,
        }

        public static readonly StyledProperty<EditorDocument> DocumentProperty =
            AvaloniaProperty.Register<AdvancedEditorPresenter, EditorDocument>(nameof(Document));

        public static readonly StyledProperty<ITokenColorProvider> TokenColorsProperty =
            AvaloniaProperty.Register<AdvancedEditorPresenter, ITokenColorProvider>(nameof(TokenColors));

        public static readonly StyledProperty<bool> MinimizeWidthProperty =
            AvaloniaProperty.Register<AdvancedEditorPresenter, bool>(nameof(MinimizeWidth));

        public static readonly StyledProperty<bool> IsReadOnlyProperty =
            AvaloniaProperty.Register<AdvancedEditorPresenter, bool>(nameof(IsReadOnly));

        public static readonly StyledProperty<IBrush> BackgroundProperty =
            TemplatedControl.BackgroundProperty.AddOwner<AdvancedEditorPresenter>();

        public static readonly StyledProperty<IBrush> ForegroundProperty =
            TemplatedControl.ForegroundProperty.AddOwner<AdvancedEditorPresenter>();

        public static readonly StyledProperty<Thickness> PaddingProperty =
            Decorator.PaddingProperty.AddOwner<AdvancedEditorPresenter>();

        const double ScrollBarThickness = 14;
        const int WheelLines = 3;

        private readonly AdvancedEditorPresenterFlags _Flags;
        private readonly EditorTextArea _TextArea;
        private readonly AdvancedScrollBar _VerticalBar;
        private readonly HorizontalScrollBarTray _Tray;
        private readonly List<IEditorAdornment> _Bars = new List<IEditorAdornment>();
        private readonly List<ILayoutPassSource> _CustomSources = new List<ILayoutPassSource>();
        private LineNumberMargin _LineNumbers;
        private GlyphTextMeasurer _GlyphFactory;
        private AdvancedEditorTheme _Theme = new AdvancedEditorTheme();
        private EditorDocument _SubscribedDocument;
        private PortableKeyModifiers _Modifiers;
        private Popup _ArgumentHintPopup;
        private Popup _LineOverlayPopup;
        private IClosableOverlay _LineOverlay;
        private Popup _CompletionPopup;
        private ICompletionModel _Completion;
        private HoverPopup _TooltipManager;
        private int? _TooltipDelay;
        private IBrush _SelectionBrushOverride;
        private bool _HighlightEditedLine;
        private int _FirstLine;
        private double _HorizontalOffset;
        private bool _HideCaret, _HideHorizontalScrollBar, _AutoHideHScrollBar, _AutoHideVScrollBar, _EnableTerminalScrollingLimits;

        public AdvancedEditorPresenter(EditorDocument document, AdvancedEditorPresenterFlags flags)
        {
            _Flags = flags;
            Focusable = true;
            ClipToBounds = true;
            _TextArea = new EditorTextArea(this);
            Children.Add(_TextArea);

            if ((flags & AdvancedEditorPresenterFlags.NoScrollBars) == 0)
            {
                _VerticalBar = new AdvancedScrollBar { Orientation = Avalonia.Layout.Orientation.Vertical, Width = ScrollBarThickness };
                _VerticalBar.AdvancedScrollBarScrolled += (s, e) => ScrollToLine((int)Math.Round(e.NewValue));
                Children.Add(_VerticalBar);

                _Tray = new HorizontalScrollBarTray(new HorizontalScrollBarTray.ModelImpl(this));
                ((IScrollBarAdornment)_Tray).ScrollBar.Height = ScrollBarThickness;
                ((IScrollBarAdornment)_Tray).ScrollBar.AdvancedScrollBarScrolled += (s, e) => { _HorizontalOffset = e.NewValue; InvalidateEditorLayout(); };
                Children.Add(_Tray);
            }

            ShowLineNumberBar = true;
            AddCustomElementSource(new SelectionHighlighter());
            KeyEventHooks.Subscribe<AdvancedEditorTheme>(this, theme => PortableTheme = theme);
            ApplyDefaultColors();
            if (document != null)
                Document = document;
        }

        public EditorDocument Document
        {
            get => GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        /// <summary>The colours of the token types of the document's tokenizer.</summary>
        public ITokenColorProvider TokenColors
        {
            get => GetValue(TokenColorsProperty);
            set => SetValue(TokenColorsProperty, value);
        }

        /// <summary>When set, the editor asks for no width of its own and takes what its parent gives it.</summary>
        public bool MinimizeWidth
        {
            get => GetValue(MinimizeWidthProperty);
            set => SetValue(MinimizeWidthProperty, value);
        }

        /// <summary>The user can't type into the editor when this is set or the document is read-only.</summary>
        public bool IsReadOnly
        {
            get => GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public IBrush Background
        {
            get => GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public IBrush Foreground
        {
            get => GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        /// <summary>The space between the text and the bars and scroll bars around it, in the editor's background.</summary>
        public Thickness Padding
        {
            get => GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        private IDisposable _CodeFontFamilyBinding, _CodeFontSizeBinding;

        /// <summary>Shows the text in the code font of the theme (CodeFontFamily, CodeFontSize) instead of the inherited one.</summary>
        public bool UseCodeFont
        {
            get => _CodeFontFamilyBinding != null;
            set
            {
                if (value == UseCodeFont)
                    return;
                _CodeFontFamilyBinding?.Dispose();
                _CodeFontSizeBinding?.Dispose();
                _CodeFontFamilyBinding = _CodeFontSizeBinding = null;
                if (value)
                {
                    _CodeFontFamilyBinding = Bind(FontFamilyProperty, this.GetResourceObservable(CommonThemeKeys.Fonts.CodeFontFamilyKey));
                    _CodeFontSizeBinding = Bind(FontSizeProperty, this.GetResourceObservable(CommonThemeKeys.Fonts.CodeFontSizeKey));
                }
            }
        }

        public bool IsEditable => !IsReadOnly && Document != null && !Document.IsReadOnly;

        /// <summary>The size of the text area, without the bars and scroll bars around it.</summary>
        public Size TextAreaSize => _TextArea.Bounds.Size;

        /// <summary>The mouse cursor over the text area (a text cursor unless set otherwise).</summary>
        public Cursor TextAreaCursor
        {
            get => _TextArea.Cursor;
            set => _TextArea.Cursor = value;
        }

        /// <summary>No caret is drawn while this is set.</summary>
        public bool HideCaret
        {
            get => _HideCaret;
            set { _HideCaret = value; _TextArea.InvalidateText(); }
        }

        /// <summary>The horizontal scroll bar (with the bottom tray) is not shown.</summary>
        public bool HideHorizontalScrollBar
        {
            get => _HideHorizontalScrollBar;
            set { _HideHorizontalScrollBar = value; InvalidateMeasure(); }
        }

        /// <summary>The horizontal scroll bar shows only while the text is wider than the view.</summary>
        public bool AutoHideHScrollBar
        {
            get => _AutoHideHScrollBar;
            set { _AutoHideHScrollBar = value; InvalidateMeasure(); }
        }

        /// <summary>The vertical scroll bar shows only while the text has more lines than the view.</summary>
        public bool AutoHideVScrollBar
        {
            get => _AutoHideVScrollBar;
            set { _AutoHideVScrollBar = value; InvalidateMeasure(); }
        }

        /// <summary>
        /// Scrolling stops when the last line is at the bottom of the view, as in a terminal,
        /// whatever ScrollToEndProportion allows.
        /// </summary>
        public bool EnableTerminalScrollingLimits
        {
            get => _EnableTerminalScrollingLimits;
            set { _EnableTerminalScrollingLimits = value; InvalidateEditorLayout(); }
        }

        /// <summary>
        /// How far past its last line the text may be scrolled, in views: 0 (the default) stops
        /// with the last line at the bottom, 1 lets it reach the top.
        /// </summary>
        public double ScrollToEndProportion
        {
            get => _ScrollToEndProportion;
            set { _ScrollToEndProportion = value; InvalidateEditorLayout(); }
        }

        private double _ScrollToEndProportion;

        /// <summary>While the document can be edited and the editor has the focus, the caret's line is highlighted.</summary>
        public bool HighlightEditedLine
        {
            get => _HighlightEditedLine;
            set { _HighlightEditedLine = value; _TextArea.InvalidateText(); }
        }

        /// <summary>
        /// When set, resting the pointer over the text raises ProvideTooltipContent, and what its
        /// handlers give is shown as a tooltip; resting it over a bar that places its own content
        /// (IPositionedAdornment) asks that bar for the line under the pointer.
        /// </summary>
        public bool EnableTooltipManager
        {
            get => _TooltipManager != null;
            set
            {
                if (value == EnableTooltipManager)
                    return;
                if (value)
                {
                    _TooltipManager = new HoverPopup(this, 30, _TooltipDelay);
                    _TooltipManager.Opening += TooltipManager_Opening;
                }
                else
                {
                    _TooltipManager.Opening -= TooltipManager_Opening;
                    _TooltipManager.Dispose();
                    _TooltipManager = null;
                }
            }
        }

        public event EventHandler<MouseSource> ProvideTooltipContent;

        /// <summary>How long the pointer must rest before a tooltip shows; null for the default.</summary>
        public void SetTooltipDelay(int? milliseconds)
        {
            _TooltipDelay = milliseconds;
            _TooltipManager?.ChangeIntervals(milliseconds);
        }

        private void TooltipManager_Opening(object sender, MouseSource e)
        {
            var pointer = e.MouseArgs.GetPosition(this);
            var bar = _Bars.OfType<IPositionedAdornment>().FirstOrDefault(b => b.Control.IsVisible && b.Control.Bounds.Contains(pointer));
            if (bar != null)
            {
                var line = _TextArea.HitTest(new Point(0, pointer.Y - _TextArea.Bounds.Y));
                if (line != null && Document != null)
                    bar.PlaceAt(e, Document.GetLine(line.Value.Line));
            }
            else if (_TextArea.Bounds.Contains(pointer))
                ProvideTooltipContent?.Invoke(this, e);
        }

        public AdvancedEditorTheme PortableTheme
        {
            get => _Theme;
            set
            {
                _Theme = value ?? new AdvancedEditorTheme();
                ApplyDefaultColors();
                InvalidateEverything();
            }
        }

        /// <summary>Builds glyph runs in the editor's font; made again when the font changes.</summary>
        public GlyphTextMeasurer GlyphFactory => _GlyphFactory ??= new GlyphTextMeasurer(this);

        public bool ShowLineNumberBar
        {
            get => _LineNumbers != null;
            set
            {
                if (value == ShowLineNumberBar)
                    return;
                if (value)
                    AddEditorBar(_LineNumbers = new LineNumberMargin(this), true);
                else
                {
                    RemoveEditorBar(_LineNumbers);
                    _LineNumbers = null;
                }
            }
        }

        public IScrollMarkerSource LeftScrollBarOverlay
        {
            get => _VerticalBar?.LeftOverlay;
            set { if (_VerticalBar != null) _VerticalBar.LeftOverlay = value; }
        }

        public IScrollMarkerSource MidScrollBarOverlay
        {
            get => _VerticalBar?.MidOverlay;
            set { if (_VerticalBar != null) _VerticalBar.MidOverlay = value; }
        }

        public IScrollMarkerSource RightScrollBarOverlay
        {
            get => _VerticalBar?.RightOverlay;
            set { if (_VerticalBar != null) _VerticalBar.RightOverlay = value; }
        }

        /// <summary>The index of the line shown at the top.</summary>
        public int FirstVisibleLine => _FirstLine;

        /// <summary>How many lines fit in the text area, counting the last one that is only partly shown.</summary>
        public int VisibleLineCount => Math.Max(1, (int)Math.Ceiling(_TextArea.Bounds.Height / Math.Max(1, GlyphFactory.LineHeight)));

        /// <summary>
        /// Adds a bar (line numbers, breakpoints, a status strip...) on the edge it names; a bar
        /// that is an IEditorLineItem gets its elements for each visible line. With
        /// <paramref name="insertFirst"/>, the bar goes before the other bars of its edge.
        /// </summary>
        public void AddEditorBar(IEditorAdornment bar, bool insertFirst = false)
        {
            if (bar == null || _Bars.Contains(bar))
                return;
            if (insertFirst)
                _Bars.Insert(0, bar);
            else
                _Bars.Add(bar);
            Children.Add(bar.Control);
            InvalidateEditorLayout();
        }

        public void RemoveEditorBar(IEditorAdornment bar)
        {
            if (bar == null || !_Bars.Remove(bar))
                return;
            DropElementsOf(bar);
            Children.Remove(bar.Control);
            InvalidateEditorLayout();
        }

        /// <summary>A source of line elements for the text area (highlights, inline controls, annotation labels).</summary>
        public void AddCustomElementSource(ILayoutPassSource source)
        {
            if (source == null || _CustomSources.Contains(source))
                return;
            _CustomSources.Add(source);
            InvalidateEditorLayout();
        }

        public void RemoveCustomElementSource(ILayoutPassSource source)
        {
            if (!_CustomSources.Remove(source))
                return;
            DropElementsOf(source);
            InvalidateEditorLayout();
        }

        /// <summary>Lays every line out again, with no element or text layout kept from before.</summary>
        public void InvalidateEverything()
        {
            _GlyphFactory = null;
            _TextArea.ClearCaches();
            InvalidateMeasure();
            InvalidateEditorLayout();
        }

        public void InvalidateEditorLayout()
        {
            InvalidateArrange();
            _TextArea.InvalidateText();
        }

        public void FocusOnTextArea() => Focus();

        /// <summary>The modifier keys held while the user last pressed a key or a mouse button in the editor.</summary>
        public PortableKeyModifiers GetPortableKeyModifiers() => _Modifiers;

        /// <summary>Gives a control that the editor shows (a label, a popup) the editor's font.</summary>
        public void CopyParentFontTo(Control control)
        {
            if (control == null)
                return;
            control.SetValue(Avalonia.Controls.Documents.TextElement.FontFamilyProperty, FontFamily);
            control.SetValue(Avalonia.Controls.Documents.TextElement.FontSizeProperty, FontSize);
            control.SetValue(Avalonia.Controls.Documents.TextElement.FontStyleProperty, FontStyle);
            control.SetValue(Avalonia.Controls.Documents.TextElement.FontWeightProperty, FontWeight);
        }

        /// <summary>
        /// Asks for the line ending (CRLF, LF) or the indentation (tabs, spaces) of the document to
        /// be converted. Unknown, a read-only editor or no document leave the text as it is.
        /// </summary>
        public void RequestLineClassChange(LineClassKind kind)
        {
            var doc = Document;
            // The tray reporting the document's own style back is no request.
            if (doc == null || !IsEditable || _UpdatingTray)
                return;
            int tabSize = doc.Options.Editing.Indentation.TabSize;
            switch (kind)
            {
                case LineClassKind.CRLF:
                    doc.SetLineEnding("\r\n");
                    break;
                case LineClassKind.LF:
                    doc.SetLineEnding("\n");
                    break;
                case LineClassKind.Tab:
                    doc.ConvertIndentation(true, tabSize);
                    break;
                case LineClassKind.SpcIndent:
                    doc.ConvertIndentation(false, tabSize);
                    break;
            }
        }

        /// <summary>Shows the argument hint of a call under the caret; the hint closes on Escape or a click elsewhere.</summary>
        public void ShowArgumentHint(ArgumentHintSession session)
        {
            CloseArgumentHint();
            if (session == null)
                return;
            var caret = Document?.GetController().CaretPosition ?? default;
            _ArgumentHintPopup = OpenPopupBelow(_TextArea.GetCaretRect(caret), new ArgumentHintPopupPresenter(session), true);
        }

        private void CloseArgumentHint() => ClosePopup(ref _ArgumentHintPopup);

        /// <summary>The text position under a point of the editor; invalid when no line is there.</summary>
        public ReviewMarker PixelCoordinatesToVisualPosition(Point point)
        {
            var position = _TextArea.HitTest(point - _TextArea.Bounds.Position);
            if (position == null || Document == null)
                return new ReviewMarker(null, null, -1);
            return new ReviewMarker(Document.GetLine(position.Value.Line), null, position.Value.CharOffset);
        }

        /// <summary>Where a text position is drawn, in the editor's coordinates; null when its line is not shown.</summary>
        public Point? TranslateCoordinatesToPosition(SourceCoordinates position)
        {
            var rect = _TextArea.GetCaretRect(Document?.Clamp(position) ?? position);
            return rect.Height > 0 ? rect.Position + _TextArea.Bounds.Position : null;
        }

        /// <summary>The bottom of a shown line, in the editor's coordinates; null when the line is not shown.</summary>
        public double? GetLineBottom(int line)
        {
            var rect = _TextArea.GetCaretRect(new SourceCoordinates(line, 0));
            return rect.Height > 0 ? rect.Bottom + _TextArea.Bounds.Y : null;
        }

        /// <summary>A marker of the document's text as it is now, that the text can be brought back to.</summary>
        public IUndoStateReference CreateUndoStateReference() => Document?.CreateUndoStateReference();

        /// <summary>
        /// Shows the model's control below the anchor. While it is open, the caret moves, the
        /// typed characters (Tab and Enter too) and the navigation keys go to the model first;
        /// Escape, a click elsewhere or the model's CloseRequested close it, and the model is then
        /// disposed. A new popup replaces the one shown.
        /// </summary>
        public void ShowCompletionPopup(CompletionPopupRequest request)
        {
            CloseCompletionPopup();
            if (request?.Model == null)
                return;
            _Completion = request.Model;
            _Completion.CloseRequested += CloseCompletionPopup;
            _CompletionPopup = OpenPopupBelow(_TextArea.GetCaretRect(request.Anchor), _Completion.Control as Control, true);
            _CompletionPopup.Closed += (s, e) => CloseCompletionPopup();
        }

        private void CloseCompletionPopup()
        {
            var model = _Completion;
            if (model == null)
                return;
            _Completion = null;
            model.CloseRequested -= CloseCompletionPopup;
            ClosePopup(ref _CompletionPopup);
            model.Dispose();
        }

        private static readonly Dictionary<Key, CompletionKey> CompletionKeys = new Dictionary<Key, CompletionKey>
        {
            [Key.Up] = CompletionKey.Up,
            [Key.Down] = CompletionKey.Down,
            [Key.PageUp] = CompletionKey.PageUp,
            [Key.PageDown] = CompletionKey.PageDown,
            [Key.Home] = CompletionKey.Home,
            [Key.End] = CompletionKey.End,
        };

        /// <summary>Hands a key to the open completion popup; true when the popup took it.</summary>
        private bool RouteKeyToCompletion(Key key)
        {
            if (_Completion == null)
                return false;
            if (key == Key.Escape)
            {
                CloseCompletionPopup();
                return true;
            }
            if (key == Key.Tab || key == Key.Enter)
                return _Completion.OnCharacterIntercepted(key == Key.Tab ? '\t' : '\n').Handled;
            return CompletionKeys.TryGetValue(key, out var completionKey) && _Completion.OnCompletionKeyIntercepted(completionKey);
        }

        /// <summary>Whether an overlay tied to a line is shown.</summary>
        public bool HasLineLinkedOverlay => _LineOverlay != null;

        /// <summary>
        /// Shows the control of <paramref name="overlay"/> under the given line, in place of the
        /// overlay shown before; null closes it. The overlay is told when it is shown and hidden,
        /// and is closed when it asks to be. The line elements are laid out again, since sources
        /// leave out what the overlay would cover.
        /// </summary>
        public void SetLineAttachedOverlay(IClosableOverlay overlay, int line)
        {
            var previous = _LineOverlay;
            if (previous != null)
            {
                previous.RequestingClose -= LineOverlay_RequestingClose;
                ClosePopup(ref _LineOverlayPopup);
                _LineOverlay = null;
                previous.OnIsDisplayedChanged(false);
            }
            if (overlay != null)
            {
                _LineOverlay = overlay;
                overlay.RequestingClose += LineOverlay_RequestingClose;
                var lineTop = _TextArea.GetCaretRect(new SourceCoordinates(line, 0));
                _LineOverlayPopup = OpenPopupBelow(new Rect(0, lineTop.Y, _TextArea.Bounds.Width, lineTop.Height), overlay.PresentableControl as Control, false);
                overlay.OnIsDisplayedChanged(true);
            }
            InvalidateEditorLayout();
        }

        private void LineOverlay_RequestingClose(IClosableOverlay sender, EventArgs e)
        {
            if (sender == _LineOverlay)
                SetLineAttachedOverlay(null, -1);
        }

        /// <summary>A popup in the editor's colours, below <paramref name="at"/> (a rectangle of the text area).</summary>
        private Popup OpenPopupBelow(Rect at, Control content, bool lightDismiss)
        {
            var popup = new Popup
            {
                PlacementTarget = _TextArea,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementRect = at,
                PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.BottomLeft,
                PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
                IsLightDismissEnabled = lightDismiss,
                Child = new Border
                {
                    Background = Background,
                    BorderBrush = Foreground,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(3),
                    Child = content,
                },
            };
            ((ISetLogicalParent)popup).SetParent(this);
            VisualChildren.Add(popup);
            popup.IsOpen = true;
            return popup;
        }

        private void ClosePopup(ref Popup popup)
        {
            if (popup == null)
                return;
            popup.IsOpen = false;
            VisualChildren.Remove(popup);
            ((ISetLogicalParent)popup).SetParent(null);
            popup = null;
        }

        /// <summary>Scrolls so that the given line is at the top, as far as the text reaches.</summary>
        public void ScrollToLine(int line)
        {
            int max = MaxFirstLine;
            line = Math.Max(0, Math.Min(line, max));
            if (line == _FirstLine)
                return;
            _FirstLine = line;
            InvalidateEditorLayout();
        }

        private int FullyVisibleLineCount => Math.Max(1, (int)Math.Floor(_TextArea.Bounds.Height / Math.Max(1, GlyphFactory.LineHeight)));

        private int MaxFirstLine
        {
            get
            {
                int lineCount = Document?.LineCount ?? 1, visible = FullyVisibleLineCount;
                int pastEnd = EnableTerminalScrollingLimits ? 0 : (int)Math.Floor(Math.Max(0, ScrollToEndProportion) * visible);
                return Math.Max(0, Math.Min(lineCount - 1, lineCount - visible + pastEnd));
            }
        }

        private void RevealLine(int line, LineRevealMode mode)
        {
            int fullyVisible = FullyVisibleLineCount;
            switch (mode)
            {
                case LineRevealMode.Top:
                    ScrollToLine(line);
                    break;
                case LineRevealMode.Center:
                    ScrollToLine(line - fullyVisible / 2);
                    break;
                case LineRevealMode.Bottom:
                    ScrollToLine(line - fullyVisible + 1);
                    break;
                case LineRevealMode.Nearest:
                    if (line < _FirstLine)
                        ScrollToLine(line);
                    else if (line >= _FirstLine + fullyVisible)
                        ScrollToLine(line - fullyVisible + 1);
                    break;
            }
        }

        private void ApplyDefaultColors()
        {
            IBrush background = _Theme.Background, foreground = _Theme.Foreground;
            if ((_Flags & AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors) != 0)
            {
                if (this.TryFindResource("TextControlBackground", ActualThemeVariant, out var bg) && bg is IBrush b)
                    background = b;
                if (this.TryFindResource("TextControlForeground", ActualThemeVariant, out var fg) && fg is IBrush f)
                    foreground = f;
                // The text box's selection colour overrides the theme's (IEditorViewState.ThemeOverrides).
                _SelectionBrushOverride = this.TryFindResource("TextControlSelectionHighlightColor", ActualThemeVariant, out var sel) ? sel as IBrush : null;
            }
            // Style priority: a value set on the editor itself still wins.
            SetValue(BackgroundProperty, background, BindingPriority.Style);
            SetValue(ForegroundProperty, foreground, BindingPriority.Style);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            ApplyDefaultColors();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == DocumentProperty)
                OnDocumentChanged();
            else if (change.Property == FontFamilyProperty || change.Property == FontSizeProperty || change.Property == FontStyleProperty || change.Property == FontWeightProperty)
                InvalidateEverything();
            else if (change.Property == TokenColorsProperty || change.Property == ForegroundProperty)
            {
                _TextArea.ClearCaches();
                InvalidateEditorLayout();
            }
            else if (change.Property == BackgroundProperty)
            {
                InvalidateVisual();
                foreach (var bar in _Bars)
                    bar.Control.InvalidateVisual();
                _TextArea.InvalidateText();
            }
            else if (change.Property == MinimizeWidthProperty || change.Property == PaddingProperty)
                InvalidateMeasure();
            else if (change.Property == IsReadOnlyProperty)
                UpdateTray();
            else if (change.Property == ThemeVariantScope.ActualThemeVariantProperty)
                ApplyDefaultColors();
        }

        private void OnDocumentChanged()
        {
            if (_SubscribedDocument != null)
            {
                _SubscribedDocument.Changed -= Document_Changed;
                _SubscribedDocument.PresentationChanged -= Document_PresentationChanged;
                _SubscribedDocument.GetController().CaretMoved -= Controller_CaretMoved;
                _SubscribedDocument.GetController().SelectionChanged -= Controller_SelectionChanged;
            }
            _SubscribedDocument = Document;
            if (_SubscribedDocument != null)
            {
                _SubscribedDocument.Changed += Document_Changed;
                _SubscribedDocument.PresentationChanged += Document_PresentationChanged;
                _SubscribedDocument.GetController().CaretMoved += Controller_CaretMoved;
                _SubscribedDocument.GetController().SelectionChanged += Controller_SelectionChanged;
            }
            _FirstLine = 0;
            _HorizontalOffset = 0;
            _TextArea.ClearCaches();
            CloseArgumentHint();
            UpdateTray();
            InvalidateMeasure();
            InvalidateEditorLayout();
        }

        private void Document_Changed(object sender, TextDocumentChangedEventArgs e)
        {
            if (_FirstLine > MaxFirstLine)
                _FirstLine = MaxFirstLine;
            UpdateTray();
            InvalidateMeasure();
            InvalidateEditorLayout();
        }

        private void Document_PresentationChanged(object sender, EventArgs e)
        {
            _TextArea.ClearCaches();
            UpdateTray();
            InvalidateEditorLayout();
        }

        private void Controller_CaretMoved(object sender, CaretMovedEventArgs e)
        {
            RevealLine(e.Position.Line, e.Reveal);
            UpdateTray();
            _TextArea.InvalidateText();
            _Completion?.OnCaretMoved(e.Position);
        }

        private void Controller_SelectionChanged(object sender, SourceRange e) => InvalidateEditorLayout();

        /// <summary>The bottom tray shows the caret position, and for a document the user may change, its line ending and indentation.</summary>
        private void UpdateTray()
        {
            if (_Tray == null)
                return;
            var doc = Document;
            var caret = doc?.GetController().CaretPosition ?? default;
            _Tray.Model.CurrentCoordinates = doc == null ? null : $"Ln {caret.Line + 1}, Col {caret.CharOffset + 1}";
            if (doc != null && IsEditable)
            {
                var model = _Tray.Model;
                var ending = model.LineEndings.FirstOrDefault(o => o.Type == (doc.LineEnding == "\r\n" ? LineClassKind.CRLF : LineClassKind.LF));
                var tabs = doc.DetectIndentationWithTabs();
                var indent = tabs == null ? null : model.IndentStyles.FirstOrDefault(o => o.Type == (tabs == true ? LineClassKind.Tab : LineClassKind.SpcIndent));
                _UpdatingTray = true;
                try
                {
                    model.SelectedLineEnding = ending;
                    model.SelectedIndentStyle = indent;
                }
                finally
                {
                    _UpdatingTray = false;
                }
            }
            else
            {
                _UpdatingTray = true;
                try
                {
                    _Tray.Model.SelectedLineEnding = null;
                    _Tray.Model.SelectedIndentStyle = null;
                }
                finally
                {
                    _UpdatingTray = false;
                }
            }
        }

        private bool _UpdatingTray;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            _Modifiers = KeyConverter.ToPortableModifiers(e.KeyModifiers);
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            if (RouteKeyToCompletion(e.Key))
            {
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && _ArgumentHintPopup != null)
            {
                CloseArgumentHint();
                e.Handled = true;
                return;
            }
            var keymap = Application.Current?.PlatformSettings?.HotkeyConfiguration;
            if (keymap != null && keymap.Copy.Any(g => g.Matches(e)))
                e.Handled = _TextArea.CopySelection(false);
            else if (keymap != null && keymap.Cut.Any(g => g.Matches(e)))
                e.Handled = _TextArea.CopySelection(true);
            else if (keymap != null && keymap.Paste.Any(g => g.Matches(e)))
                e.Handled = _TextArea.TypeText(ControlClipboard.TryGetText(this));
            else
                e.Handled = _TextArea.HandleKey(e.Key, e.KeyModifiers);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            _Modifiers = KeyConverter.ToPortableModifiers(e.KeyModifiers);
            base.OnKeyUp(e);
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text))
                return;
            // The open completion popup sees each character first; one that it handles is not typed.
            if (_Completion != null && e.Text.Length == 1 && _Completion.OnCharacterIntercepted(e.Text[0]).Handled)
                e.Handled = true;
            else
                e.Handled = _TextArea.TypeText(e.Text);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            _Modifiers = KeyConverter.ToPortableModifiers(e.KeyModifiers);
            base.OnPointerPressed(e);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (e.Handled || e.Delta.Y == 0)
                return;
            ScrollToLine(_FirstLine - Math.Sign(e.Delta.Y) * WheelLines);
            e.Handled = true;
        }

        internal double HorizontalScrollOffset => _HorizontalOffset;

        protected override void OnGotFocus(GotFocusEventArgs e)
        {
            base.OnGotFocus(e);
            _TextArea.InvalidateText();
        }

        protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            _TextArea.InvalidateText();
        }

        protected override void OnRender(DrawingContext context)
        {
            context.DrawRectangle(Background, null, new Rect(Bounds.Size));
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            CloseArgumentHint();
            CloseCompletionPopup();
            SetLineAttachedOverlay(null, -1);
            base.OnDetachedFromVisualTree(e);
        }
    }
}
