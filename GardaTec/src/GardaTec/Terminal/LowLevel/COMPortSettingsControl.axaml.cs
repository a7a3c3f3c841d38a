using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using DravidorDevTools.Terminal.LowLevel.DeviceTerminalSettings.ConnectionSettings.Serial;
using Dravidor.GUI.Portable.Controls.Basic;
using Avalonia.Controls.Shapes;
using Dravidor.GUI.Portable.Controls.Text;
using System.Diagnostics.CodeAnalysis;

namespace GardaTec.Terminal.LowLevel
{
    public class COMPortSettingsControl : UserControl
    {
        public int[] SupportedDataBits { get { return new int[] { 5, 6, 7, 8 }; } }
        public static readonly StyledProperty<IEnumerable<int>> SuggestedBaudRatesProperty = AvaloniaProperty.Register<COMPortSettingsControl, IEnumerable<int>>(nameof(SuggestedBaudRates));

        public IEnumerable<int> SuggestedBaudRates
        {
            get => GetValue(SuggestedBaudRatesProperty);
            set => SetValue(SuggestedBaudRatesProperty, value);
        }

        public COMPortSettingsControl()
        {
            InitializeComponent();
        }

        public static readonly StyledProperty<string> MaximumSpeedProperty = AvaloniaProperty.Register<COMPortSettingsControl, string>(nameof(MaximumSpeed));

        public string MaximumSpeed
        {
            get => GetValue(MaximumSpeedProperty);
            set => SetValue(MaximumSpeedProperty, value);
        }

        public static readonly StyledProperty<bool> ShowBaudRateSelectorProperty = AvaloniaProperty.Register<COMPortSettingsControl, bool>(nameof(ShowBaudRateSelector), true);

        public bool ShowBaudRateSelector
        {
            get => GetValue(ShowBaudRateSelectorProperty);
            set => SetValue(ShowBaudRateSelectorProperty, value);
        }

        public static readonly StyledProperty<AdvancedSerialPortSettings> SettingsProperty = AvaloniaProperty.Register<COMPortSettingsControl, AdvancedSerialPortSettings>(nameof(Settings));

        public AdvancedSerialPortSettings Settings
        {
            get => GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        public event EventHandler SettingsChanged;

        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SettingsChanged?.Invoke(sender, e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged?.Invoke(sender, e);
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if(loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
