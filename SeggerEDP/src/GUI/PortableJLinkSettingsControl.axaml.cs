/*
 * An Avalonia user control that lets a host edit a debug method's settings through
 * ICustomDebugMethodConfigurator. The constructor only stores the controller, method and host.
 * SetConfiguration creates the settings editor that the other members use, sets it as the
 * DataContext and subscribes to its changes. Any editor property change is raised again as
 * SettingsChanged. The button handlers pass their work to the editor.
 */
using System;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BSPEngine;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.Text;

namespace SeggerEDP.GUI
{
    public partial class PortableJLinkSettingsControl : UserControl, ICustomDebugMethodConfigurator
    {
        private SeggerDebugController _Controller;
        private LoadedBSP.LoadedDebugMethod _Method;
        private IBSPConfiguratorHost _Host;
        private SeggerDebugSettingsEditor _Editor;

        public SeggerDebugSettingsEditor Editor
        {
            get => GetValue(EditorProperty);
            set => SetValue(EditorProperty, value);
        }

        internal PortableJLinkSettingsControl(SeggerDebugController controller, LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host)
        {
            InitializeComponent();
            _Controller = controller;            
            _Method = method;
            _Host = host;
        }

        /// <summary>
        /// Lets XAML bind to the editor; SetConfiguration assigns it together with _Editor so both
        /// refer to the same instance.
        /// </summary>
        public static readonly StyledProperty<SeggerDebugSettingsEditor> EditorProperty = AvaloniaProperty.Register<PortableJLinkSettingsControl, SeggerDebugSettingsEditor>("Editor");

        /// <summary>
        /// Always returns false, so no stub error is ever corrected here.
        /// </summary>
        public bool TryFixSettingsFromStubError(IGDBStubInstance stub) { return false; }

        public object Control => this;

        /// <summary>
        /// Null until SetConfiguration has created an editor.
        /// </summary>
        public object Configuration => _Editor?.Settings;

        public ICustomSettingsTypeProvider TypeProvider => _Controller;

        public bool SupportsLiveVariables => true;

        public void SetConfiguration(object settings, KnownInterfaceInstance stubToSelect)
        {
            var typedSettings = settings as SeggerDebugSettings;
            // Settings that are null or not SeggerDebugSettings fall back to the defaults. The MCU
            // ID may be null here.
            Editor = _Editor = new SeggerDebugSettingsEditor(_Host, typedSettings ?? SeggerDebugSettings.DefaultSettings, stubToSelect, _Host.MCU?.ExpandedMCU?.ID, _Method.Directory);
            // Only for new settings: an ID such as "NRF52832" matches regardless of case and turns
            // on reset after programming. Settings that were passed in are left as they are.
            if (typedSettings == null && (_Host.MCU?.ExpandedMCU?.ID?.StartsWith("nrf", StringComparison.CurrentCultureIgnoreCase) ?? false))
                _Editor.ResetAfterProgramming = true;
            _Editor.PropertyChanged += _Editor_PropertyChanged;
            DataContext = _Editor;
        }

        /// <summary>
        /// Fires for every property name, always with empty arguments.
        /// </summary>
        private void _Editor_PropertyChanged(object sender, PropertyChangedEventArgs e) { SettingsChanged?.Invoke(this, EventArgs.Empty); }

        public string ValidateSettings()
        {
            return _Editor.ValidateSettings();
        }

        private void Browse_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _Editor.Browse(WindowHelper.GetWindowHandle(this, false));
        }

        public event EventHandler SettingsChanged;

        private void Download_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Any failure while opening the page is swallowed, so the click never throws.
            try
            {
                WindowHelper.OpenURL("https://www.segger.com/jlink-software.html");
            }
            catch { }
        }

        private void ResetDevice_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _Editor.ResetDeviceToDefault();
        }

        private void CancelLoad(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Does nothing when no editor exists yet.
            _Editor?.CancelDeviceListLoad();
        }
    }
}
