/*
 * Avalonia terminal view for a raw device connection, with ModelImpl acting as the tool-window
 * content that owns both a DeviceTerminalController and this control. Button and key handlers
 * forward to the controller, and a tunnelling text filter drops hex-input characters the
 * controller rejects. The model disconnects the controller when a debug session starts or stops,
 * unless the endpoint options ask to keep it open. It rewires endpoint-selection events whenever
 * Endpoints changes, and passes each chosen endpoint to the controller, raising instance-ID and
 * title events. COMPortSettingsControl lists the serial options and forwards edits as
 * SettingsChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using GardaTec.Search;
using DravidorDevTools.Tools;
using DravidorDevTools.Terminal.LowLevel;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Text;
using SerialPortSettings = DravidorDevTools.Terminal.LowLevel.DeviceTerminalSettings.ConnectionSettings.Serial;

namespace GardaTec.Terminal.LowLevel
{
    /// <summary>
    /// Interaction logic for LowLevelTerminalToolControl.xaml
    /// </summary>
    public partial class LowLevelTerminalToolControl : UserControl
    {
        DeviceTerminalController Controller => Model.InnerController;
        public ModelImpl Model { get; }

        public LowLevelTerminalToolControl(ModelImpl model)
        {
            // Model must be set before InitializeComponent and the subscription below, because
            // Controller reads Model.InnerController.
            Model = model;
            InitializeComponent();
            this.Unloaded += RawTerminalToolControl_Unloaded;

            Controller.FocusInputField += _Controller_FocusInputField;
            // Registering for the tunnel phase runs the filter before the TextBox inserts the
            // text, so setting Handled there keeps the character out.
            this.txtHexInput.AddHandler(TextInputEvent, TextBox_PreviewTextInput, RoutingStrategies.Tunnel);
        }

        private void _Controller_FocusInputField(object sender, EventArgs e)
        {
            this.txtHexInput.Focus();
            // Puts the caret after the last character with an empty selection, so typing continues
            // at the end.
            this.txtHexInput.SelectionStart = txtHexInput.Text.Length;
            this.txtHexInput.SelectionEnd = this.txtHexInput.SelectionStart;
        }

        private void RawTerminalToolControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            Controller.Disconnect(null);
        }

        private void ClearContents_Click(object sender, RoutedEventArgs e)
        {
            Controller.ResetContents();
        }

        private void Reconnect_Click(object sender, RoutedEventArgs e)
        {
            Controller.Reconnect(true, 0);
        }

        private void SendFile_Click(object sender, RoutedEventArgs e)
        {
            Controller.SendInputFromFile();
        }

        private void SaveOutput_Click(object sender, RoutedEventArgs e)
        {
            Controller.SaveOutput();
        }

        private void TextBox_PreviewTextInput(object sender, TextInputEventArgs e)
        {
            // Only single-character input is checked; longer text passes through unfiltered.
            if (e.Text.Length == 1 && Controller.ShouldIgnoreHexCharacter(e.Text[0]))
                e.Handled = true;
        }

        private void SendHexInput(object sender, RoutedEventArgs e)
        {
            Controller.SendHexInput();
        }

        private void txtHexInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Handled is set so the TextBox does not also process the Return key.
                e.Handled = true;
                Controller.SendHexInput();
            }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            Controller.CopyAll(this);
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            Controller.Paste(this);
        }

        private void CancelReconnect_Click(object sender, RoutedEventArgs e)
        {
            { var eps = Controller.EditableSettings; if (eps != null) eps.ReconnectAutomatically = false; }
        }

        private void ResetTarget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ResetTarget throws when there is no connection or no reset sequence, and the
                // message is reported through AppHost.
                Model.ResetTarget();
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        private void BaudComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // The baud rate is committed when the drop-down closes and when the focus monitor
            // passes false. Each handler reads DataContext at event time, so a context set after
            // loading is still used, and a context that is not ISerialTerminalSettingsModel is
            // skipped.
            if (sender is ComboBox cb)
                cb.DropDownClosed += (_, _) => (cb.DataContext as ISerialTerminalSettingsModel)?.CommitBaudRate();
            else if (sender is EditableComboBox ecb)
                ecb.DropDownClosed += (_, _) => (ecb.DataContext as ISerialTerminalSettingsModel)?.CommitBaudRate();
            if (sender is Control fwe)
                PortableSimpleControl.MonitorFocus(fwe, r => { if (!r) (fwe.DataContext as ISerialTerminalSettingsModel)?.CommitBaudRate(); });
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IToolWindowContent, IToolWindow2, IFocusAware, IDisposable, IResettableTarget, IKeyPreviewHandler, IInstanceIdentity
        {
            /// <summary>
            /// Created in the constructor and never replaced; the control and all handlers reach
            /// the connection through it.
            /// </summary>
            public DeviceTerminalController InnerController { get; }
            public readonly LowLevelTerminalToolControl ToolControl;
            readonly IWorkspaceContext _IDE;
            readonly string _InstancePath;
            /// <summary>
            /// Copied from the endpoint options in Initialize; while it is true, debug start and
            /// stop events leave the connection open.
            /// </summary>
            bool _KeepOpenAfterExit;
            /// <summary>
            /// Copied from the endpoint options in Initialize; a null value makes ResetTarget
            /// throw, and null or empty makes CanResetTarget false.
            /// </summary>
            string _ResetSequence;


            public ModelImpl(SystematicScope systematicNode, IWorkspaceContext ide, ConnectionFactory display, IEndpointSelectorView endpoints = null, string instancePath = null)
            {
                _IDE = ide;
                _InstancePath = instancePath;
                _IDE.Cache.DebugSession.StateChanged += _IDE_DebugLifecycleEvent;
                SystematicNode = systematicNode;
                // InnerController has to exist before the control is built, because the control's
                // constructor subscribes to the controller's FocusInputField event.
                InnerController = new DeviceTerminalController(ide.Owner, display);
                this.ToolControl = new LowLevelTerminalToolControl(this);

                // Without endpoints the model stays uninitialised until Initialize is called.
                if (endpoints != null)
                    Initialize(endpoints);
            }

            private void _IDE_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
            {
                try
                {
                    // DebugStartedEvent uses a null-conditional on InnerController, but
                    // DebugStopped calls it directly. Endpoints are refreshed after every stop,
                    // whatever the keep-open setting.
                    if (e is DebugLifecycleEventArgs.DebugStartedEvent && !_KeepOpenAfterExit)
                    {
                        InnerController?.Disconnect(null);
                    }
                    else if (e is DebugLifecycleEventArgs.DebugStopped)
                    {
                        if (!_KeepOpenAfterExit)
                            InnerController.Disconnect(null);

                        Endpoints?.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    AppHost.ReportException(ToolControl, ex);
                }
            }

            /// <summary>
            /// Order matters: assigning Endpoints hooks the selection events before the controller
            /// is initialised, and the selected endpoint is applied last. A null endpoints
            /// argument, or one that is not an EndpointCollection, throws inside the try and is
            /// reported through AppHost.
            /// </summary>
            public void Initialize(IEndpointSelectorView endpoints)
            {
                try
                {
                    var conn = endpoints.ViewOptions;
                    _KeepOpenAfterExit = conn.KeepOpenWhenDebuggingIsFinished;
                    // A null format is stored as an empty string.
                    InnerController.TimingLabelFormat = conn.TimingLabelFormat ?? "";
                    Endpoints = endpoints;
                    _ResetSequence = conn.ResetSequence;
                    // CanResetTarget depends on _ResetSequence, so bindings are told it may have
                    // changed.
                    OnPropertyChanged("CanResetTarget");
                    InnerController.Initialize(endpoints.ViewOptions, endpoints.EditableSettings);
                    ApplyEndpoint(endpoints != null ? ((EndpointCollection)endpoints).SelectedEndpoint : null);
                }
                catch (Exception e)
                {
                    AppHost.ReportException(ToolControl, e);
                }
            }

            public void ResetTarget()
            {
                var connection = InnerController.InnerConnection;
                if (connection == null)
                    throw new Exception("Cannot reset target. No active serial connection found.");

                var sequence = _ResetSequence;
                // Only null is rejected here, so an empty sequence is still passed to the
                // connection even though CanResetTarget reports false for it.
                if (sequence == null)
                    throw new Exception("Cannot reset target. Reset sequence not defined.");

                connection?.ResetTarget(sequence);
            }

            public bool CanResetTarget => !string.IsNullOrEmpty(_ResetSequence);

            public void OnFocusStateChanged(FocusState focusState)
            {
            }

            public void Dispose()
            {
                // Detaches from the debug session so the disposed model gets no more lifecycle
                // events, then closes the connection.
                _IDE.Cache.DebugSession.StateChanged -= _IDE_DebugLifecycleEvent;
                InnerController.Disconnect(null);
            }

            public bool DisposeOnClose => true;

            public bool PreviewKeyPress(ICommandArgs e) => false;

            public bool ShouldKeepForPerspective(DockPerspective perspective, bool? isDuringDebugging) => true;

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            IEndpointSelectorView _Endpoints;
            public IEndpointSelectorView Endpoints
            {
                get => _Endpoints;
                private set
                {
                    // Assigning the same reference does nothing and raises no notification.
                    if (_Endpoints == value)
                        return;
                    // Moves both handlers from the old view to the new one, so only the current
                    // view drives endpoint changes and reconnects.
                    if (_Endpoints != null)
                    {
                        _Endpoints.SelectionValidating -= _Endpoints_ApplyEndpoint;
                        _Endpoints.EndpointChanged -= HandleReconnectRequested;
                    }

                    _Endpoints = value;

                    if (_Endpoints != null)
                    {
                        _Endpoints.SelectionValidating += _Endpoints_ApplyEndpoint;
                        _Endpoints.EndpointChanged += HandleReconnectRequested;
                    }
                    OnPropertyChanged(nameof(Endpoints));
                }
            }

            private void _Endpoints_ApplyEndpoint(ConnectionEndpoint endpoint)
            {
                ApplyEndpoint(endpoint);
            }

            private void HandleReconnectRequested(object sender, EventArgs e)
            {
                InnerController.Reconnect(true, 0);
            }

            private void ApplyEndpoint(ConnectionEndpoint endpoint)
            {
                // The instance ID is announced only when the endpoint implements IEndpointIdentity
                // and returns a non-null ID.
                if (endpoint is IEndpointIdentity hasInstanceId)
                {
                    string id = hasInstanceId.GetInstanceID();
                    if (id != null)
                        InstanceIDChanged?.Invoke(this, new ToolWindowEventArgs(id));
                }
                InnerController.ApplyEndpoint(endpoint);

                // Raised after the controller applies the endpoint, so listeners that re-read Name
                // see the updated ConnectionName.
                TitleChanged?.Invoke(this, EventArgs.Empty);
            }

            #region InstanceID

            public event TypedEventHandler<IToolWindow2, ToolWindowEventArgs> InstanceIDChanged;

            #endregion InstanceID

            public string Name
            {
                get
                {
                    // Falls back to "Serial Port" while the controller has no connection name.
                    return this.InnerController.ConnectionName ?? "Serial Port";
                }
            }

            public object Icon => GardaTec.Search.PortableToolWindowType.SerialPort;

            public object Control => ToolControl;

            public SystematicScope SystematicNode { get; private set; }
        }
    }

    public partial class COMPortSettingsControl : UserControl
    {
        /// <summary>
        /// This getter and the three option lists below build a new array on every read.
        /// </summary>
        public int[] SupportedDataBits => new int[] { 5, 6, 7, 8 };
        public SerialPortSettings.Parity[] SupportedParities => new SerialPortSettings.Parity[] { SerialPortSettings.Parity.None, SerialPortSettings.Parity.Odd, SerialPortSettings.Parity.Even, SerialPortSettings.Parity.Mark, SerialPortSettings.Parity.Space };
        public SerialPortSettings.StopBits[] SupportedStopBits => new SerialPortSettings.StopBits[] { SerialPortSettings.StopBits.None, SerialPortSettings.StopBits.One, SerialPortSettings.StopBits.OnePointFive, SerialPortSettings.StopBits.Two };
        public SerialPortSettings.Handshake[] SupportedFlowControls => new SerialPortSettings.Handshake[] { SerialPortSettings.Handshake.None, SerialPortSettings.Handshake.RequestToSend, SerialPortSettings.Handshake.XOnXOff, SerialPortSettings.Handshake.RequestToSendXOnXOff };

        public static readonly StyledProperty<IEnumerable<int>> SuggestedBaudRatesProperty = AvaloniaProperty.Register<COMPortSettingsControl, IEnumerable<int>>("SuggestedBaudRates");
        public IEnumerable<int> SuggestedBaudRates
        {
            get => GetValue(SuggestedBaudRatesProperty);
            set => SetValue(SuggestedBaudRatesProperty, value);
        }

        public static readonly StyledProperty<string> MaximumSpeedProperty = AvaloniaProperty.Register<COMPortSettingsControl, string>("MaximumSpeed");
        public COMPortSettingsControl()
        {
            InitializeComponent();
        }

        public string MaximumSpeed
        {
            get => GetValue(MaximumSpeedProperty);
            set => SetValue(MaximumSpeedProperty, value);
        }

        /// <summary>
        /// Defaults to true, so the baud-rate selector is shown unless a binding or setter turns it
        /// off.
        /// </summary>
        public static readonly StyledProperty<bool> ShowBaudRateSelectorProperty = AvaloniaProperty.Register<COMPortSettingsControl, bool>("ShowBaudRateSelector", true);
        public bool ShowBaudRateSelector
        {
            get => GetValue(ShowBaudRateSelectorProperty);
            set => SetValue(ShowBaudRateSelectorProperty, value);
        }

        public static readonly StyledProperty<SerialPortSettings.AdvancedSerialPortSettings> SettingsProperty = AvaloniaProperty.Register<COMPortSettingsControl, SerialPortSettings.AdvancedSerialPortSettings>("Settings");
        public SerialPortSettings.AdvancedSerialPortSettings Settings
        {
            get => GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        public event EventHandler SettingsChanged;

        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The inner control that changed is passed as sender, not this settings control.
            SettingsChanged?.Invoke(sender, e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged?.Invoke(sender, e);
        }
    }
}
