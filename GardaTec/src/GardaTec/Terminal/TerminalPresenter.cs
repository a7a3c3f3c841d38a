/*
 * Runs a terminal emulator inside a read-only editor presenter. Keyboard, text, wheel and
 * middle-click paste input is turned into bytes and sent through PresenterAdapter to the
 * ITerminalHost backend. Backend events (output, echoed process results, command start and exit,
 * resets) go to a TerminalController, which writes into a DocumentWrapper's text buffer and its
 * shared LineAttributeTable. The editor draws that document through three parts: DocumentBackend
 * turns per-cell attributes into color tokens, BackgroundHighlighter paints cell backgrounds,
 * highlighted ranges and search matches, and HyperlinkSource places clickable links. SearchState
 * keeps the set of matching lines current as lines are retokenized, and drives both the overlay
 * popup and the scroll-bar overlay. The adapter's current document is set only by
 * DocumentWrapper.Activate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable;
using Dravidor.ObjectSystem;
using Avalonia.Input;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.Core.Tasks;
using Avalonia;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Avalonia.Controls.Shapes;
using Avalonia.Controls;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Terminal;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dravidor.GUI.Portable.Abstractions;
using MouseButtonEventArgs = Dravidor.GUI.Portable.Abstractions.MouseButtonEventArgs;
using Dravidor.Core;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Tools;
using SourceCoordinates = DravidorDevTools.Editor.Coordinates.SourceCoordinates;
using SourceRange = DravidorDevTools.Editor.Coordinates.SourceRange;

namespace GardaTec.Terminal
{
    public partial class TerminalPresenter : KeyRoutingEditorPresenter
    {
        /// <summary>
        /// Palette shared with BackgroundHighlighter and ForegroundColorMapper. Normal entry 0
        /// becomes the default background brush and Normal entry 7 the default foreground brush in
        /// the constructor.
        /// </summary>
        readonly TerminalColors _Palette = new TerminalColors();
        /// <summary>
        /// Gives access to optional GUI services such as theming and the dispatcher. TryGetServices
        /// can return null, and each caller in this class checks for that before using the result.
        /// </summary>
        readonly GUIServiceLocator _GUIServiceLocator;
        /// <summary>
        /// Assigned last in the constructor. It owns the TerminalController and the current backend
        /// subscription, and every input byte sent to the backend passes through it.
        /// </summary>
        protected readonly PresenterAdapter _Adapter;
        /// <summary>
        /// Bytes sent for Backspace by the tunneling KeyDown handler. When this is null, Backspace
        /// falls through to the controller's SendKey in that handler.
        /// </summary>
        public byte[] BackspaceSequence;

        /// <summary>
        /// Creates the command attachment for each exit note. When no analyzer is set, the exit
        /// handler writes only the newline and no note line.
        /// </summary>
        public static readonly StyledProperty<ICommandAttachmentProvider> AnalyzerProperty =
            AvaloniaProperty.Register<TerminalPresenter, ICommandAttachmentProvider>(nameof(Analyzer), null);

        /// <summary>
        /// Defaults to true. When on, the wheel is turned into Up/Down key presses for the running
        /// program instead of scrolling the view.
        /// </summary>
        public static readonly StyledProperty<bool> EmulateDirectionKeysWithMouseWheelProperty =
            AvaloniaProperty.Register<TerminalPresenter, bool>(nameof(EmulateDirectionKeysWithMouseWheel), true);

        /// <summary>
        /// Changes are forwarded to PresenterAdapter.UpdateBackend by OnPropertyChanged, which
        /// moves the event subscription from the old backend to the new one.
        /// </summary>
        public static readonly StyledProperty<ITerminalHost> BackendProperty =
            AvaloniaProperty.Register<TerminalPresenter, ITerminalHost>(nameof(Backend), null);
        
        /// <summary>
        /// Maximum number of history lines kept by the controller. A value of 0 is mapped to
        /// int.MaxValue in OnPropertyChanged, which removes the limit.
        /// </summary>
        public static readonly StyledProperty<int> TerminalHistorySizeProperty =
            AvaloniaProperty.Register<TerminalPresenter, int>(nameof(TerminalHistorySize), 0);


        /// <summary>
        /// When false, the tunneling KeyDown handler ignores every key. Escape, Backspace, Return
        /// and other keys are then left to the editor and the portable keyboard event path.
        /// </summary>
        public bool InterceptKeyShortcuts { get; set; } = true;
        public ICommandAttachmentProvider Analyzer { get => GetValue(AnalyzerProperty); set => SetValue(AnalyzerProperty, value); }
        public bool EmulateDirectionKeysWithMouseWheel { get => GetValue(EmulateDirectionKeysWithMouseWheelProperty); set => SetValue(EmulateDirectionKeysWithMouseWheelProperty, value); }
        /// <summary>
        /// Bytes sent on Return by the tunneling KeyDown handler. When this is null, Return goes to
        /// the controller's SendKey there, and ProcessKeyPress sends "\r" instead.
        /// </summary>
        public byte[] NewLineSequence { get; set; }

        public TerminalPresenter() : base(null, AdvancedEditorPresenterFlags.TerminalOptions)
        {
            // Default colors come from palette entries 0 and 7. BackgroundHighlighter and
            // ForegroundColorMapper fall back to these two brushes when a cell uses the default
            // color index.
            Background = new SolidColorBrush(TranslateColor(_Palette.Normal[0]));
            Foreground = new SolidColorBrush(TranslateColor(_Palette.Normal[7]));
            // Only the controller edits the document. Keys the user types are sent to the backend
            // as terminal input instead of being applied as edits.
            IsReadOnly = true;
            AutoHideHScrollBar = AutoHideVScrollBar = true;
            ShowLineNumberBar = false;
            // Maps the raw color values carried by tokens and links (ColorWithFlag,
            // SpecialTerminalColor, DeviceTerminalColor) to real colors.
            TokenColors = new ForegroundColorMapper(_Palette, this);
            AddCustomElementSource(new BackgroundHighlighter(this));
            AddCustomElementSource(new HyperlinkSource(this));
            PreviewPortableKeyboardEvent += TerminalPresenter_PreviewPortableKeyboardEvent;
            PreviewTerminalMouseEvent += TerminalPresenter_PreviewTerminalMouseEvent;
            EnableTerminalScrollingLimits = true;
            _GUIServiceLocator = new GUIServiceLocator(this);
            // Tunnel routing lets this handler see KeyDown before the editor's own handling. It
            // can therefore claim Escape, Backspace, Return and any key the controller accepts.
            AddHandler(KeyDownEvent, TerminalPresenter_PreviewKeyDown, RoutingStrategies.Tunnel);
            _Adapter = new PresenterAdapter(this);
        }

        /// <summary>
        /// Keys are handled in a fixed order. System shortcuts return unhandled. Escape always
        /// sends the single byte 27. Backspace and Return send their configured sequences when
        /// those are set. Any other key goes to the controller, and the event is marked handled
        /// only when SendKey returns true.
        /// </summary>
        void TerminalPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (InterceptKeyShortcuts)
            {
                var evt = KeyRoutingInfo.KeyInfo.FromEvent(e);
                if (IsSystemKeyShortcut(evt))
                    return;

                if (e.Key == Key.Escape)
                {
                    // Escape is the only key sent with InputSource.Direct. Every other key in this
                    // handler uses InputSource.Normal.
                    _Adapter?.SendTerminalInput(new byte[] {27}, InputSource.Direct);
                    e.Handled = true;
                }
                else if (e.Key == Key.Back && BackspaceSequence != null)
                {
                    _Adapter?.SendTerminalInput(BackspaceSequence, InputSource.Normal);
                    e.Handled = true;
                }
                else if (e.Key == Key.Return && NewLineSequence != null)
                {
                    _Adapter?.SendTerminalInput(NewLineSequence, InputSource.Normal);
                    e.Handled = true;
                }
                else if (_Adapter?.Controller.SendKey(evt.Code, false, evt.Modifiers) ==
                         true)
                    e.Handled = true;
            }
        }

        /// <summary>
        /// Decides which keys are left to the operating system. On a Unix host, any key combined
        /// with the Win modifier counts as a system shortcut. On other hosts only Alt+F4 does, so
        /// for example Alt+F5 still reaches the terminal.
        /// </summary>
        private bool IsSystemKeyShortcut(KeyRoutingInfo.KeyInfo evt)
        {
            if (FeatureFlags2.HostPathMode == PathMode.Unix)
            {
                if (evt.HasModifier(PortableKeyModifiers.Win))
                    return true;
            }
            else if (evt.HasModifier(PortableKeyModifiers.Alt) && evt.Code == PortableKeyCode.F4)
                return true; //Ignore Alt+F4
            return false;
        }

        /// <summary>
        /// Each resize recomputes the cell grid. SendTerminalSize always gives the new size to the
        /// controller, but tells the backend only when the size differs from the last reported one.
        /// </summary>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            _Adapter.SendTerminalSize();
        }

        /// <summary>
        /// Mouse events of the terminal area, offered before the editor handles them: the wheel
        /// (TerminalMouseEventArgs.Wheel) may be turned into Up/Down keys, and the controller sees every event for
        /// programs that track the mouse.
        /// </summary>
        public event EventHandler<TerminalMouseEventArgs> PreviewTerminalMouseEvent;

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            // Delta.Y is scaled by 120 and rounded. A full notch of 1.0 gives 120, and a touchpad
            // delta of 0.5 gives 60.
            var args = new TerminalMouseEventArgs.Wheel((int)Math.Round(e.Delta.Y * 120));
            PreviewTerminalMouseEvent?.Invoke(this, args);
            // If a subscriber handled the event, the editor's base handler is skipped and the view
            // does not scroll.
            if (args.Handled)
            {
                e.Handled = true;
                return;
            }
            base.OnPointerWheelChanged(e);
        }

        /// <summary>
        /// The wheel becomes an Up or Down key press only when all of these hold: this presenter is
        /// the auto-focus receiver, emulation is on, Alt is not held, and the controller accepts
        /// the key. In every other case, including non-wheel events, the event goes to
        /// ReportMouseWheel so programs that track the mouse receive it.
        /// </summary>
        private void TerminalPresenter_PreviewTerminalMouseEvent(object sender, TerminalMouseEventArgs e)
        {
            if (e is TerminalMouseEventArgs.Wheel w)
            {
                if (IsAutoFocusReceiver && EmulateDirectionKeysWithMouseWheel) //the default scroll bar behavior is bizarre.
                {
                    if ((LastKnownKeyModifiers & PortableKeyModifiers.Alt) == 0)
                    {
                        // A positive delta (scrolling up) sends Up, and zero or a negative delta
                        // sends Down. Holding Alt bypasses this, so the wheel can still reach
                        // ReportMouseWheel.
                        if (_Adapter.Controller?.SendKey(w.GetDelta() > 0
                                ? PortableKeyCode.Up
                                : PortableKeyCode.Down, false, PortableKeyModifiers.None) ==
                            true)
                        {
                            e.SetHandled(true);
                            return;
                        }
                    }
                }
            }

            _Adapter.Controller?.ReportMouseWheel(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // The base handler runs first, so the editor's own click handling happens before paste
            // or position capture.
            base.OnMouseDown(e);
            if (e.GetPointerUpdateKind() == PointerUpdateKind.MiddleButtonPressed)
            {
                // A middle click pastes the clipboard as terminal input instead of into the
                // read-only document.
                PasteClipboardAsInput();
            }
            else if (e.GetPointerUpdateKind() == PointerUpdateKind.RightButtonPressed)
            {
                // Remembered for CopyToClipboard, which uses it to find the line under the context
                // menu.
                _LastKnownRightMouseDownPos = e.GetPosition(this);
            }
        }

        /// <summary>
        /// An empty or missing clipboard sends nothing. Text is sent as UTF-8 bytes. Any exception
        /// from reading the clipboard or sending is caught and dropped, because an async void
        /// method has no caller that could receive it.
        /// </summary>
        private async void PasteClipboardAsInput()
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                string text = clipboard == null ? null : await clipboard.GetTextAsync();
                if (!string.IsNullOrEmpty(text))
                    _Adapter.SendTerminalInput(System.Text.Encoding.UTF8.GetBytes(text), InputSource.Normal);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles the portable keyboard path. Typed characters are sent as UTF-8 bytes. Key events
        /// first pass the same system-shortcut check as the tunneling handler, then go through
        /// ProcessKeyPress.
        /// </summary>
        private void TerminalPresenter_PreviewPortableKeyboardEvent(object sender, KeyRoutingInfo e)
        {
            if (e is KeyRoutingInfo.TextInputEventArgs kp)
            {
                _Adapter?.SendTerminalInput(System.Text.Encoding.UTF8.GetBytes(kp.Characters), InputSource.Normal);
                e.SetHandled(true);
            }
            else if (e is KeyRoutingInfo.KeyInfo evt)
            {
                if (IsSystemKeyShortcut(evt))
                    return; //Let the system handle Win+... and Alt+F4 shortcuts

                if (ProcessKeyPress(evt.ToGesture()))
                    e.SetHandled(true);
            }
        }

        /// <summary>
        /// First picks a control string for a few keys, and sends it if one was chosen. Otherwise
        /// it asks the controller's SendKey. It returns true when something was sent or the
        /// controller accepted the key. Backspace here always sends "\x7f"; BackspaceSequence is
        /// used only by the tunneling KeyDown handler.
        /// </summary>
        public bool ProcessKeyPress(ICommandArgs szk)
        {
            string str = null;
            if (szk.Key == PortableKeyCode.Tab)
                str = "\t";
            else if (szk.Key == PortableKeyCode.Back)
                str = "\x7f";
            else if (szk.Key == PortableKeyCode.Return)
                str = "\r";
            // This is an exact match, so Ctrl+Shift+A does not enter the block. A Ctrl combination
            // also overrides the earlier choice; for example Ctrl+Return sends "\n" instead of
            // "\r".
            if (szk.Modifiers == PortableKeyModifiers.Ctrl)
            {
                if (szk.Key >= PortableKeyCode.A && szk.Key <= PortableKeyCode.Z)
                    str = new string((char)(1 + (szk.Key - PortableKeyCode.A)), 1);
                else if (szk.Key == PortableKeyCode.OemOpenBrackets)
                    str = "\x1b";
                else if (szk.Key == PortableKeyCode.OemCloseBrackets)
                    str = "\x1d";
                else if (szk.Key == PortableKeyCode.OemPipe)
                    str = "\x1c";
                else if (szk.Key == PortableKeyCode.Return)
                    str = "\n";
            }

            // Ctrl+Shift+2 produces a single NUL character, which UTF-8 encodes as one zero byte.
            if (szk.Modifiers == (PortableKeyModifiers.Ctrl | PortableKeyModifiers.Shift) && szk.Key == PortableKeyCode.D2)
                str = "\0";

            if (str != null)
            {
                _Adapter?.SendTerminalInput(System.Text.Encoding.UTF8.GetBytes(str), InputSource.Normal);
                return true;
            }
            else if (_Adapter?.Controller.SendKey(szk.Key, false, szk.Modifiers) == true)
                return true;

            return false;
        }

        /// <summary>
        /// Multiplies the column by the monospace width and truncates. For example, column 10 at
        /// width 7.5 gives 75, and column 3 at width 7.5 gives 22.
        /// </summary>
        private int ColumnToPixel(int j)
        {
            return (int)(j * GlyphFactory.MonospaceWidth);
        }

        /// <summary>
        /// Lazily filled caches of theme brushes. ResetBrushCache clears both so the next lookup
        /// fetches them again.
        /// </summary>
        IEnumBrushes<SpecialTerminalColor> _SpecialBrushes;
        private IEnumBrushes<DeviceTerminalColor> _DeviceBrushes;

        /// <summary>
        /// The ?? assignment keeps the first non-null result. While services or the theme are
        /// unavailable, null is returned and the lookup is tried again on the next call.
        /// </summary>
        private IEnumBrushes<SpecialTerminalColor> ProvideSpecialBrushes()
        {
            return _SpecialBrushes ?? (_SpecialBrushes = _GUIServiceLocator.TryGetServices()
                                                             ?.ThemingEngine?.Engine?.GetEnumBrushes<
                                                                 SpecialTerminalColor>());
        }

        protected IEnumBrushes<DeviceTerminalColor> ProvideDeviceTerminalBrushes()
        {
            return _DeviceBrushes ?? (_DeviceBrushes = CreateDeviceBrushes());
        }

        /// <summary>
        /// Subclasses can supply another source. Whatever it returns is cached by
        /// ProvideDeviceTerminalBrushes until ResetBrushCache is called.
        /// </summary>
        protected virtual IEnumBrushes<DeviceTerminalColor> CreateDeviceBrushes()
        {
            return _GUIServiceLocator.TryGetServices()
                ?.ThemingEngine?.Engine?.GetEnumBrushes<
                    DeviceTerminalColor>();
        }

        /// <summary>
        /// After this, the next ProvideSpecialBrushes or ProvideDeviceTerminalBrushes call fetches
        /// brushes from the theme again.
        /// </summary>
        protected void ResetBrushCache()
        {
            _SpecialBrushes = null;
            _DeviceBrushes = null;
        }

        private static Color TranslateColor(TerminalColor color)
        {
            return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }

        void ApplyHideCaret()
        {
            // The caret is hidden when the running program asked to hide the cursor, or when this
            // presenter is not the auto-focus receiver. It is re-evaluated from the adapter's
            // HideCursor setter and when IsAutoFocusReceiver changes.
            HideCaret = _Adapter.HideCursor || !IsAutoFocusReceiver;
        }

        public ITerminalHost Backend { get => GetValue(BackendProperty); set => SetValue(BackendProperty, value); }

        /// <summary>
        /// Computed from the controller's view size on every read; nothing is cached.
        /// </summary>
        public TerminalDimensions TerminalSize => _Adapter.Controller.GetViewSize();


        /// <summary>
        /// Set to the document line of the command line each time a command starts.
        /// </summary>
        private int FirstLineOfLastCommand { get; set; }
        /// <summary>
        /// Exposed to the controller through PresenterAdapter.NeedsLineAttributes.
        /// </summary>
        protected bool AlwaysNeedsLineAttributes { get; set; }


        public int TerminalHistorySize { get => GetValue(TerminalHistorySizeProperty); set => SetValue(TerminalHistorySizeProperty, value); }

        /// <summary>
        /// Handles three properties. Backend moves the adapter's subscription, IsAutoFocusReceiver
        /// re-evaluates the caret, and history size sets the controller's line limit, with 0
        /// meaning int.MaxValue.
        /// </summary>
        protected override void OnPropertyChanged(PortablePropertyChangedArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.IsPropertyMatch(BackendProperty))
                _Adapter.UpdateBackend(e.NewValue as ITerminalHost);
            else if (e.IsPropertyMatch(IsAutoFocusReceiverProperty))
                ApplyHideCaret();
            else if (e.IsPropertyMatch(TerminalHistorySizeProperty) && e.NewValue is int maxLines)
                _Adapter.Controller.SetMaxLines(maxLines == 0 ? int.MaxValue : maxLines);
        }

        /// <summary>
        /// Raised when the left button is released over a presenter that is not the auto-focus
        /// receiver, so the owner can move focus elsewhere.
        /// </summary>
        public event EventHandler RedirectFocus;

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonReleased && (!IsAutoFocusReceiver))
                RedirectFocus?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Position of the last right-button press, relative to this presenter. It stays at its
        /// default until the first right click.
        /// </summary>
        private Point _LastKnownRightMouseDownPos;


        /// <summary>
        /// While set, every line inside the range is painted with the HighlightedMessage brush,
        /// taking priority over search matches and cell backgrounds. It is cleared when a command
        /// starts or the terminal is reset or cleared.
        /// </summary>
        LineRange? _HighlightedRange;
        /// <summary>
        /// Non-null only while a search is active. DoSearch creates it and disposes it.
        /// </summary>
        SearchState _SearchState;

        /// <summary>
        /// The range is painted on the next layout pass. The caret moves to its first line so that
        /// line scrolls into view.
        /// </summary>
        public void HighlightLineRange(LineRange range)
        {
            _HighlightedRange = range;
            _Adapter.GoToLine(range.Start);
        }

        /// <summary>
        /// Popup and content currently shown. CloseOverlay clears both together, and both are null
        /// when no overlay is open.
        /// </summary>
        Avalonia.Controls.Primitives.Popup _OverlayPopup;
        IPresentableControl _OverlayContent;

        /// <summary>
        /// Shows content (the search box) over the top right corner of the terminal until it asks
        /// to close or other content replaces it.
        /// </summary>
        public void ShowContentAsOverlay(OverlayPlacement placement, IPresentableControl content)
        {
            // Any previous overlay is closed first, so at most one is open and the old content is
            // unsubscribed. If the new content has no Control, nothing is shown, but the old
            // overlay is still closed.
            CloseOverlay();
            if (content?.PresentableControl is not Control control)
                return;
            _OverlayContent = content;
            content.RequestingClose += OverlayContent_RequestingClose;
            _OverlayPopup = new Avalonia.Controls.Primitives.Popup
            {
                Child = control,
                PlacementTarget = this,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopRight,
                PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomLeft,
                IsLightDismissEnabled = false,
            };
            // The popup is attached as both a visual and a logical child of this presenter.
            // CloseOverlay undoes both.
            VisualChildren.Add(_OverlayPopup);
            ((ISetLogicalParent)_OverlayPopup).SetParent(this);
            _OverlayPopup.IsOpen = true;
            // The content is told it is displayed only after the popup has opened.
            content.OnIsDisplayedChanged(true);
        }

        /// <summary>
        /// Requests from content that has already been replaced are ignored, so they cannot close
        /// the newer overlay.
        /// </summary>
        void OverlayContent_RequestingClose(IPresentableControl sender, EventArgs e)
        {
            if (sender == _OverlayContent)
                CloseOverlay();
        }

        /// <summary>
        /// The fields are cleared before the popup and content are torn down, so any nested call
        /// during teardown finds nothing left to close.
        /// </summary>
        void CloseOverlay()
        {
            var content = _OverlayContent;
            var popup = _OverlayPopup;
            _OverlayContent = null;
            _OverlayPopup = null;
            if (popup != null)
            {
                popup.IsOpen = false;
                popup.Child = null;
                VisualChildren.Remove(popup);
                ((ISetLogicalParent)popup).SetParent(null);
            }
            if (content != null)
            {
                content.RequestingClose -= OverlayContent_RequestingClose;
                content.OnIsDisplayedChanged(false);
            }
        }

        /// <summary>
        /// Chooses what CopyToClipboard copies. CurrentLine means the line under the last right
        /// click, not the caret line.
        /// </summary>
        public enum TextCopyScope
        {
            Selection,
            CurrentLine,
            EntireDocument
        }

        /// <summary>
        /// Does nothing unless the document is an EditorDocument4. EntireDocument copies all text.
        /// Selection copies the selection when it is non-empty and valid. Every other case,
        /// including Selection with nothing selected, copies the line under the last right click.
        /// The clipboard write is started but not awaited.
        /// </summary>
        public void CopyToClipboard(TextCopyScope scope)
        {
            string text;
            if (Document is EditorDocument4 dc)
            {
                if (scope == TextCopyScope.EntireDocument)
                    text = TextExtractor.GetText(dc.GetTextBuffer(), SourceRange.EntireDocument);
                else if (scope == TextCopyScope.Selection && dc.GetView().GetSelection() is var selection && !selection.IsEmpty && selection.IsValid)
                    text = TextExtractor.GetText(dc.GetTextBuffer(), selection);
                else
                {
                    var line = FirstVisibleLine + (int)(_LastKnownRightMouseDownPos.Y / Math.Max(1, GlyphFactory.LineHeight));
                    text = dc.GetTextBuffer().GetLine(line).Text;
                }

                TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
            }
        }

        public void DoSearch(bool backwards)
        {
            string searchString = Backend?.SearchString;
            var request = new SearchRequest(searchString, 0);
            // SearchRequest equality is struct field equality, so the state is reused only while
            // the string, starting line and comparison are all unchanged.
            if (_SearchState != null && !_SearchState.Request.Equals(request))
                DisposeHelper.Dispose(ref _SearchState);

            if (!string.IsNullOrEmpty(searchString) && Document is EditorDocument4 doc)
            {
                if (_SearchState == null)
                    _SearchState = new SearchState(this, request);

                // Step returns -1 when there are no matches, and the caret then stays where it is.
                int line = _SearchState.Step(backwards);
                if (line >= 0)
                    doc.GetView().MoveCaretTo(new SourceCoordinates(line, 0), CaretScrollMode.ScrollView);
            }
        }

        partial class HyperlinkSource : ICustomElementSource
        {
            /// <summary>
            /// Presenter whose adapter supplies line attributes and whose TokenColors colors the
            /// links.
            /// </summary>
            private TerminalPresenter _Presenter;

            public HyperlinkSource(TerminalPresenter presenter)
            {
                _Presenter = presenter;
            }

            /// <summary>
            /// Every layout pass gets a fresh LayoutPass bound to that pass's context.
            /// </summary>
            public ILayoutPass BeginLayoutPass(ILayoutContext ctx)
            {
                return new LayoutPass(this, _Presenter, ctx);
            }

            private partial class LayoutPass : ILayoutPass, IDisposable
            {
                private TerminalPresenter.HyperlinkSource
                    _HyperlinkSource;

                private TerminalPresenter _Presenter;
                private ILayoutContext _Ctx;

                public LayoutPass(HyperlinkSource hyperlinkSource, TerminalPresenter presenter, ILayoutContext ctx)
                {
                    _HyperlinkSource = hyperlinkSource;
                    _Presenter = presenter;
                    _Ctx = ctx;
                }

                public LayoutPassKind Pass => LayoutPassKind.Arrange;

                /// <summary>
                /// Places at most one link per line. An exit-note line with a summary gets a link
                /// over the summary. Otherwise the first run of cells sharing one valid link
                /// becomes the link. Lines without attributes or without any valid link get null.
                /// </summary>
                public ILayoutPresenter CreateLineRelatedElement(EditorLineContext pos, ILayoutPresenter existing)
                {
                    if (pos.Line is not { } l)
                        return null;

                    // Attributes come from the adapter's current document. An empty set is
                    // returned when no document is active.
                    var attr = _Presenter._Adapter.GetAttributesForDocumentLine(l.Index);
                    // Exit-note lines make only the summary a link, spanning from SummaryStart for SummaryLength
                    // characters. When there is no summary (SummaryLength is 0), the code falls through to
                    // the per-cell URL scan.
                    if (attr.Tag is CommandExitNote tag && tag.SummaryLength > 0)
                    {
                        var tmp = new LinkSegment(tag.SummaryStart, tag.SummaryStart + tag.SummaryLength)
                            { Action = tag.CommandAttachment.OnLinkClicked };
                        var rt = ProvideLinkPresenter(pos, existing, tmp, tag.NoteColor?.RawValueForColorMapping);
                        return rt;
                    }

                    if (attr.Cells == null)
                        return null;

                    int firstUrlChar = -1;
                    // Finds the first cell whose link is valid. That cell's link defines the
                    // segment.
                    for (int i = 0; i < attr.Cells.Length; i++)
                    {
                        if (attr.Cells[i].Link.Link?.IsValid == true)
                        {
                            firstUrlChar = i;
                            break;
                        }
                    }

                    if (firstUrlChar == -1)
                        return null;
                    //Find the limit of the URL
                    int url_limit = firstUrlChar + 1;
                    // Extends the segment while following cells carry the same link, compared with
                    // ==. For example, if cells 5 to 12 share one link, the segment is [5, 13).
                    while (url_limit < attr.Cells.Length && attr.Cells[url_limit].Link.Link ==
                        attr.Cells[firstUrlChar].Link.Link)
                        url_limit++;
                    //Create a link presenter and locate it from firstUrlChar till url_limit

                    return ProvideLinkPresenter(pos, existing,
                        new LinkSegment(firstUrlChar, url_limit) { Link = attr.Cells[firstUrlChar].Link.Link },null);
                }

                /// <summary>
                /// Converts the segment's start and limit to pixel offsets within the line, and
                /// builds a rectangle using the inline area's vertical bounds. Clicking the control
                /// runs the segment's Action first, then its Link.
                /// </summary>
                private ILayoutPresenter ProvideLinkPresenter(EditorLineContext pos, ILayoutPresenter existing,
                    LinkSegment linkSegment,object rawValueForColorMapping)
                {
                    var startX = (int)pos.StructuredPositionToPixels(null, linkSegment.Start).Offset;
                    var endX = (int)pos.StructuredPositionToPixels(null, linkSegment.Limit).Offset;

                    var baseRect = pos.InlineAreaRelativeToLine;
                    Rect linkRect = new Rect(startX, baseRect.Top, endX - startX, baseRect.Height);

                    // Reuse depends only on the rectangle: an existing link control covering
                    // exactly the same area is returned unchanged.
                    if (existing is LayerControlElement<TerminalLinkControl> prv && prv.Control is TerminalLinkControl en)
                    {
                        if (en.LinkArea == linkRect) //If the link has been already presented at this position
                            return existing;
                    }

                    // URL links pass null here. The constructor's ForegroundColorMapper returns
                    // null for that, so those links use the presenter's foreground brush.
                    var newLink = _Presenter.TokenColors.GetTokenColor(rawValueForColorMapping);
                    IBrush linkBrush = null;
                    if (newLink.HasValue)
                        linkBrush = new SolidColorBrush(newLink.Value);
                    else 
                        linkBrush = _Presenter.Foreground;

                    var link = new TerminalLinkControl(linkRect, linkBrush, (e, d) =>
                    {
                        linkSegment.Action?.Invoke();
                        linkSegment.Link?.Invoke();
                    });

                    return new LayerControlElement<TerminalLinkControl>(pos.InteractiveControlsLayer, link, LayoutKind.Overlay);
                }

                public void Dispose()
                {
                }
            }
        }

        class BackgroundHighlighter : ICustomElementSource
        {
            private TerminalPresenter _Presenter;

            /// <summary>
            /// One brush per palette entry, built once at construction. Later palette changes are
            /// not picked up.
            /// </summary>
            private SolidColorBrush[] _NormalBrushes;
            private SolidColorBrush[] _BrightBrushes;

            public BackgroundHighlighter(TerminalPresenter presenter)
            {
                _Presenter = presenter;
                _NormalBrushes = _Presenter._Palette.Normal
                    .Select(color => new SolidColorBrush(TranslateColor(color))).ToArray();
                _BrightBrushes = _Presenter._Palette.Bright
                    .Select(color => new SolidColorBrush(TranslateColor(color))).ToArray();
            }

            /// <summary>
            /// Reverse video swaps the roles, so the cell's foreground index becomes the
            /// background. Index 0 means the default color and gives the presenter's Foreground
            /// under reverse video, otherwise its Background. An index n above 0 uses Normal brush
            /// n-1; for example, index 2 uses Normal entry 1. An index outside the table also falls
            /// back to the default brush.
            /// </summary>
            Brush LocateBackgroundBrush(TerminalAttributes.CellAttributes attributes)
            {
                byte idx = attributes.ReverseVideo ? attributes.ForegroundIndex : attributes.BackgroundIndex;
                return (idx > 0 ? _NormalBrushes.TryGet(idx - 1) : null) ?? GetDefaultBrush(attributes.ReverseVideo);
            }

            private Brush GetDefaultBrush(bool foreground)
            {
                // The parameter is the ReverseVideo flag. True gives the presenter's Foreground,
                // which reverse video paints as the background.
                return foreground
                    ? _Presenter.Foreground as Brush
                    : _Presenter.Background as Brush;
            }

            /// <summary>
            /// Every layout pass gets a fresh LayoutPass bound to that pass's context.
            /// </summary>
            public ILayoutPass BeginLayoutPass(ILayoutContext ctx)
            {
                return new LayoutPass(this, _Presenter, ctx);
            }

            private class LayoutPass : ILayoutPass, IDisposable
            {
                private TerminalPresenter.BackgroundHighlighter
                    _Highlighter;

                private TerminalPresenter _Presenter;
                private ILayoutContext _Ctx;

                public LayoutPass(BackgroundHighlighter highlighter, TerminalPresenter presenter, ILayoutContext ctx)
                {
                    _Highlighter = highlighter;
                    _Presenter = presenter;
                    _Ctx = ctx;
                }

                public LayoutPassKind Pass => LayoutPassKind.Arrange;

                /// <summary>
                /// Builds the background segments for one line from exactly one source, in priority
                /// order: the highlighted range, then search matches, then cell attributes. If the
                /// previous element shows identical segments over the same area, it is returned
                /// unchanged.
                /// </summary>
                public ILayoutPresenter CreateLineRelatedElement(EditorLineContext pos, ILayoutPresenter existing)
                {
                    if (pos.Line is not { } l)
                        return null;
                    List<LayerHighlights.HighlightLayer.HighlightSegment> blocks = new List<LayerHighlights.HighlightLayer.HighlightSegment>();
                    // The highlighted-range branch also requires GUI services. Without them, the
                    // line falls through to search matches or cell colors.
                    if (_Presenter._HighlightedRange?.Contains(l.Index) == true && _Presenter._GUIServiceLocator.TryGetServices() != null)
                    {
                        var special = _Presenter.ProvideSpecialBrushes();
                        // Covers the full width of the line area, not only the cells that hold
                        // text.
                        blocks.Add(new LayerHighlights.HighlightLayer.HighlightSegment(0,
                            (int)pos.EntireAreaRelativeToLine.Width, special?.GetBrush(SpecialTerminalColor.HighlightedMessage)));
                    }
                    else if (_Presenter._SearchState is var search && search?.TryGetMatchesForLine(l.Index, out var matches) == true)
                    {
                        // Match columns become pixels through the monospace width. For example, a
                        // match at column 4 of length 3 with width 8 spans pixels 32 to 56.
                        foreach (var match in matches.EnsureNotNull())
                        {
                            var startX = _Presenter.ColumnToPixel(match.Position);
                            var endX = _Presenter.ColumnToPixel(match.Position + match.Length);
                            var special = _Presenter.ProvideSpecialBrushes();
                            blocks.Add(new LayerHighlights.HighlightLayer.HighlightSegment(startX, endX,
                                special?.GetBrush(SpecialTerminalColor.SearchMatch)));
                        }
                    }
                    else
                    {
                        // Adjacent cells whose attributes are IsSameAs are merged into one
                        // segment. For example, cells with attributes AAABB give [0,3) and [3,5).
                        // A line without cell attributes gets no element.
                        var attr = _Presenter._Adapter.GetAttributesForDocumentLine(l.Index);
                        if (attr.Cells == null)
                            return null;
                        // This initial value is never drawn, because the first cell skips the
                        // comparison and then replaces it.
                        TerminalAttributes.CellAttributes prevAttributes = new TerminalAttributes.CellAttributes();
                        var segmentStart = 0;
                        var length = attr.Cells.Length;
                        for (int i = 0; i < length; i++)
                        {
                            var cellAttributes = attr.Cells[i];
                            if (i != 0 && !cellAttributes.IsSameAs(prevAttributes))
                            {
                                // a non-empty segment needs to be created by the previous letter is different from the current one.
                                var startX = _Presenter.ColumnToPixel(segmentStart);
                                var endX = _Presenter.ColumnToPixel(i);
                                blocks.Add(new LayerHighlights.HighlightLayer.HighlightSegment(startX, endX,
                                    _Highlighter.LocateBackgroundBrush(
                                        prevAttributes)));
                                segmentStart = i;
                            }

                            prevAttributes = cellAttributes;
                        }

                        // The final run is flushed after the loop. An empty cell array adds no
                        // segment.
                        if (length > 0)
                        {
                            var startX = _Presenter.ColumnToPixel(segmentStart);
                            var endX = _Presenter.ColumnToPixel(length);
                            blocks.Add(new LayerHighlights.HighlightLayer.HighlightSegment(startX, endX,
                                _Highlighter.LocateBackgroundBrush(
                                    prevAttributes)));
                        }
                    }

                    if (blocks.Count > 0)
                    {
                        var rc = pos.InlineAreaRelativeToLine;
                        // Reuse requires both identical segment lists and the same rendered area.
                        if (existing is LayerHighlights.HighlightLayer cached &&
                            cached.Lines.SequenceEqual(blocks) && cached.RenderedArea(rc))
                        {
                            return existing;
                        }

                        return new LayerHighlights.HighlightLayer(pos.BelowSelectionHighlightLayer, rc, blocks, false, null);
                    }

                    // Returning null leaves the line with no background element.
                    return null;
                }

                public void Dispose()
                {
                }
            }
        }

        class ForegroundColorMapper : ITokenColorProvider
        {
            /// <summary>
            /// Same palette the presenter uses. ColorWithFlag indices are looked up in it.
            /// </summary>
            private TerminalColors _Palette;
            private readonly TerminalPresenter _Presenter;

            public ForegroundColorMapper(TerminalColors palette, TerminalPresenter presenter)
            {
                _Palette = palette;
                _Presenter = presenter;
            }

            /// <summary>
            /// Constant. Color results depend only on the palette, the presenter brushes and the
            /// theme brushes.
            /// </summary>
            public int Generation => 1;

            /// <summary>
            /// A ColorWithFlag index n picks palette entry n-1 from the Bright or Normal set. When
            /// no entry is found, the fallback depends on Bright: true takes the presenter's
            /// Background, false its Foreground. This pairs with MakeToken, which gives
            /// default-colored reverse-video text the bright index-0 token. Special and device
            /// colors come from theme brushes, and anything else, including null, yields null.
            /// </summary>
            public Color? GetTokenColor(object rawValueForColorMapping)
            {
                if (rawValueForColorMapping is ColorWithFlag cf)
                {
                    var col = (cf.Bright ? _Palette.Bright : _Palette.Normal).TryGet2(cf.Index - 1);
                    if (col.HasValue)
                        return TranslateColor(col.Value);
                    else if (((cf.Bright ? _Presenter.Background : _Presenter.Foreground) as SolidColorBrush) is var br
                        && br != null)
                        return br.Color;
                }
                else if (rawValueForColorMapping is SpecialTerminalColor sc)
                {
                    // Without GUI services or a theme brush, null is returned and the caller falls
                    // back to its own default.
                    if ((_Presenter.ProvideSpecialBrushes()?.GetBrush(sc) as SolidColorBrush) is var br && br != null)
                        return br.Color;
                }
                else if (rawValueForColorMapping is DeviceTerminalColor dc)
                {
                    if ((_Presenter.ProvideDeviceTerminalBrushes()?.GetBrush(dc) as SolidColorBrush) is var br &&
                        br != null)
                        return br.Color;
                }

                return null;
            }
        }


        /// <summary>
        /// One instance per palette index and brightness, created by DocumentBackend. Its raw color
        /// value is read by ForegroundColorMapper.
        /// </summary>
        class TerminalTokenType : ChunkSource
        {
            public readonly int Index;
            public readonly bool Bright;

            public TerminalTokenType(int index, bool bright)
            {
                this.Index = index;
                this.Bright = bright;
            }

            public TokenFlags Flags => TokenFlags.None;

            /// <summary>
            /// Returns a new ColorWithFlag on each read. ForegroundColorMapper unpacks it.
            /// </summary>
            public object RawValueForColorMapping => new ColorWithFlag(Bright, Index);

            public object PresenterCache { get; set; }
        }

        /// <summary>
        /// Index and brightness pair used as the raw color of terminal tokens.
        /// </summary>
        struct ColorWithFlag
        {
            public readonly bool Bright;
            public readonly int Index;

            public ColorWithFlag(bool bright, int index)
            {
                this.Bright = bright;
                this.Index = index;
            }
        }

        /// <summary>
        /// Tokenizer for the terminal document. Token colors come from the shared
        /// LineAttributeTable, not from the text. Word extents, indentation and click handling are
        /// inert.
        /// </summary>
        class DocumentBackend : DocumentBackendBase, ILexer
        {
            /// <summary>
            /// Indices 0 through 8. ForegroundColorMapper maps any index n above 0 to palette entry
            /// n-1.
            /// </summary>
            private readonly TerminalTokenType[] _NormalTokens;
            private readonly TerminalTokenType[] _BrightTokens;
            private readonly ChunkSource _GrayedOutToken;
            private readonly ChunkSource _EchoToken;

            /// <summary>
            /// The same table the controller writes. Tokenizing reads each line's attributes from
            /// it.
            /// </summary>
            private readonly LineAttributeTable _Colors;

            public void HandleClickWithModifiers(ClickModifiersArgs action)
            {
            }

            public DocumentBackend(LineAttributeTable colors)
            {
                _NormalTokens = Enumerable.Range(0, 9).Select(e => new TerminalTokenType(e, false)).ToArray();
                _BrightTokens = Enumerable.Range(0, 9).Select(e => new TerminalTokenType(e, true)).ToArray();
                _GrayedOutToken = ElementStatusFactory.Create(DeviceTerminalColor.GrayedOutText);
                _EchoToken = ElementStatusFactory.Create(DeviceTerminalColor.Echo);
                _Colors = colors;
            }

            public ILexer Tokenizer => this;

            public LexerLineInput CreateTokenizationRequestTemplate()
            {
                return null;
            }

            public SourceRange GetWordExtents(SourceCoordinates srcCoords, WordExtentsOptions reason)
            {
                return SourceRange.Invalid;
            }

            public IndentationResult<IndentationEdit> HandleSmartIndentation(SourceCoordinates cursorPosition,
                string currentLine, EditingParameters editingParameters)
            {
                return default(IndentationResult<IndentationEdit>);
            }

            /// <summary>
            /// Exit-note lines become one token in the note color, and grayed-out lines one grayed
            /// token. Other lines are split into runs of equal cell attributes. Only min(cell
            /// count, text length) cells are used; for example, 10 characters with 12 cells uses
            /// 10. A line without cell attributes returns null.
            /// </summary>
            public IEnumerable<LexToken> TokenizeLine(LexerLineInput input, ref LexerState ctx)
            {
                var attr = _Colors.GetLineAttributes(input.LineIndex);
                if (attr.Tag is CommandExitNote url)
                {
                    // The whole line, from 0 to the text length, takes the note's color.
                    return new SingleItemList<LexToken>(new LexToken(url.NoteColor, 0, input.Text.Length, input.Text));
                }
                else if (attr.IsGrayedOut)
                {
                    return new SingleItemList<LexToken>(new LexToken(_GrayedOutToken, 0, input.Text.Length, input.Text));
                }

                if (attr.Cells == null)
                    return null;
                var rt = new List<LexToken>();
                var segmentStart = 0;

                TerminalAttributes.CellAttributes prevAttributes = new TerminalAttributes.CellAttributes();
                int length = Math.Min(attr.Cells.Length, input.Text.Length);
                for (int i = 0; i < length; i++)
                {
                    var attributes = attr.Cells[i];
                    if (i != 0 && !attributes.IsSameAs(prevAttributes))
                    {
                        var style = MakeToken(prevAttributes, segmentStart, i - segmentStart, input.Text);
                        rt.Add(style);
                        segmentStart = i;
                    }

                    prevAttributes = attributes;
                }

                // The final run is flushed after the loop. Empty input adds no token.
                if (length > 0)
                {
                    var style = MakeToken(prevAttributes, segmentStart, length - segmentStart,
                        input.Text);
                    rt.Add(style);
                }

                return rt.ToArray();
            }

            /// <summary>
            /// Echoed process results always use the echo token, whatever their colors. Index 0
            /// (the default) picks the bright set under reverse video and the normal set otherwise.
            /// Other indices pick their set by the Bright attribute. The token covers start to
            /// start plus len; for example, start 3 and len 4 give 3 to 7.
            /// </summary>
            private LexToken MakeToken(TerminalAttributes.CellAttributes attributes, int start, int len, string text)
            {
                // In MakeToken the index choice is the reverse of LocateBackgroundBrush's: ReverseVideo
                // picks BackgroundIndex here but ForegroundIndex there. The two methods must stay mirrored.
                int idx = attributes.ReverseVideo ? attributes.BackgroundIndex : attributes.ForegroundIndex;
                ChunkSource pv;
                if (attributes.EchoedResult is TerminalPresenter.EchoedText)
                {
                    pv = _EchoToken;
                }
                else if (idx == 0 /*Default sets*/)
                    pv = attributes.ReverseVideo ? _BrightTokens.TryGet(idx) : _NormalTokens.TryGet(idx);
                else
                    pv = attributes.Bright ? _BrightTokens.TryGet(idx) : _NormalTokens.TryGet(idx);

                return new LexToken(pv, start, start + len, text);
            }
        }

        /// <summary>
        /// Bridges the presenter and the TerminalController. As ITerminalView it reports view
        /// metrics, moves the caret and creates documents. As ITerminalInput it sends bytes to the
        /// backend. It also owns the backend event subscription and the background task for
        /// exit-note summaries.
        /// </summary>
        protected class PresenterAdapter : ITerminalView, ITerminalInput
        {
            private TerminalPresenter _Presenter;
            private ITerminalHost _Backend;
            /// <summary>
            /// Created once, with this adapter as both the view and the input.
            /// </summary>
            public readonly TerminalController Controller;

            /// <summary>
            /// Current document, set only by DocumentWrapper.Activate. It is null before that, and
            /// Update, GoToLine, GetLineText and AllText use it without a null check.
            /// </summary>
            private DocumentWrapper _Document;

            public PresenterAdapter(TerminalPresenter presenter)
            {
                _Presenter = presenter;
                Controller = new TerminalController(this, this);
            }

            /// <summary>
            /// Wraps a TextBuffer in a read-only EditorDocument5 whose backend tokenizes from the
            /// shared attribute table. Every edit is applied through ApplyEditBatch with this
            /// wrapper as the change source.
            /// </summary>
            private class DocumentWrapper : ITerminalDocument, ChangeSource
            {
                public readonly LineAttributeTable ColorStorage;
                private readonly TextBuffer _InnerDocument;
                public readonly EditorDocument5 OuterDocument;
                private readonly PresenterAdapter _Adapter;

                /// <summary>
                /// The same attribute table goes to ColorStorage, the DocumentBackend and the
                /// DynamicTagProvider. Attributes the controller writes are therefore seen by
                /// tokenizing, tagging and link placement.
                /// </summary>
                public DocumentWrapper(PresenterAdapter adapter, LineAttributeTable colors)
                {
                    ColorStorage = colors;
                    _InnerDocument = new TextBuffer(null);
                    OuterDocument = new EditorDocument5(null, _InnerDocument, false, null, default);
                    OuterDocument.SetBackend(new DocumentBackend(colors));
                    OuterDocument.SetReadOnly(true);
                    _Adapter = adapter;
                    OuterDocument.AddTagProvider(new DynamicTagProvider(this, OuterDocument.GetEditSession(), colors));
                }

                /// <summary>
                /// Makes this wrapper the adapter's current document, then shows its editor
                /// document in the presenter.
                /// </summary>
                public void Activate()
                {
                    _Adapter._Document = this;
                    _Adapter._Presenter.Document = OuterDocument;
                }


                /// <summary>
                /// Runs on every retokenized line. Exit-note lines get a status glyph at column 0:
                /// Success for exit code 0 and Error for any other. When the command attachment has
                /// quick actions, they are added at the end of the line.
                /// </summary>
                private class DynamicTagProvider : IDocumentBackend
                {
                    private readonly DocumentWrapper _Doc;
                    private readonly EditSession _Augmentations;
                    private readonly LineAttributeTable _Colors;

                    public DynamicTagProvider(DocumentWrapper doc, EditSession augmentations, LineAttributeTable colors)
                    {
                        _Doc = doc;
                        _Augmentations = augmentations;
                        _Colors = colors;
                    }

                    public void OnLineTokenized(LineTokenizedEventArgs ctx)
                    {
                        if (_Colors.GetLineAttributes(ctx.Line).Tag is CommandExitNote wr)
                        {
                            var glyph = wr.ExitCode == 0 ? CommonVectorGlyph.Success : CommonVectorGlyph.Error;
                            ctx.AddMarkers(0,
                                _Augmentations, new IRegionTextProvider[]
                                {
                                    new GlyphMarker(glyph, MarkerAlignment.None, wr.NoteColor) { Order = 2 }
                                });
                            // The quick actions are placed at int.MaxValue, which puts them after
                            // the last character of the line.
                            if (wr.CommandAttachment?.QuickActions is var qa && qa != null)
                            {
                                ctx.AddMarkers(int.MaxValue,
                                    _Augmentations,
                                    new IRegionTextProvider[]
                                    {
                                        new CommandQuickActions(qa, wr.NoteColor)
                                    });
                            }
                        }

                        // Only the current document feeds the search state, because that state
                        // belongs to the presenter showing the current document.
                        if (_Doc._Adapter._Document == _Doc)
                        {
                            _Doc._Adapter._Presenter._SearchState?.OnLineChanged(ctx.Line, _Doc.GetLine(ctx.Line));
                        }
                    }
                }

                public int LineCount => _InnerDocument.GetLineCount();

                public string AllText => _InnerDocument.GetText();

                /// <summary>
                /// Inserts "\n" plus the text at the end of the last line. For example, "a\nb"
                /// becomes "a\nb\ns".
                /// </summary>
                public void AppendLine(string s)
                {
                    var lastLine = _InnerDocument.GetLineCount() - 1;
                    var lastChar = _InnerDocument.GetLine(lastLine).Text.Length;
                    _InnerDocument.ApplyEditBatch(this, new[] { new TextEdit(
                        SourceRange.MakeSingleLine(lastLine, lastChar, lastChar), "\n" + s, ReplaceMode.Normal) });
                }

                public string GetLine(int lineNum)
                {
                    return _InnerDocument.GetLine(lineNum).Text;
                }

                /// <summary>
                /// A zero-length range makes this a pure insertion; nothing is replaced.
                /// </summary>
                public void InsertText(SourceCoordinates position, string text)
                {
                    _InnerDocument.ApplyEditBatch(this, new[] { new TextEdit(SourceRange.MakeSingleLine(position.Line, position.CharOffset, position.CharOffset), text, ReplaceMode.Normal) });
                }

                /// <summary>
                /// Three cases. If lines remain after the range, it deletes from the start of
                /// startLine to the start of endLine; 10 lines with (3,2) removes (3,0) to (5,0).
                /// If the range reaches the end, it deletes from the end of the previous line, so
                /// that line's newline goes too; (3,20) on 10 lines removes (2,max) to (9,max). If
                /// the whole document is covered, everything is cleared. A count of zero or less
                /// changes nothing.
                /// </summary>
                public void RemoveLines(int startLine, int count)
                {
                    if (count <= 0)
                        return;
                    var endLine = startLine + count;
                    if (endLine > _InnerDocument.GetLineCount())
                        endLine = _InnerDocument.GetLineCount();
                    if (endLine < _InnerDocument.GetLineCount())
                        _InnerDocument.ApplyEditBatch(this, new[] { new TextEdit(new SourceRange(
                            new SourceCoordinates(startLine, 0), new SourceCoordinates(endLine, 0)), "", ReplaceMode.Normal) });
                    else if (startLine > 0)
                        _InnerDocument.ApplyEditBatch(this, new[] { new TextEdit(
                            new SourceRange(new SourceCoordinates(startLine - 1, int.MaxValue),
                                new SourceCoordinates(_InnerDocument.GetLineCount() - 1, int.MaxValue)), "", ReplaceMode.Normal) });
                    else
                        _InnerDocument.ApplyEditBatch(this, new[] { TextEdit.ReplaceAll("", ReplaceMode.Normal) });
                }

                public void ReplaceLineSubstring(SourceCoordinates start, int length, string text)
                {
                    if (start.Line < 0 || start.Line >= _InnerDocument.GetLineCount())
                        return;//The document might be resetting in the meanwhile.
                    var pos = start.CharOffset + length;
                    // The start plus int.MaxValue sum can overflow, but pos is overwritten in that
                    // case, so the overflowed value is never used.
                    if (length <= 0 || length == int.MaxValue)
                        pos = int.MaxValue; //Remove the whole line
                    _InnerDocument.ApplyEditBatch(this,
                        new[] { new TextEdit(
                            SourceRange.MakeSingleLine(start.Line, start.CharOffset, pos), text,
                            ReplaceMode.Normal) });
                }

                public void ResetContent()
                {
                    _InnerDocument.ApplyEditBatch(this, new[] { TextEdit.ReplaceAll("", ReplaceMode.Normal) });
                    OuterDocument.GetView().GetScroller()
                        .ScrollToLine(0); //Otherwise, the virtual scroll bar can be left in a positive position
                }
            }

            /// <summary>
            /// Stored in StartEventArgs.Info when a command starts. The exit handler recognizes it
            /// on ExitEventArgs.Command, which gives it the command line's document line and the
            /// setup.
            /// </summary>
            private class SessionCookie : CommandInfo
            {
                public SessionCookie(int docLine, CommandLine2 setup)
                {
                    DocLine = docLine;
                    Setup = setup;
                }

                public int DocLine { get; }
                public CommandLine2 Setup { get; }
            }

            /// <summary>
            /// Returns 0 when the divisor is 0 and truncates otherwise. For example, 480/16 gives
            /// 30 and 500/16 gives 31.
            /// </summary>
            private int SafeDivide(double dividend, double divisor)
            {
                return divisor == 0 ? 0 : (int)(dividend / divisor);
            }

            public int VisibleLines => SafeDivide(_Presenter.TextAreaSize.Height, _Presenter.GlyphFactory.LineHeight);

            public int VisibleColumns => SafeDivide(_Presenter.TextAreaSize.Width, _Presenter.GlyphFactory.MonospaceWidth);

            /// <summary>
            /// Write-only. Showing the horizontal bar clears HideHorizontalScrollBar.
            /// </summary>
            public bool HScrollVisible { set => _Presenter.HideHorizontalScrollBar = !value; }

            private bool _HideCursor;

            public bool NeedsLineAttributes => _Presenter.AlwaysNeedsLineAttributes;

            /// <summary>
            /// Setting this re-evaluates the presenter's caret visibility right away.
            /// </summary>
            public bool HideCursor
            {
                get => _HideCursor;
                set
                {
                    _HideCursor = value;
                    _Presenter.ApplyHideCaret();
                }
            }

            public string AllText => _Document.AllText;

            public void Beep()
            {
            }

            /// <summary>
            /// While a program tracks the mouse, the context menu and text cursor are removed.
            /// Disposing the result restores the values captured at this call.
            /// </summary>
            public IDisposable BeginTrackingMouse()
            {
                var strip = _Presenter.ContextMenu;
                var cursor = _Presenter.TextAreaCursor;
                _Presenter.ContextMenu = null;
                _Presenter.TextAreaCursor = null;
                return new DisposeHelper(() =>
                {
                    _Presenter.TextAreaCursor = cursor;
                    _Presenter.ContextMenu = strip;
                });
            }

            /// <summary>
            /// Clears the selection of the current document. Does nothing before a document is
            /// active.
            /// </summary>
            public void ClearSelection(bool keepAnchor)
            {
                if (_Document == null)
                    return;
                _Document.OuterDocument.GetView()
                    .SetSelection(SourceRange.Invalid);
            }

            /// <summary>
            /// Creates a wrapper but does not activate it; Activate must be called to show it.
            /// </summary>
            public ITerminalDocument CreateEmptyDocument(LineAttributeTable attributes)
            {
                return new DocumentWrapper(this, attributes);
            }

            /// <summary>
            /// Does nothing before a document is active.
            /// </summary>
            public void MoveCaret(SourceCoordinates position)
            {
                if (_Document == null)
                    return;
                _Document.OuterDocument.GetView()
                    .MoveCaretTo(position, CaretScrollMode.ScrollViewAndNotifyOfExternal);
            }

            public void OnLineLengthIncreased(int length)
            {
            }

            public void RequestForcibleCursorUpdating()
            {
            }

            /// <summary>
            /// Only ContentChanged is handled. It re-colors the whole document, because colors come
            /// from the attribute table and can change without any text edit.
            /// </summary>
            public void Update(TerminalViewChange what)
            {
                if ((what & TerminalViewChange.ContentChanged) != 0)
                {
                    _Document.OuterDocument.InvalidateDocumentColorization();
                }
            }

            /// <summary>
            /// Returns false when no backend is set or the backend does not accept the data.
            /// </summary>
            public bool SendTerminalInput(byte[] data, InputSource source)
            {
                return _Backend?.SendTerminalInput(data, source) == true;
            }

            /// <summary>
            /// Holds its default until the first SendTerminalSize call. UpdateBackend treats
            /// CellCount 0 as never reported.
            /// </summary>
            private TerminalDimensions _LastReportedTerminalSize;

            /// <summary>
            /// The controller gets the size on every call. The backend gets it only when it
            /// changes, so resizes that keep the same cell grid send nothing.
            /// </summary>
            internal void SendTerminalSize()
            {
                var size = Controller.GetViewSize();
                Controller.SetSize(size);
                if (!size.Equals(_LastReportedTerminalSize))
                {
                    _LastReportedTerminalSize = size;
                    if (_Backend != null)
                        _Backend.TerminalSize = size;
                }
            }

            /// <summary>
            /// Unsubscribes from the old backend before switching, so only the current backend
            /// delivers events. The last known size is pushed before subscribing to the new one.
            /// </summary>
            public void UpdateBackend(ITerminalHost backend)
            {
                if (_Backend != null)
                    _Backend.HandleTerminalEvent -= _Backend_TerminalEvent;
                _Backend = backend;
                // The new backend gets the last known size straight away, but only if a size was
                // ever reported (CellCount > 0). Otherwise a zero size would be pushed.
                if (_Backend != null && _LastReportedTerminalSize.CellCount > 0)
                    _Backend.TerminalSize = _LastReportedTerminalSize;
                if (_Backend != null)
                    _Backend.HandleTerminalEvent += _Backend_TerminalEvent;
            }

            /// <summary>
            /// Background summary task for the most recent exit note. Starting a new one cancels
            /// the previous task.
            /// </summary>
            private IRunningTask _ParsingTask;

            /// <summary>
            /// Must run on the UI thread; VerifyAccess checks this whenever a dispatcher is
            /// available. Each event type is dispatched to the controller below.
            /// </summary>
            private void _Backend_TerminalEvent(object sender, TerminalEventArgs evt)
            {
                _Presenter._GUIServiceLocator.TryGetServices()?.GetDispatcher()?.VerifyAccess();
                if (evt is TerminalEventArgs.OutputEventArgs output)
                {
                    Controller.WriteOutput(output.Text);
                }
                else if (evt is TerminalEventArgs.ProcessResultEventArgs echo)
                {
                    // Echoed results are written with EchoedResult set in the controller's
                    // attributes, so MakeToken gives them the echo token. The saved attributes are
                    // restored afterward.
                    var savedAttributes = Controller.CurrentAttributes;
                    var ctx = savedAttributes;
                    ctx.EchoedResult = echo.Result;
                    Controller.CurrentAttributes = ctx;
                    // A name that is only a line break moves the cursor to column 0 of the next
                    // line instead of writing text.
                    if (echo.Name == "\r" || echo.Name == "\n" || echo.Name == "\r\n")
                        Controller.MoveCursor(-Controller.GetCursor().Column, 1, true);
                    else
                        Controller.WriteText(echo.Name, true);
                    Controller.CurrentAttributes = savedAttributes;
                }
                else if (evt is TerminalEventArgs.ExitEventArgs cmd)
                {
                    // Moving to column 0 and then adding a new line ensures the note, if any,
                    // starts on a fresh line below the output.
                    if (Controller.GetColumn() != 0)
                        Controller.MoveToColumn(0);
                    Controller.NewLine();
                    // Only commands that started through the StartEventArgs branch carry a
                    // SessionCookie. Other exits get only the new line.
                    if (cmd.Command is SessionCookie sck)
                    {
                        var an = _Presenter.Analyzer;
                        if (an != null)
                        {
                            var reg = _Presenter._GUIServiceLocator.TryGetServices();
                            if (reg != null)
                            {
                                // Any exception while building the note or starting the job is
                                // caught and dropped.
                                try
                                {
                                    // For example, DurationText "2s" with exit code 1 gives
                                    // "Command exited after 2s with code 1".
                                    var msg = "Command exited after " + cmd.DurationText + " with ";
                                    if (cmd.ExitCode != null)
                                        msg += $"code {cmd.ExitCode}";
                                    else
                                        msg += "unknown exit code";

                                    var tag = new CommandExitNote(Controller, sck.Setup.Program, cmd, msg,
                                        sck.DocLine);
                                    // The attachment is set before the line is written, so
                                    // anything that reads the tag afterward, such as the quick
                                    // actions lookup in DynamicTagProvider, finds it.
                                    tag.CommandAttachment = an.CreateCommandAttachment(tag);
                                    tag.NoteLine = Controller.WriteTaggedLine(msg, tag);

                                    _ParsingTask?.Cancel();
                                    var job = tag.CommandAttachment?.CreateMessageExtractionJob();
                                    if (job != null)
                                        _ParsingTask = reg.GetDispatcher().RunBackgroundTaskWithInvokedCompleter<IPostCompletionCommandSummaryAnalysis>(job.RunFromBackgroundThread,
                                            (c, parseResult, exc) =>
                                            {
                                                // Each hyperlink is written into the attribute
                                                // table, with its end clamped to the line length.
                                                // For example, start 5 and length 20 on a
                                                // 12-character line give limit 12, and a missing
                                                // line gives 0.
                                                foreach (var h in parseResult?.Hyperlinks ?? new TextHyperlink[0])
                                                {
                                                    var limit = h.Start + h.Length;
                                                    limit = Math.Min(limit, _Document.GetLine(h.Line)?.Length ?? 0);
                                                    _Document.ColorStorage.SetLink(h.Line, h.Start, limit,
                                                        h.Link);
                                                }

                                                // Only a non-empty summary changes the note. It is
                                                // appended to the line, and the tag records the span
                                                // for HyperlinkSource.
                                                var smr = parseResult?.Summary;
                                                if (smr?.Length > 0)
                                                {
                                                    var suffix = " and produced " + smr;
                                                    tag.SummaryAnalysis = parseResult;
                                                    tag.SummaryLength = smr.Length;
                                                    // The link span covers just the summary at the end
                                                    // of the full message. For example, with msg of 40
                                                    // chars and summary "3 errors" (8), the suffix " and
                                                    // produced 3 errors" is 22 chars, so SummaryStart = 40 + 22
                                                    // - 8 = 54.
                                                    tag.SummaryStart = msg.Length + suffix.Length - tag.SummaryLength;
                                                    // The tag is reused on the longer line, so its
                                                    // summary span and attachment stay in effect.
                                                    Controller.ReplaceTaggedLine(tag.NoteLine, tag, msg + suffix);
                                                }
                                            }, null);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                else if (evt is TerminalEventArgs.StartEventArgs cmds)
                {
                    // The command line's document line is stored both on the presenter and in the
                    // cookie. The exit handler later reads the cookie.
                    var ln = Controller.WriteCommandLine(cmds.Command.Arguments);
                    _Presenter.FirstLineOfLastCommand = ln;
                    cmds.Info = new SessionCookie(ln, cmds.Command);
                    _Presenter._HighlightedRange = null;
                }
                else if (evt is TerminalEventArgs.ResetEventArgs cls)
                {
                    // A reset or clear drops the highlighted range. The Reset flag chooses a full
                    // controller reset over clearing the screen.
                    _Presenter._HighlightedRange = null;
                    if (cls.Reset)
                    {
                        Controller.Reset();
                    }
                    else
                        Controller.ClearScreen();
                }
            }

            /// <summary>
            /// Returns empty attributes when there is no document or attribute table, so callers
            /// never receive null.
            /// </summary>
            public TerminalAttributes.LineAttributes GetAttributesForDocumentLine(int lineIndex)
            {
                var kv = _Document?.ColorStorage?.GetLineAttributes(lineIndex);
                return kv ?? new TerminalAttributes.LineAttributes();
            }

            public void GoToLine(int line)
            {
                _Document.OuterDocument.GetView().MoveCaretTo(new SourceCoordinates(line, 0), CaretScrollMode.ScrollView);
            }

            /// <summary>
            /// Scans every line from the request's starting line to the end and returns matching
            /// line numbers in ascending order. With no document, the result is empty.
            /// </summary>
            internal MatchedLine[] FindMatchingLines(SearchRequest request)
            {
                var rt = new List<MatchedLine>();
                if (_Document is DocumentWrapper doc)
                {
                    for (int i = request.StartingLine; i < doc.LineCount; i++)
                    {
                        if (request.MatchesDocumentLine(_Document.GetLine(i)))
                            rt.Add(new MatchedLine() { LineNumber = i });
                    }
                }

                return rt.ToArray();
            }

            public string GetLineText(int lineIndex)
            {
                return _Document.GetLine(lineIndex);
            }

            /// <summary>
            /// Wraps a tag collection keyed by logical line numbers for the current document.
            /// SearchState uses it for the scroll-bar overlay.
            /// </summary>
            public ITagCollection<T1> MakeAdapterForLogicalNumberBasedOverlay<T1>(ITagCollection<T1> r) where T1 : struct, Enum
            {
                return _Document.OuterDocument.CreateTagSource(r);
            }


            private void CancelParsingTask(object sender, RoutedEventArgs e)
            {
                _ParsingTask?.Cancel();
            }
        }

        partial class SearchState : IDisposable, ITagCollection<SpecialTerminalColor>
        {
            private TerminalPresenter _Presenter;
            /// <summary>
            /// Overlay model shown in the presenter's popup. Its commands drive navigation through
            /// HandleCommand.
            /// </summary>
            private readonly TerminalSearchResultsOverlay.ModelImpl _Overlay;

            /// <summary>
            /// DoSearch compares this with a new request to decide whether to keep this state.
            /// </summary>
            public readonly SearchRequest Request;
            /// <summary>
            /// Sorted cache of matching lines. It is set to null when the set changes and rebuilt
            /// on demand by Step or GetHighlightBlocks.
            /// </summary>
            private int[] _MatchedLinesInOrder;
            /// <summary>
            /// The authoritative set of matching lines. OnLineChanged keeps it current as lines are
            /// retokenized.
            /// </summary>
            private readonly HashSet<int> _MatchedLineSet;
            /// <summary>
            /// -1 until the first Step. That first Step picks the first or last match depending on
            /// direction.
            /// </summary>
            private int _CurrentIndex = -1;

            /// <summary>
            /// Opens the overlay, which closes any other overlay content. Installs the scroll-bar
            /// overlay when GUI services exist, otherwise removes it. Then scans the document once
            /// for matching lines.
            /// </summary>
            public SearchState(TerminalPresenter presenter,
                SearchRequest searchRequest)
            {
                _Presenter = presenter;
                _Overlay = new TerminalSearchResultsOverlay.ModelImpl();
                _Overlay.HandleCommand += _Overlay_HandleCommand;
                _Presenter.ShowContentAsOverlay(OverlayPlacement.Default, _Overlay);
                var reporter = presenter._GUIServiceLocator.TryGetServices();
                _Presenter.MidScrollBarOverlay = reporter == null
                    ? null
                    : OverlayFactory.CreateOverlay(reporter.ThemingEngine, _Presenter._Adapter.MakeAdapterForLogicalNumberBasedOverlay(this));
                Request = searchRequest;
                _MatchedLinesInOrder = _Presenter._Adapter.FindMatchingLines(Request)
                    .ArraySelect(m => m.LineNumber);
                _MatchedLineSet = _MatchedLinesInOrder.ToHashSet();
            }

            /// <summary>
            /// Previous and Next re-enter DoSearch, which steps this same state while the search
            /// string is unchanged. RemoveSearchBox clears the string, so DoSearch disposes this
            /// state.
            /// </summary>
            private void _Overlay_HandleCommand(object sender, TerminalCommandEventArgs args)
            {
                switch (args.Operation)
                {
                    case TerminalCommandEventArgs.TerminalOperation.MoveToPreviousSearchResult:
                        _Presenter.DoSearch(true);
                        break;
                    case TerminalCommandEventArgs.TerminalOperation.MoveToNextSearchResult:
                        _Presenter.DoSearch(false);
                        break;
                    case TerminalCommandEventArgs.TerminalOperation.RemoveSearchBox:
                        _Presenter.Backend.SearchString = null;
                        _Presenter.DoSearch(false);
                        break;
                }
            }

            /// <summary>
            /// Removes the scroll-bar overlay and closes the overlay model.
            /// </summary>
            public void Dispose()
            {
                _Presenter.MidScrollBarOverlay = null;
                _Overlay.Close();
            }

            /// <summary>
            /// Increased each time the match set changes.
            /// </summary>
            public int Generation { get; private set; }

            /// <summary>
            /// Wraps around in both directions. With 3 matches, forward from index 2 goes to 0 and
            /// backward from 0 goes to 2. Returns the matched line number and shows text such as
            /// "2/3 matches", or shows "No matches" and returns -1.
            /// </summary>
            public int Step(bool backwards)
            {
                if (_MatchedLinesInOrder == null)
                {
                    _MatchedLinesInOrder = _MatchedLineSet.OrderBy(line => line).ToArray();
                }

                if (_MatchedLinesInOrder.IsNullOrEmpty())
                {
                    _Overlay.NavigationText = "No matches";
                    return -1;
                }

                if (_CurrentIndex < 0)
                    _CurrentIndex = backwards ? _MatchedLinesInOrder.Length - 1 : 0;
                else
                {
                    int idx = _CurrentIndex + (backwards ? -1 : +1);
                    if (idx >= _MatchedLinesInOrder.Length)
                        idx = 0;
                    if (idx < 0)
                        idx = _MatchedLinesInOrder.Length - 1;
                    _CurrentIndex = idx;
                }

                _Overlay.NavigationText = $"{_CurrentIndex + 1}/{_MatchedLinesInOrder.Length} matches";
                return _MatchedLinesInOrder[_CurrentIndex];
            }

            /// <summary>
            /// Match ranges are recomputed from the line's current text on every call, and only for
            /// lines in the set.
            /// </summary>
            public bool TryGetMatchesForLine(int lineNumber, out SearchIndex.SearchMatch[] matches)
            {
                if (_MatchedLineSet.Contains(lineNumber))
                {
                    matches = Request.FindMatchedRanges(_Presenter._Adapter.GetLineText(lineNumber));
                    return true;
                }

                matches = null;
                return false;
            }

            /// <summary>
            /// Does nothing when the line's match status is unchanged. Otherwise it updates the
            /// set, drops the sorted cache, increases Generation and shows the new match count.
            /// </summary>
            public void OnLineChanged(int l, string newText)
            {
                var select = Request.MatchesDocumentLine(newText);
                if (select == _MatchedLineSet.Contains(l))
                    return;
                if (select)
                    _MatchedLineSet.Add(l);
                else
                    _MatchedLineSet.Remove(l);
                _MatchedLinesInOrder = null;
                Generation++;
                _Overlay.NavigationText = $"{_MatchedLineSet.Count} matches";
            }

            /// <summary>
            /// One single-line SearchMatch block per matching line, in ascending line order.
            /// </summary>
            public IEnumerable<HighlightBlock<SpecialTerminalColor>> GetHighlightBlocks()
            {
                if (_MatchedLinesInOrder == null)
                    _MatchedLinesInOrder = _MatchedLineSet.OrderBy(line => line).ToArray();
                return _MatchedLinesInOrder.Select(line => new HighlightBlock<SpecialTerminalColor>(SpecialTerminalColor.SearchMatch, line, 1));
            }
        }

        /// <summary>
        /// Search parameters. Value equality over all fields decides whether DoSearch keeps an
        /// existing SearchState.
        /// </summary>
        internal struct SearchRequest
        {
            public readonly string SearchString;
            public readonly int StartingLine;
            /// <summary>
            /// Set to OrdinalIgnoreCase by the constructor, so matching ignores case.
            /// </summary>
            public StringComparison Comparison;

            public SearchRequest(string newString, int startingLine)
            {
                Comparison = StringComparison.OrdinalIgnoreCase;
                SearchString = newString;
                StartingLine = startingLine;
            }

            /// <summary>
            /// A null line or an empty search string never matches.
            /// </summary>
            public bool MatchesDocumentLine(string line)
            {
                if (line == null || string.IsNullOrEmpty(SearchString))
                    return false;
                if (line.IndexOf(SearchString, Comparison) >= 0)
                    return true;
                return false;
            }

            /// <summary>
            /// Finds non-overlapping matches by skipping past each one. For example, "aa" in "aaaa"
            /// matches at 0 and 2 but not at 1. An empty line or empty search string gives an empty
            /// array.
            /// </summary>
            public SearchIndex.SearchMatch[] FindMatchedRanges(string line)
            {
                if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(SearchString))
                    return new SearchIndex.SearchMatch[0];
                var rt = new List<SearchIndex.SearchMatch>();
                int idx = 0;
                while ((idx = line.IndexOf(SearchString, idx, Comparison)) >= 0)
                {
                    rt.Add(new SearchIndex.SearchMatch(idx, SearchString.Length, 0));
                    idx += SearchString.Length;
                }

                return rt.ToArray();
            }
        }

        /// <summary>
        /// Marker result type. MakeToken gives text whose EchoedResult is an EchoedText the echo
        /// token.
        /// </summary>
        public class EchoedText : CommandResult
        {
        }

        /// <summary>
        /// Result item of FindMatchingLines, holding only the zero-based document line number.
        /// </summary>
        internal struct MatchedLine
        {
            public int LineNumber;
        }
    }
}
