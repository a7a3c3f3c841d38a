using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using BSPEngine;

using Dravidor.GUI.Portable.Controls.RuleBased;

namespace OpenOCDPackage.GUI
{
    public partial class PortableOpenOCDSettingsControl : UserControl, ICustomDebugMethodConfigurator2, ICustomDebugMethodConfigurator
    {
        static readonly Uri LayoutBaseUri = new Uri("avares://OpenOCDPackage/GUI/PortableOpenOCDSettingsControl.axaml");

        /// <summary>
        /// Relative paths resolve against LayoutBaseUri, so "Icons/..." is looked up beside the
        /// layout file; an absolute avares URI loads from the assembly it names instead.
        /// </summary>
        static Bitmap LoadIcon(string path)
        {
            return new Bitmap(AssetLoader.Open(new Uri(path, UriKind.RelativeOrAbsolute), LayoutBaseUri));
        }

        EnumRuleCollection CreateEntryIconRules()
        {
            var rules = new EnumRuleCollection();
            rules.Add(new PresentationRule { Value = "Interface", Image = LoadIcon("Icons/OpenOCDPackage/usb16.png") });
            rules.Add(new PresentationRule { Value = "Device", Image = LoadIcon("Icons/OpenOCDPackage/chip16.png") });
            rules.Add(new PresentationRule { Value = "Script", Image = LoadIcon("Icons/OpenOCDPackage/script16.png") });
            rules.Add(new PresentationRule { Value = "Error", Image = LoadIcon("Icons/OpenOCDPackage/excl16.png") });
            return rules;
        }

        Control CreateEntryTemplate()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var label = new RuleBasedLabel();
            panel.Children.Add(label);
            label.Bind(RuleBasedLabel.TextProperty, new Binding());
            BindingAssignments.BindValue(label, new Binding("Icon"));
            // Icons come from the resource keyed "OpenOCDEntryIconRules", matched against the
            // entry's Icon value.
            BindingAssignments.ApplyRules(label, this.FindResource("OpenOCDEntryIconRules"));
            // Matches the 16-pixel icon files.
            label.ImageSize = 16;

            var hint = new TextBlock();
            panel.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("ScriptHint"));
            hint.Opacity = 0.5;
            hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(hint, 2);

            return panel;
        }

        /// <summary>
        /// Builds the same layout as CreateEntryTemplate.
        /// </summary>
        Control CreateEntryItemTemplate()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var label = new RuleBasedLabel();
            panel.Children.Add(label);
            label.Bind(RuleBasedLabel.TextProperty, new Binding());
            BindingAssignments.BindValue(label, new Binding("Icon"));
            BindingAssignments.ApplyRules(label, this.FindResource("OpenOCDEntryIconRules"));
            label.ImageSize = 16;

            var hint = new TextBlock();
            panel.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("ScriptHint"));
            hint.Opacity = 0.5;
            hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(hint, 2);

            return panel;
        }

        Control CreateCheckBoxTemplate()
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
            checkBox.Margin = new Thickness(10, 2, 10, 2);

            var description = new TextBlock();
            checkBox.Content = description;
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Margin = new Thickness(5, 0, 5, 0);

            return checkBox;
        }

        Control CreateTriStateOptionTemplate()
        {
            var label = new RuleBasedLabel();
            // The item itself is the value, and the rules map the names Enabled, Disabled and Auto
            // to the text and icon shown.
            BindingAssignments.BindValue(label, new Binding());

            var rules = new EnumRuleCollection();
            rules.Add(new PresentationRule { Value = "Enabled", Text = "Always", Image = LoadIcon("Icons/OpenOCDPackage/check16.png") });
            rules.Add(new PresentationRule { Value = "Disabled", Text = "Never", Image = LoadIcon("Icons/OpenOCDPackage/clear16.png") });
            // This icon comes from another assembly, which the absolute URI allows despite the
            // shared base URI.
            rules.Add(new PresentationRule { Value = "Auto", Text = "If rebuilt since last load", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/wizard.png") });
            label.Rules = rules;

            return label;
        }

        Control CreateProgrammingOptionTemplate()
        {
            var grid = new Grid();

            var optionName = new TextBlock();
            grid.Children.Add(optionName);
            // The item's data context is only the flag, so the option name is read from the
            // enclosing settings control's Editor.
            optionName.Bind(TextBlock.TextProperty, new Binding("Editor.ExternallyProgrammableProjectDebugContext.ExternalProgrammingOptionName")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PortableOpenOCDSettingsControl) }
            });
            // The bound item acts as the visibility flag for the external option name.
            optionName.Bind(Visual.IsVisibleProperty, new Binding());

            var defaultName = new TextBlock();
            grid.Children.Add(defaultName);
            defaultName.Text = "OpenOCD (via JTAG)";
            // "!" negates the same item, so exactly one of the two overlapping texts in the grid
            // is visible at a time.
            defaultName.Bind(Visual.IsVisibleProperty, new Binding("!"));

            return grid;
        }
    }
}
