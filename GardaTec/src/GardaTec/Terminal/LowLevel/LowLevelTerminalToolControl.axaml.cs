/*
 * Avalonia user control for a low-level terminal tool, with a nested model that owns the terminal
 * controller. The model builds the DeviceTerminalController first and then the control, which
 * reaches the controller through Model.InnerController and forwards button clicks and hex-input
 * keys to it. The model listens to the IDE debug lifecycle to disconnect around debug sessions,
 * and to endpoint settings events to apply endpoints or reconnect. Endpoints, reset sequence and
 * timing format come from Initialize, called either by the constructor or later.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Dravidor.Core.Tools;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Dravidor.CoreTerminal ;
using GardaTec.Search;
using Dravidor.GUI.Portable.Tools;
using DravidorDevTools.Terminal.LowLevel;
using Dravidor.GUI.Portable.Abstractions.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Text;
using DravidorDevTools.Terminal;

namespace GardaTec.Terminal.LowLevel;

public partial class LowLevelTerminalToolControl : UserControl
{
    /// <summary>
    /// Resolved through Model on every access, so Model must be set before anything touches
    /// Controller.
    /// </summary>
    private DeviceTerminalController Controller => Model.InnerController;
    public LowLevelTerminalToolControl.ModelImpl Model {get;}

    public LowLevelTerminalToolControl(LowLevelTerminalToolControl.ModelImpl model)
    {
        // Model is assigned before the Controller subscription below, because Controller reads
        // Model.InnerController; ModelImpl creates that controller before constructing this
        // control.
        Model = model;
        InitializeComponent();

        this.Unloaded += RawTerminalToolControl_Unloaded;

        Controller.FocusInputField += _Controller_FocusInputField;
        // Tunnel routing lets this handler see typed text before the TextBox inserts it, so
        // characters the controller rejects can be marked handled and never appear.
        txtHexInput.AddHandler(TextBox.TextInputEvent, TextBox_PreviewTextInput, RoutingStrategies.Tunnel);
    }

    private void _Controller_FocusInputField(object sender, EventArgs e)
    {
        txtHexInput.Focus();
        // Puts the caret at the end with an empty selection; for text "0A 1B" (length 5) both
        // SelectionStart and SelectionEnd become 5.
        txtHexInput.SelectionStart = txtHexInput.Text.Length;
        txtHexInput.SelectionEnd = txtHexInput.SelectionStart;
    }

    private void RawTerminalToolControl_Unloaded(object? sender, RoutedEventArgs e)
    {

    }

    private void Disconnect_Click(object? sender, RoutedEventArgs e)
    {
        this.Controller.Disconnect();
    }
    private void ClearContents_Click(object? sender, RoutedEventArgs e)
    {
        Controller.ResetContents();
    }

    private void Reconnect_Click(object? sender, RoutedEventArgs e)
    {
		Controller.Reconnect(true);
    }

    private void SendFile_Click(object? sender, RoutedEventArgs e)
    {
        Controller.SendInputFromFile();
    }

    private void SaveOutput_Click(object? sender, RoutedEventArgs e)
    {
        Controller.SaveOutput();
    }

    private void TextBox_PreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // Only single-character input is checked; input of two or more characters passes through
        // unfiltered.
        if (e.Text.Length == 1 && Controller.ShouldIgnoreHexCharacter(e.Text[0]))
			e.Handled = true;
    }

	private void SendHexInput(object? sender, RoutedEventArgs e)
	{
		Controller.SendHexInput();
	}

	private void txtHexInput_KeyDown(object? sender, KeyEventArgs e)
	{
		// Marking the key handled keeps the TextBox from also processing Enter before the hex
		// input is sent.
		if (e.Key == Key.Enter || e.Key == Key.Return)
		{
			e.Handled = true;
			
			Controller.SendHexInput();
		}
	}

	private void CopyAll_Click(object? sender, RoutedEventArgs e)
    {
        Controller.CopyAll(this);

	}

    private void Paste_Click(object? sender, RoutedEventArgs e)
    {
        Controller.Paste(this);
	}

    private void CancelReconnect_Click(object? sender, RoutedEventArgs e)
    {
        // Turns off automatic reconnect in the editable settings; when there are no settings the
        // click does nothing.
        var eps = Controller.EditableSettings;
        if (eps != null)
            eps.ReconnectAutomatically = false;
    }

    private void ResetTarget_Click(object? sender, RoutedEventArgs e)
    {
	    try
	    {
			// ResetTarget throws when there is no connection or no reset sequence; the catch shows
			// that as an error report.
			Model.ResetTarget();
	    }
	    catch (Exception ex)
	    {
		    this.SpawnErrorReport(ex);
		}
	}

	private void BaudComboBox_Loaded(object? sender, RoutedEventArgs e)
	{
		// The baud rate is committed when the drop-down closes or, for any Control, when focus is
		// lost.
		if (sender is ComboBox cb)
			cb.DropDownClosed += (_, _) =>
			{
				// DataContext is read when the event fires, so the commit goes to whatever
				// settings model is bound then; a different DataContext type skips the commit.
				var eps = cb.DataContext as ISerialTerminalSettingsModel;
				eps?.CommitBaudRate();
			};
		else if (sender is EditableComboBox ecb)
			ecb.DropDownClosed += (_, _) =>
			{
				var eps = ecb.DataContext as ISerialTerminalSettingsModel;
				eps?.CommitBaudRate();
			};
		if (sender is Control fwe)
			PortableSimpleControl.MonitorFocus(fwe, (focused) => {
				if (!focused)
					(fwe.DataContext as ISerialTerminalSettingsModel)?.CommitBaudRate();
			});
	}

	public class ModelImpl : NotifyPropertyChangedImpl, IOnSyncOnlyTerminal, IOnTitleChanged, ICloseableTool, IDisposable, ITerminalTool, IFocusable, IQueueToolInstanceWithSettings
	{
		public DeviceTerminalController InnerController { get; }
		public bool DisposeOnClose => true;

		public readonly LowLevelTerminalToolControl ToolControl;
		private bool _KeepOpenAfterExit;

		/// <summary>
		/// Order matters: the controller must exist before the control is built, and Initialize
		/// runs only when endpoints are supplied here.
		/// </summary>
		public ModelImpl(ISystematicShellNode host, IIDE ide, ITerminalManager terminalManager, ICommonEndpointSettings endpoints = null, string instancePath = null)
		{
			_IDE = ide;
			_InstancePath = instancePath;
			_IDE.ConnectionManager.DebugLifecycleSession.SessionChanged += _IDE_DebugLifecycleEvent;
			SystematicNode = host;
			InnerController = new DeviceTerminalController(ide.LogWindow, terminalManager);
			ToolControl = new LowLevelTerminalToolControl(this);
			
			if (endpoints != null)
				Initialize(endpoints);
		}

		private void _IDE_DebugLifecycleEvent(object sender, DebugLifecycleEvent e)
		{
			try
			{
				// A starting session disconnects unless keep-open was set; a stopping session also
				// asks the endpoints to stop even when keep-open is set.
				if (e is DebugLifecycleEvent.SessionStarted && !_KeepOpenAfterExit)
					InnerController?.Disconnect();
				else if (e is DebugLifecycleEvent.SessionStopped)
				{
					if (!_KeepOpenAfterExit)
				        InnerController.Disconnect();
					Endpoints?.RequestStop();
				}
			}
			catch (Exception ex)
			{
				ToolControl.SpawnErrorReport(ex);
			}
		}

		public ICommonEndpointSettings Endpoints
		{
			get => _Endpoints;
			private set
			{
				// Assigning the same instance skips both resubscription and the change
				// notification.
				if (_Endpoints == value)
					return;
				
				// Handlers move from the old settings to the new ones, so only the current
				// settings can apply endpoints or request reconnects.
				if(_Endpoints != null)
				{
					_Endpoints.ApplyEndpoint -= _Endpoints_ApplyEndpoint;
					_Endpoints.ReconnectRequested -= HandleReconnectRequested;
				}
				_Endpoints = value;
				
				if (_Endpoints != null)
				{
					_Endpoints.ApplyEndpoint += _Endpoints_ApplyEndpoint;
					_Endpoints.ReconnectRequested += HandleReconnectRequested;
				}
				OnPropertyChanged(nameof(Endpoints));
			}

        }

        private void _Endpoints_ApplyEndpoint(ITargetEndpoint obj) => ApplyEndpoint(obj);

        private void HandleReconnectRequested(object sender, EventArgs e)
        {
	        InnerController.Reconnect(true);
        }

        private void ApplyEndpoint(ITargetEndpoint endpoint)
        {
	        // Only serial port endpoint view models with a non-null instance ID raise
	        // InstanceIDChanged; every endpoint then reaches the controller, and TitleChanged
	        // follows because Name comes from the controller.
	        if (endpoint is SerialPortEndpointViewModel vm)
	        {
		        var id = vm.GetInstanceID();
		        if (id != null)
			        InstanceIDChanged?.Invoke(this, new ToolInstanceIDChangedEventArgs(id));
	        }

            InnerController.ApplyEndpoint(endpoint);
	        TitleChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Initialize(ICommonEndpointSettings endpoints)
        {
	        try
	        {
				// Fields are read first, then Endpoints is set so its events are hooked, the reset
				// sequence is stored and CanResetTarget re-notified, the controller is
				// initialized, and finally the currently selected endpoint is applied. Any
				// exception is shown through the control rather than thrown.
				var ef = endpoints.GetFields();
				_KeepOpenAfterExit = ef.KeepAfterExecution;
                InnerController.TimingLabelFormat = ef.TimingLabelFormat ?? "";
				Endpoints = endpoints;
				_ResetSequence = ef.ResetSequence;
				OnPropertyChanged(nameof(CanResetTarget));
                InnerController.Initialize(endpoints.GetFields(), endpoints.PostConnectActions);
				ApplyEndpoint(endpoints?.Selected);
			}
	        catch (Exception ex)
	        {
		        this.ToolControl.SpawnErrorReport(ex);
		    }
		}

	    public void ResetTarget()
	    {
			// A missing connection or reset sequence throws a message exception for the caller to
			// report.
			var ic = InnerController.InnerConnection ?? throw new Exception("Cannot reset target. No active serial connection found.");
		    var seq = _ResetSequence ?? throw new Exception("Cannot reset target. Reset sequence not defined.");
			ic?.SendTextCommand(seq);
	    }

	    /// <summary>
	    /// An empty reset sequence counts as undefined here.
	    /// </summary>
	    public bool CanResetTarget => !string.IsNullOrEmpty(_ResetSequence);
        public void OnFocusStateChanged(IsFocusedTransitionEventArgs newState)
        {
	        //Do nothing
        }

        /// <summary>
        /// Unsubscribing first stops debug lifecycle events from reaching this model after it is
        /// disposed; the connection is then closed.
        /// </summary>
        public void Dispose()
        {
	        _IDE.ConnectionManager.DebugLifecycleSession.SessionChanged -= _IDE_DebugLifecycleEvent;
	        InnerController.Disconnect();
        }

        public bool PreviewKeyPress(KeyPressEventArgs e) => false;

        public bool ShouldKeepForPerspective(PerspectiveKind perspective, bool? isDebugging) => true;

        public event EventHandler TitleChanged;

        public event EventHandler RequestActivation;

        public event EventHandler RequestClose;

        public event TypedEventHandler<ICloseableTool, ToolInstanceIDChangedEventArgs> InstanceIDChanged;

		/// <summary>
		/// Falls back to "Serial Port" while the controller reports no connection name.
		/// </summary>
		public string Name => InnerController.ConnectionName ?? "Serial Port";

        public object Icon => PortableToolWindowType.SerialPort;
        
        private ICommonEndpointSettings _Endpoints;
        
        private readonly IIDE _IDE;
        
        private string _ResetSequence;
        
        private readonly string _InstancePath;

        public object Control => ToolControl;

        public ISystematicShellNode SystematicNode { get; private set; }
    }
}
