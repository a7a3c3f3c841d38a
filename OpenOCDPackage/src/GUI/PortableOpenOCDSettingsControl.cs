/*
 * Avalonia settings control that lets the user edit OpenOCD debug settings through an
 * OpenOCDSettingsEditor. SetConfiguration builds the editor from the host, the method directory,
 * the current settings and the protocol. It applies any remote context stored earlier and forwards
 * the editor's change events as this control's SettingsChanged. Configuration, validation and the
 * button handlers all delegate to that editor, so SetConfiguration must run first. Configuration
 * and ValidateSettings return null before then, while the other handlers dereference the editor
 * directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Services;
using System;

namespace OpenOCDPackage.GUI
{
	public partial class PortableOpenOCDSettingsControl : UserControl, BSPEngine.ICustomDebugMethodConfigurator2
	{
		public static readonly StyledProperty<OpenOCDSettingsEditor> EditorProperty = AvaloniaProperty.Register<PortableOpenOCDSettingsControl, OpenOCDSettingsEditor>(nameof(Editor));
		private BSPEngine.LoadedBSP.LoadedDebugMethod _Method;
		private BSPEngine.IBSPConfiguratorHost _Host;
		private readonly OpenOCDDebugController _Controller;
		private OpenOCDSettingsEditor _Editor;
		private BSPEngine.IRemoteHostingContext _RemoteContext;

		public PortableOpenOCDSettingsControl(BSPEngine.LoadedBSP.LoadedDebugMethod method, BSPEngine.IBSPConfiguratorHost host, OpenOCDDebugController controller)
		{
			_Method = method;
			_Host = host;
			_Controller = controller;
			// The same controller object also serves as the custom settings type provider.
			TypeProvider = controller;

			InitializeComponent();
		}

		public object Control => this;
		/// <summary>
		/// Null until SetConfiguration has created the editor.
		/// </summary>
		public object Configuration => _Editor?.BuildSettings();

		public BSPEngine.ICustomSettingsTypeProvider TypeProvider { get; private set; }
		public bool SupportsLiveVariables => true;

		public string ToolLocationPrompt => "OpenOCD executable:";

		public OpenOCDSettingsEditor Editor
		{
			get => GetValue(EditorProperty);
			set => SetValue(EditorProperty, value);
		}

		public event EventHandler SettingsChanged;

		public void SetConfiguration(object current, BSPEngine.KnownInterfaceInstance protocol)
		{
			// A null current value, or one that is not OpenOCDSettings, reaches the editor as
			// null.
			var oc = current as OpenOCDSettings;
			_Editor = new OpenOCDSettingsEditor(_Host, _Method.Directory, oc, protocol, _Controller, false);
			// Applies a remote context that may have been set before any editor existed.
			_Editor.SetRemoteContext(_RemoteContext);
			_Editor.SettingsChanged += (s, as1) => SettingsChanged?.Invoke(this, EventArgs.Empty);
			// Published through EditorProperty only after the editor is fully wired.
			Editor = _Editor;
		}

		public string ValidateSettings()
		{
			return _Editor?.ValidateSettings();
		}
		void SelectScriptManually(object sender, RoutedEventArgs args)
		{
			try
			{
				// Uses the clicked element's data context; anything that is not a browseable
				// selector is ignored.
				var editor = (sender as StyledElement).DataContext as OpenOCDSettingsEditor.IBrowseableScriptSelector;
				if (editor != null)
					editor.Browse(this.GetPortableMainWindow());
			}
			catch (Exception ex)
			{
				// Failures here go to the host, whereas the interop and browse handlers show them
				// to the user.
				_Host.ReportException(ex);
			}
		}

		void ProtocolHelp_Click(object sender, RoutedEventArgs e)
		{
			OpenOCDTools.OpenUrl("https://docs.example/documentation/openocd/transport");
		}

		void ResetNormalFrequency_Click(object sender, RoutedEventArgs e)
		{
			_Editor.NormalScriptFrequency = 0;
		}

		void ResetBoostedFrequency_Click(object sender, RoutedEventArgs e)
		{
			_Editor.BoostedScriptFrequency = 0;
		}

		public bool TryFixSettingsFromStubError(BSPEngine.IGDBStubInstance stub) => _Editor.TryFixSettingsFromStubError(stub);

		void ResetToDefaultDevice(object sender, RoutedEventArgs e)
		{
			_Editor.ResetToDefaultDevice();
		}

		void OpenMulticoreTutorial_Click(object sender, RoutedEventArgs e)
		{
			OpenOCDTools.OpenUrl("https://docs.example/tutorials/arm/stm32/multicore");
		}

		public void SetRemoteHostingContext(BSPEngine.IRemoteHostingContext context)
		{
			_RemoteContext = context;
			// The context is stored so a later SetConfiguration can apply it, and it is also
			// forwarded now if an editor exists.
			_Editor?.SetRemoteContext(_RemoteContext);
		}

		void RebuildFromInterop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				_Editor.RebuildFromInterop();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		void BrowseForOpenOCD_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var dlg = new FileDialogOptions(FileDialogType.FileOpen, "Locate OpenOCD executable", "OpenOCD|openocd.*");
				var result = this.GetPortableMainWindow().GetPathFromUser(dlg);
				// A null result leaves the current path unchanged.
				if (result != null)
					_Editor.OpenOCDBinaryPath = result;
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}
	}
}
