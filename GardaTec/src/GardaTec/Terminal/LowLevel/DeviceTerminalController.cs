/*
 * Runs a device terminal view that can show received bytes either as text (an ANSI terminal
 * presenter) or as hex (a byte-row presenter), and passes bytes between those views and a
 * ConnectionSession. Incoming bytes arrive in the session's DataReceived handler. There they are
 * queued while updating is suspended, appended to the hex store in hex mode, or decoded as ASCII
 * and raised to the text presenter through TerminalBackend. Outgoing bytes come from the text
 * presenter's typed input, the SendInput box, a file or the clipboard, and all go to the session's
 * ProcessUserOutput, with an optional echo. Session state reports update the status properties. A
 * 100 ms UI timer applies held-back state changes and reconnects automatically when the settings
 * allow it. Initialize has to run before connection or data handling, because both read the
 * settings it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using System.Threading;
using Avalonia.Threading;
using DravidorDevTools.Terminal.LowLevel;

namespace GardaTec.Terminal.LowLevel
{
    /// <summary>
    /// The constructor refuses to run off the UI thread, and its timer is a DispatcherTimer, so the
    /// controller's state is handled on the UI thread.
    /// </summary>
    public class DeviceTerminalController : NotifyPropertyChangedImpl
    {
        readonly AdvancedTerminalPresenter _ANSITerminalControl;
        readonly HexPresenterImpl _HexTerminalControl;
        /// <summary>
        /// Created at declaration so that it already exists when the constructor hands it to
        /// HexPresenterImpl.
        /// </summary>
        readonly HexDocumentImpl _HexBackend = new HexDocumentImpl();
        readonly TerminalBackend _Backend;
        /// <summary>
        /// The current session. It is null before the first Reconnect, after Disconnect, and when
        /// no endpoint is set. Reconnect replaces it each time.
        /// </summary>
        ConnectionSession _ConnectionWrapper;
        
        bool _HexMode;
        bool _SendHexInputImmediately;
        bool _SendHexInputAsHex;
        /// <summary>
        /// Raised for the duration of Initialize; the finally block restores it even when setup
        /// throws.
        /// </summary>
        int _LoadInProgress;
        string _SendInput;
        /// <summary>
        /// Cleared by Initialize and set on the first Connected report. It chooses between the full
        /// overlay and the bottom border.
        /// </summary>
        bool _WasEverConnectedWithCurrentSettings;
        ConnectionStateEnum _ConnectionState = ConnectionStateEnum.Disconnected;
        bool _CanSend = true;
        /// <summary>
        /// Holds a Connecting report that arrived while Error was shown, so the failure text stays
        /// visible. The timer applies it once it is older than 500 ms, unless another report
        /// replaces it first.
        /// </summary>
        PendingConnectionState _PendingConnectionState;
        string _StatusDetail;
        private bool _Initialized;
        private ConnectionEndpoint _Endpoint;
        private IEditableSettings _EditableSettings;
        private EndpointSettings _NonEditableSettings;
        /// <summary>
        /// Stamped each time a state is applied. Automatic reconnects wait ReconnectionTimeout
        /// milliseconds past it.
        /// </summary>
        private DateTime _LastStatusChangeTime;
        private bool _SuspendUpdating;
        /// <summary>
        /// Bytes received while SuspendUpdating is true. Clearing SuspendUpdating replays them.
        /// </summary>
        List<byte> _QueuedData = new List<byte>();

        readonly UiDispatcher _Invoker;
        readonly DispatcherTimer _ReconnectAndUpdateTimer;

        readonly ErrorReporter2 _GuiService;
        readonly ConnectionFactory _ConnectionTracker;
        const int RetryTimeoutOnSettingsChange = 1000;
        /// <summary>
        /// Milliseconds since the last applied state before an automatic reconnect. It is checked
        /// only on 100 ms ticks, so 500 takes effect on the first tick after 500 ms.
        /// </summary>
        public int ReconnectionTimeout = 500;

        public DeviceTerminalController(ErrorReporter2 gui, ConnectionFactory connectionTracker)
        {
            _ConnectionTracker = connectionTracker;
            if (!gui.Scheduler.IsOnUiThread)
                throw new InvalidOperationException("The device terminal must be created on the UI thread");
            _Invoker = gui.Scheduler;

            // Ticks every 100 ms, but only after Reconnect enables it. Disconnect disables it
            // again.
            _ReconnectAndUpdateTimer = new DispatcherTimer();
            _ReconnectAndUpdateTimer.Interval = TimeSpan.FromMilliseconds(100);
            _ReconnectAndUpdateTimer.Tick += _ReconnectTimer_Tick;

            var padding = new Avalonia.Thickness(5);

            // _Backend is assigned inside the initializer so that the field and the presenter
            // share the one TerminalBackend, which holds a reference back to this controller.
            _ANSITerminalControl = new AdvancedTerminalPresenter() { Backend = _Backend = new TerminalBackend(this), EmulateDirectionKeysWithMouseWheel = false, Margin = padding };
            _HexTerminalControl = new HexPresenterImpl(_HexBackend) { Margin = padding };
            // Key presses on the hex view are turned into SendInput text instead of edits to the
            // view.
            _HexTerminalControl.PreviewPortableKeyboardEvent += _HexTerminalControl_PreviewPortableKeyboardEvent;

            _GuiService = gui;
        }

        private void _ReconnectTimer_Tick(object sender, EventArgs e)
        {
            var pending = _PendingConnectionState;
            if (pending != null)
            {
                // Because a replacement pending state inherits the earlier CreationTime, repeated
                // Connecting reports do not push the deadline back. For example, reports at t=0
                // and t=300 ms are applied on the first tick after t=500 ms.
                if (pending.TimeElapsed.TotalMilliseconds > 500)
                    DoApplyConnectionState(pending.Value, pending.Text);
            }
            // After Disconnect the session is null, so automatic reconnects stop until Reconnect
            // is called again.
            if (EditableSettings?.ReconnectAutomatically == true && _ConnectionWrapper != null)
                if (UnbufferedConnectionState == ConnectionStateEnum.Disconnected || UnbufferedConnectionState == ConnectionStateEnum.Error)
                {
                    if ((DateTime.Now - _LastStatusChangeTime).TotalMilliseconds > ReconnectionTimeout)
						Reconnect();
                }
        }

        public Avalonia.Controls.Control TerminalControl
        {
            get
            {
                if (_HexMode)
                    return _HexTerminalControl;
                return _ANSITerminalControl;
            }
        }

        public bool HexMode
        {
            get { return _HexMode; }
            // Data that arrives afterwards goes only to the newly selected view. Each view keeps
            // what it received while it was active.
            set { _HexMode = value; OnPropertyChanged(nameof(HexMode)); OnPropertyChanged(nameof(TerminalControl)); }
        }

        public bool ShowTimingBar
        {
            // The timing bar exists only on the text presenter, so this has no effect on the hex
            // view.
            get { return _ANSITerminalControl.ShowTimingBar; }
            set { _ANSITerminalControl.ShowTimingBar = value; OnPropertyChanged(nameof(ShowTimingBar)); }
        }

        public string TimingLabelFormat
        {
            get { return _ANSITerminalControl.TimingLabelFormat; }
            set { _ANSITerminalControl.TimingLabelFormat = value; OnPropertyChanged(nameof(TimingLabelFormat)); }
        }

        public bool SendHexInputImmediately
        {
            get { return _SendHexInputImmediately; }
            set { _SendHexInputImmediately = value; OnPropertyChanged(nameof(SendHexInputImmediately)); }
        }

        public bool SendHexInputAsHex
        {
            get { return _SendHexInputAsHex; }
            set { _SendHexInputAsHex = value; OnPropertyChanged(nameof(SendHexInputAsHex)); }
        }

        public string SendInput
        {
            get { return _SendInput; }
            set
            {
                // Setting a non-empty value may send it at once through SendPendingInputIfNeeded.
                // SendHexInput later resets this to "", which the check below ignores.
                _SendInput = value;
                OnPropertyChanged(nameof(SendInput));
                if (!string.IsNullOrEmpty(value))
                    SendPendingInputIfNeeded();
            }
        }

        public ConnectionFactory2 InnerConnection => _ConnectionWrapper?.Connection;

		public bool WasEverConnectedWithCurrentSettings
		{
			get
			{
				return _WasEverConnectedWithCurrentSettings;
			}
			set
			{
				_WasEverConnectedWithCurrentSettings = value;
				OnPropertyChanged(nameof(WasEverConnectedWithCurrentSettings));
				OnPropertyChanged(nameof(ShowOverlay));
				OnPropertyChanged(nameof(ShouldShowTerminalControl));
				OnPropertyChanged(nameof(ShouldShowBottomBorder));
			}
		}

		/// <summary>
		/// True only while Connecting or Error before any successful connection. After one success,
		/// an Error shows the bottom border instead.
		/// </summary>
		public bool ShowOverlay => (ConnectionState == ConnectionStateEnum.Connecting || ConnectionState == ConnectionStateEnum.Error) && !WasEverConnectedWithCurrentSettings;

	    /// <summary>
	    /// The exact complement of ShowOverlay, so exactly one of overlay or terminal is shown.
	    /// </summary>
	    public bool ShouldShowTerminalControl => ConnectionState == ConnectionStateEnum.Disconnected || ConnectionState == ConnectionStateEnum.Connected || WasEverConnectedWithCurrentSettings;

	    public bool ShouldShowBottomBorder => WasEverConnectedWithCurrentSettings && ConnectionState != ConnectionStateEnum.Connected;

		public ConnectionStateEnum ConnectionState
        {
            get => _ConnectionState;
            set
            {
                // There is no equality check, so every set raises all the dependent notifications.
                _ConnectionState = value;
                OnPropertyChanged(nameof(ConnectionState));
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(CanReconnect));
				OnPropertyChanged(nameof(ShowOverlay));
				OnPropertyChanged(nameof(ShouldShowTerminalControl));
				OnPropertyChanged(nameof(ShouldShowBottomBorder));
			}
        }

        /// <summary>
        /// Prefers a held-back state over the displayed one, so decisions follow the newest report
        /// from the session.
        /// </summary>
        ConnectionStateEnum UnbufferedConnectionState => _PendingConnectionState?.Value ?? _ConnectionState;
 

        public bool IsConnected => _ConnectionState == ConnectionStateEnum.Connected;
        public bool CanReconnect => _ConnectionState != ConnectionStateEnum.Connecting;

        void SendPendingInputIfNeeded()
        {
            // Auto-send applies only when SendHexInputImmediately is on. In text mode each typed
            // character goes out as soon as it lands in the box.
            if (SendHexInputImmediately)
            {
                if (SendHexInputAsHex)
                {
                    var trimmed = _SendInput.Trim();
                    // Hex input waits for at least two non-blank characters: "A" stays in the box,
                    // and "AB" is sent.
                    if (trimmed.Length >= 2 || trimmed.EndsWith(" "))
                        SendHexInput();
                }
                else
                    if (_SendInput.Length > 0)
                    SendHexInput();
            }
        }

        public bool ShouldIgnoreHexCharacter(char ch)
        {
            if (!SendHexInputAsHex)
                return false;
            // In hex mode, characters for which TryGetHexNybbleValue returns -1 are rejected,
            // except backspace and space. In text mode nothing is rejected.
            if (Pluralizer.TryGetHexNybbleValue(ch) == -1)
            {
                if (ch != '\b' && ch != ' ')
                    return true;
            }
            return false;
        }

        public bool CanSend
        {
            get => _CanSend;
            set { _CanSend = value; OnPropertyChanged(nameof(CanSend)); }
        }

        public string StatusDetail
        {
            get => _StatusDetail;
            set { _StatusDetail = value; OnPropertyChanged(nameof(StatusDetail)); }
        }

        public bool Initialized
        {
            get { return _Initialized; }
            set { _Initialized = value; OnPropertyChanged(nameof(Initialized)); }
        }

		static byte[] GetLineEnding(DeviceTerminalSettings.LineEndingType type)
		{
			// Any other enum value yields null, which is passed straight to the text presenter's
			// NewLineSequence.
			switch (type)
			{
				case DeviceTerminalSettings.LineEndingType.Linefeed:
					return new byte[] { (byte)'\n' };
				case DeviceTerminalSettings.LineEndingType.CarriageReturn:
					return new byte[] { (byte)'\r' };
				case DeviceTerminalSettings.LineEndingType.CarriageReturnLinefeed:
					return new byte[] { (byte)'\r', (byte)'\n' };
				default:
					return null;
			}
		}

		public IEditableSettings EditableSettings
        {
            get => _EditableSettings;
            set { _EditableSettings = value; OnPropertyChanged(nameof(EditableSettings)); }
        }

        /// <summary>
        /// Prepares the UI terminal for operation with the given settings.
        /// </summary>
        public void Initialize(EndpointSettings setup, IEditableSettings controlSettings)
        {
            try
            {
                // Pushes colors and settings into both presenters and picks the starting view. It
                // opens no connection; ApplyEndpoint does that.
                _LoadInProgress++;
                WasEverConnectedWithCurrentSettings = false;
                Initialized = true;
                _NonEditableSettings = setup;
                EditableSettings = controlSettings;
                _HexTerminalControl.ApplyColors(setup.Colors);
                _HexBackend.Settings = setup.HexTerminalSettings;
                _ANSITerminalControl.NewLineSequence = GetLineEnding(setup.LineEnding);
                // An empty sequence leaves the presenter's current backspace bytes untouched.
                if (!string.IsNullOrEmpty(setup.BackspaceSequence))
                    _ANSITerminalControl.BackspaceSequence = Encoding.ASCII.GetBytes(setup.BackspaceSequence);
                _ANSITerminalControl.ApplyColors(setup.Colors);
                // Only HexagonalByDefault starts in hex mode; every other value starts in text
                // mode.
                HexMode = setup.InitialMode == DeviceTerminalSettings.InitialTerminalMode.HexagonalByDefault;
                SendHexInputAsHex = setup.HexTerminalSettings.SendAsHex;
                SendHexInputImmediately = setup.HexTerminalSettings.AutoSend;
            }
            finally
            {
                _LoadInProgress--;
            }
        }

        public void ApplyEndpoint(ConnectionEndpoint endpoint)
        {
            // On the first call _Endpoint is null, so canDerive is false and a connection is
            // always made. The new endpoint is stored even when the session is kept.
            bool canDerive = _Endpoint?.Matches(endpoint) ?? false;
            _Endpoint = endpoint;
            if (!canDerive || UnbufferedConnectionState != ConnectionStateEnum.Connected)
                Reconnect();
        }

		public void Reconnect(bool updateContents = true, int sessionOptions = 0)
		{
			// Clearing suspension first replays queued bytes from the old session into the views,
			// so they are included when contents are grayed or reset below.
			SuspendUpdating = false;
			if (_ConnectionWrapper != null)
			{
				_ConnectionWrapper.Dispose();
				// Blocks the calling thread for 300 ms after the old session is disposed and
				// before the new one is built.
				Thread.Sleep(300);
			}
			// Enabled even when no endpoint follows, so held-back states still get applied.
			_ReconnectAndUpdateTimer.IsEnabled = true;
			_ConnectionWrapper = null;
			if (updateContents)
			{
				// With clearing on, contents are reset and not kept; otherwise they are grayed
				// out.
				if (EditableSettings?.ClearContentsWhenReconnecting == true)
					ResetContents();
				else
					GrayOutContents();
			}

			// With no endpoint the old session is gone and none is created, and automatic
			// reconnects stay idle because the session is null.
			if (_Endpoint == null)
				return;
			var connection = _Endpoint?.SessionFactory?.Create();
			// This throw comes after the old session was disposed and contents were updated.
			if (connection == null)
				throw new Exception("No connection factory provided");

			_ConnectionWrapper = new ConnectionSession(connection, _Invoker, sessionOptions, _ConnectionTracker);

			OnPropertyChanged(nameof(ConnectionName));
			// Handlers are attached before TryConnectAsync, so reports raised by the connect
			// attempt reach this controller.
			_ConnectionWrapper.DataReceived += _ConnectionWrapper_DataReceived;
			_ConnectionWrapper.ConnectionStateChanged += _ConnectionWrapper_ConnectionStateChanged;
			_ConnectionWrapper.CanSendChanged += _ConnectionWrapper_CanSendChanged;
			_ConnectionWrapper.TryConnectAsync();
		}

		private void _ConnectionWrapper_CanSendChanged(object sender, EventArgs e)
        {
        }

        private void _ConnectionWrapper_ConnectionStateChanged(object sender, ConnectionStateEnum state, string text)
		{
			if (state == ConnectionStateEnum.Connected)
				WasEverConnectedWithCurrentSettings = true;

			if (text == null)
            {
                switch (state)
                {
                    case ConnectionStateEnum.Connected: text = "Connected"; break;
                    case ConnectionStateEnum.Connecting: text = "Connecting..."; break;
                    case ConnectionStateEnum.Disconnected: text = "Disconnected"; break;
                    case ConnectionStateEnum.Error: text = "Connection failed"; break;
                }
            }
            // "Connecting..." keeps its text and "Timeout" becomes "Timeout.". Text stays null
            // only when the state is none of the four above.
            if (text?.EndsWith(".") == false)
                text += ".";

            // Compares against the displayed state. An Error followed by a success or a new Error
            // within 500 ms goes straight to DoApplyConnectionState and discards the pending
            // entry.
            if (ConnectionState == ConnectionStateEnum.Error && state == ConnectionStateEnum.Connecting)
            {
                var old = _PendingConnectionState;
                _PendingConnectionState = new PendingConnectionState() { Text = text, Value = state };
                // Keeps the first creation time, so the 500 ms window runs from the first
                // Connecting after the error.
                if (old != null)
                    _PendingConnectionState.CreationTime = old.CreationTime;
            }
            else
                DoApplyConnectionState(state, text);
        }

        void DoApplyConnectionState(ConnectionStateEnum state, string text)
        {
            // Only Connected and Disconnected change the presenters; Error and Connecting leave
            // them as they are.
            ConnectionState = state;
            _PendingConnectionState = null;
            StatusDetail = text;
            _LastStatusChangeTime = DateTime.Now;
            switch (state)            {
                case ConnectionStateEnum.Connected:
                    _ANSITerminalControl.IsConnected = true;
                    _HexTerminalControl.HideCaret = false;
                    // Reads the colors stored by Initialize.
                    _HexTerminalControl.Background = _NonEditableSettings.Colors.Background.ToBrush();
                    break;
                case ConnectionStateEnum.Disconnected:
                    _ANSITerminalControl.IsConnected = false;
                    _HexTerminalControl.HideCaret = true;
                    _HexTerminalControl.Background = _NonEditableSettings.Colors.Disconnected.ToBrush();
                    break;
            }
        }

        public bool SuspendUpdating
        {
            get { return _SuspendUpdating; }
            set
            {
                // While true, incoming bytes are queued. Setting false replays the whole queue as
                // one chunk through the normal receive path, using the current mode.
                _SuspendUpdating = value;
                if (!value)
                {
                    // The queue is emptied before the replay so a later flush cannot repeat bytes.
                    // An empty queue still produces a zero-length call.
                    var array = _QueuedData.ToArray();
                    _QueuedData.Clear();
                    _ConnectionWrapper_DataReceived(null, array, array.Length);
                    OnPropertyChanged(nameof(SuspendUpdating));
                }
            }
        }

        public void ApplyFont(Avalonia.Media.Typeface typeface, double pixelSize)
        {
            // Both presenters get the same font, so switching modes keeps the look. The pixel size
            // becomes FontSize as given.
            foreach (var control in new Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter[] { _ANSITerminalControl, _HexTerminalControl })
            {
                control.FontFamily = typeface.FontFamily;
                control.FontSize = pixelSize;
                control.FontStyle = typeface.Style;
                control.FontStretch = typeface.Stretch;
            }
        }

        void _ConnectionWrapper_DataReceived(object sender, byte[] data, int length)
        {
            if (_SuspendUpdating)
            {
                // Only the first length bytes are valid. A 4096-byte buffer with length 12 queues
                // 12 bytes through Take.
                if (length == data.Length)
                    _QueuedData.AddRange(data);
                else
                    _QueuedData.AddRange(data.Take(length));
                return;
            }
            if (_HexMode)
            {
                _HexBackend.AppendData(data, length);
                return;
            }

            // ASCII decoding turns bytes above 0x7F into '?'.
            var text = Encoding.ASCII.GetString(data, 0, length);
            if (_NonEditableSettings.ConvertLineFeedsToCRLF)
                text = text.Replace("\n", "\r\n");
            _Backend.RaiseDataReceived(text);
        }

        public void SendHexInput()
        {
            // A failed parse or send is reported through ReportException, and the box keeps its
            // text because the reset below is never reached.
            if (!CanSend || SendInput == null)
                return;

            try
            {
                byte[] data;
                if (SendHexInputAsHex)
                {
                    data = Pluralizer.ParseHexString(SendInput);
                }
                else
                    data = Encoding.ASCII.GetBytes(SendInput);
                _ConnectionWrapper.ProcessUserOutput(data, data.Length);
                if (EditableSettings?.EchoTypedCharacters == true)
                    _HexBackend.AppendData(data, data.Length, echo: true);
                // The reset is posted instead of done inline because this method can run from
                // inside the SendInput setter.
                _GuiService.Scheduler.Async(() => this.SendInput = "", DispatchPriority.Normal);
            }
            catch (Exception ex)
            {
                _GuiService.ReportException(ex);
            }
        }

        /// <summary>
        /// Raised for every single-character text input on the hex view, even when the character is
        /// dropped.
        /// </summary>
        public event EventHandler FocusInputField;

        private void _HexTerminalControl_PreviewPortableKeyboardEvent(object sender, KeyRoutingInfo e)
        {
            if (e is KeyRoutingInfo.TextInputEventArgs key)
            {
                if (key.CharacterValue?.Length != 1)
                    return;
                var ch = key.CharacterValue[0];
                // Only ' ' through 'z' are kept, so '{' or '~' are dropped. In hex mode a
                // character such as 'g' is dropped too. Appending goes through the SendInput
                // setter and can trigger auto-send.
                if (ch >= ' ' && ch <= 'z')
                {
                    if (!SendHexInputAsHex || Pluralizer.TryGetHexNybbleValue(ch) != -1)
                        SendInput += ch.ToString();
                }
                FocusInputField?.Invoke(this, EventArgs.Empty);
            }
        }

        class HexPresenterImpl : KeyRoutingEditorPresenter
        {
            public HexPresenterImpl(HexDocumentImpl backend) : base(null, AdvancedEditorPresenterFlags.UseVisualLineDocumentWrapper | AdvancedEditorPresenterFlags.UseFastVisualDocument | AdvancedEditorPresenterFlags.DefaultForTerminal)
            {
                var visualDocument = new HexEditorDocument(null, backend, true, null);
                visualDocument.IsTabStopAtCursor = true;
                visualDocument.ShouldTrackHorizontalScrollBar = false;
				Document = visualDocument;
				HideHorizontalScrollBar = true;
				AutoHideVScrollBar = true;
                ShowLineNumberBar = false;
                // Kept in a field so ApplyColors can update the provider later.
                TokenColors = _TokenColors = new TokenColorProvider(this);
            }

            readonly TokenColorProvider _TokenColors;
            /// <summary>
            /// Write-only. It changes the theme highlight and repaints the whole view.
            /// </summary>
            public Avalonia.Media.IBrush SelectionHighlightBrush { set { PortableTheme.TextHighlight = value; InvalidateEverything(); } }

            public void ApplyColors(DeviceTerminalSettings.TerminalColors colors)
            {
                this.Background = colors.Background.ToBrush();
                this.Foreground = colors.Text.ToBrush();
                this.SelectionHighlightBrush = colors.SelectionHighlight.ToBrush();
                _TokenColors.ApplyColors(colors);
            }

            /// <summary>
            /// Maps the GrayedOutText and Echo tokens to their configured colors. Any other token
            /// returns null.
            /// </summary>
            public class TokenColorProvider : ITokenColorProvider
            {
                HexPresenterImpl _Presenter;

                Avalonia.Media.Color _InactiveColor;
                Avalonia.Media.Color _EchoColor;

                public TokenColorProvider(HexPresenterImpl presenter)
                {
                    _Presenter = presenter;
                }

				public int Generation => 0;

				public Avalonia.Media.Color? GetTokenColor(object token)
				{
					if (token is DeviceTerminalColor colortoken)
					{
						if (colortoken == DeviceTerminalColor.GrayedOutText)
							return _InactiveColor;

						if (colortoken == DeviceTerminalColor.Echo)
							return _EchoColor;
					}
					return null;
				}

				internal void ApplyColors(DeviceTerminalSettings.TerminalColors colors)
				{
					_InactiveColor = colors.Inactive.ToColor();
					_EchoColor = colors.Echo.ToColor();
				}
			}
		}

        /// <summary>
        /// Stores received bytes in rows. Echoed chunks carry the Echo token, and graying out tags
        /// existing content with the GrayedOutText token.
        /// </summary>
        class HexDocumentImpl : ChunkedRowStore
        {
            readonly ChunkSource _EchoToken = ElementStatusFactory.Create<DeviceTerminalColor>(DeviceTerminalColor.Echo);
            readonly ChunkSource _InactiveToken = ElementStatusFactory.Create<DeviceTerminalColor>(DeviceTerminalColor.GrayedOutText);

			public DeviceTerminalSettings.HexTerminalSettings Settings { get; set; }

			/// <summary>
			/// With 18 bytes and 16 per line, the result is 16 two-digit values separated by
			/// spaces, a line break, then 2 values, with nothing after the last. A bytesPerLine of
			/// zero or less puts everything on one line.
			/// </summary>
			public string GetFormattedText(int bytesPerLine = 16)
			{
				var data = ToArray();
				if (data == null || data.Length == 0)
					return string.Empty;

				var sb = new StringBuilder();

				for (int i = 0; i < data.Length; i++)
				{
					sb.Append(data[i].ToString("X2"));
					if (i == data.Length - 1)
						break;
					if (bytesPerLine > 0 && ((i + 1) % bytesPerLine) == 0)
						sb.AppendLine();
					else
						sb.Append(" ");
				}
				return sb.ToString();
			}

			DateTime _LastDataReceiveTime;
            bool _LastDataWasEcho;

            public void AppendData(byte[] data, int length, bool echo = false)
            {
                bool shouldAddLineBreak = false;

                // The first append never breaks, because the time is still default. With
                // TimeoutForAutoBreak 100, appends at t=0 and t=150 ms start a new row. Settings
                // must be set before any data arrives.
                if (_LastDataReceiveTime != default(DateTime))
                    if ((Settings.BreaksAroundEcho && (echo != _LastDataWasEcho)) || (Settings.TimeoutForAutoBreak > 0 && (DateTime.Now - _LastDataReceiveTime).TotalMilliseconds >= Settings.TimeoutForAutoBreak))
                        shouldAddLineBreak = true;

                AppendData(data, length, echo ? _EchoToken : null, shouldAddLineBreak);
                _LastDataReceiveTime = DateTime.Now;
                _LastDataWasEcho = echo;
            }

            /// <summary>
            /// Content tagged this way is drawn in the Inactive color through TokenColorProvider.
            /// </summary>
            public void GrayOutContents()
            {
                SetSource(_InactiveToken);
            }
        }

        public void ResetContents()
        {
            // The reset argument false clears the text view; GrayOutContents passes true to gray
            // it out instead.
            _Backend.RaiseResetRequest(false);
            _HexBackend.Reset();
        }

        public void GrayOutContents()
        {
            _Backend.RaiseResetRequest(true);
            _HexBackend.GrayOutContents();
        }

        public void SaveOutput()
        {
            var options = new FileDialogOptions(Dravidor.GUI.Portable.Services.FileDialogType.Save, "Save Terminal Output", "All files|*.*");
            // A null name means the dialog was cancelled, and nothing is written.
            var fileName = _GuiService.Services.QueryFileName(options);
            if (fileName != null)
            {
                try
                {
                    // Hex mode saves the raw received bytes. Text mode saves the presenter's text,
                    // which File.WriteAllText writes as UTF-8.
                    if (HexMode)
                        System.IO.File.WriteAllBytes(fileName, _HexBackend.ToArray());
                    else
						System.IO.File.WriteAllText(fileName, _ANSITerminalControl.Text);
                }
                catch (Exception ex)
                {
                    _GuiService.ReportException(ex);
                }
            }
        }

        public void SendInputFromFile()
        {
            var options = new FileDialogOptions(Dravidor.GUI.Portable.Services.FileDialogType.Open, "Send File Content", "All files|*.*");
            var fileName = _GuiService.Services.QueryFileName(options);
            if (fileName != null)
            {
                try
                {
                    // The whole file is read into memory and sent in one call. The echo goes only
                    // to the hex store, and only in hex mode.
                    var bytes = System.IO.File.ReadAllBytes(fileName);
					_ConnectionWrapper.ProcessUserOutput(bytes, bytes.Length);
					if (HexMode)
					    if (EditableSettings?.EchoTypedCharacters == true)
						    _HexBackend.AppendData(bytes, bytes.Length, echo: true);
				}
				catch (Exception ex)
                {
                    _GuiService.ReportException(ex);
                }
            }
        }

        public void CopyAll(Avalonia.Controls.UserControl window)
        {
            var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(window)?.Clipboard;
            if (HexMode)
                clipboard?.SetTextAsync(_HexBackend.GetFormattedText());
			else
				clipboard?.SetTextAsync(_ANSITerminalControl.Text);
        }

        public void Paste(Avalonia.Controls.UserControl window)
        {
            try
            {
                var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(window)?.Clipboard;
                // Waits on the clipboard read before continuing. Empty or missing text sends
                // nothing.
                var text = clipboard == null ? null : _GuiService.WaitForTask(clipboard.GetTextAsync());
                if (string.IsNullOrEmpty(text))
                    return;
                // Non-ASCII characters become '?' before sending.
                var bytes =  Encoding.ASCII.GetBytes(text);
                _ConnectionWrapper.ProcessUserOutput(bytes, bytes.Length);
                if (HexMode)
                    if (EditableSettings?.EchoTypedCharacters == true)
                        _HexBackend.AppendData(bytes, bytes.Length, echo: true);
            }
            catch (Exception ex)
            {
                _GuiService.ReportException(ex);
            }
        }

        public string ConnectionName => _Endpoint?.Name;

        public bool Disconnect(string reason = null)
        {
            // Acts only when a session exists and reports a successful disconnect; otherwise it
            // returns false and nothing changes.
            if (_ConnectionWrapper?.Disconnect(reason) == true)
            {
                // Stopping the timer prevents automatic reconnects. The Disconnected report is
                // then applied directly, so the status reads "Disconnected.".
                _ReconnectAndUpdateTimer.IsEnabled = false;
                DisposeHelper.Dispose(ref _ConnectionWrapper);
                _ConnectionWrapper_ConnectionStateChanged(null, ConnectionStateEnum.Disconnected, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Connects the text presenter to the controller: the presenter's typed bytes flow out
        /// through it, and received text and reset requests flow back as events.
        /// </summary>
        class TerminalBackend : ITerminalHost
        {
            public TerminalDimensions TerminalSize { get; set; }
            public string SearchString { get; set; }
            DeviceTerminalController _Controller;

            public TerminalBackend(DeviceTerminalController controller)
            {
                _Controller = controller;
            }

            public event EventHandler<TerminalEventArgs> HandleTerminalEvent;

            public bool SendTerminalInput(byte[] data, InputSource source)
            {
                // With no session the input is dropped, and the method still returns true.
                _Controller._ConnectionWrapper?.ProcessUserOutput(data, data.Length);
                // The echo is skipped for replayed input and in hex mode, where other paths echo
                // into the hex store.
                if (_Controller.EditableSettings?.EchoTypedCharacters == true && source != InputSource.Replay && _Controller._HexMode == false)
                {
                    var str = Encoding.ASCII.GetString(data);
                    HandleTerminalEvent?.Invoke(this, new TerminalEventArgs.ProcessResultEventArgs(str, new TerminalPresenter.EchoedText()));
                }
                return true;
            }

            internal void RaiseDataReceived(string text)
            {
                HandleTerminalEvent?.Invoke(this, new TerminalEventArgs.OutputEventArgs(text));
            }

            internal void RaiseResetRequest(bool grayOut)
            {
                HandleTerminalEvent?.Invoke(this, new TerminalEventArgs.ResetEventArgs() { Reset = grayOut });
            }
        }

		class PendingConnectionState
		{
			public ConnectionStateEnum Value;
			public string Text;
			/// <summary>
			/// Set at construction. The state-change handler copies it from the previous entry when
			/// one exists.
			/// </summary>
			public DateTime CreationTime = DateTime.Now;
			public TimeSpan TimeElapsed => DateTime.Now - CreationTime;
		}

	}
}
