using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.Text;
using Xunit;

namespace Dravidor.Tests
{
    public class ControlTests
    {
        internal static Window Show(Control content)
        {
            var window = new Window { Content = content, Width = 600, Height = 400 };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        static T Find<T>(Control root) where T : Control => root.GetVisualDescendants().OfType<T>().First();

        /// <summary>A left click in the middle of <paramref name="target"/>.</summary>
        internal static void Click(Window window, Control target)
        {
            var center = target.TranslatePoint(new Avalonia.Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window).Value;
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void FilterBoxReportsTypingAndEnterAndClearsOnEscape()
        {
            var box = new BasicFilterBox();
            var window = Show(box);
            int changes = 0, enters = 0;
            box.TextChanged += (s, e) => changes++;
            box.EnterPressed += (s, e) => enters++;

            var edit = Find<TextBox>(box);
            edit.Focus();
            window.KeyTextInput("abc");
            Assert.Equal("abc", box.Text);
            Assert.True(box.Model.ShowClearButton);
            Assert.True(changes > 0);

            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Assert.Equal(1, enters);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Null(box.Text);
        }

        [AvaloniaFact]
        public void AdvancedComboBoxFiltersItemsButKeepsTheSelection()
        {
            var combo = new AdvancedComboBox { UnfilteredItemsSource = new[] { "STM32F407", "STM32F103", "nRF52840" } };
            Show(combo);
            combo.SelectedItem = "nRF52840";
            combo.TextFilter = "f4";
            Assert.Equal(new object[] { "STM32F407", "nRF52840" }, combo.ItemsSource.Cast<object>());
            combo.TextFilter = "";
            Assert.Equal(3, combo.ItemsSource.Cast<object>().Count());
        }

        [AvaloniaFact]
        public void EditableComboBoxTakesTheTextOfTheSelectedItem()
        {
            var combo = new EditableComboBox { ItemsSource = new[] { "4000", "12000" } };
            Show(combo);
            combo.SelectedItem = "12000";
            Assert.Equal("12000", combo.Text);
            Assert.Equal("12000", Find<TextBox>(combo).Text);
        }

        [AvaloniaFact]
        public void AdvancedListBoxSelectsTheClickedChoice()
        {
            var list = new AdvancedListBox { ItemsSource = new[] { false, true } };
            var window = Show(list);
            Click(window, list.GetVisualDescendants().OfType<ListBoxItem>().ElementAt(1));
            Assert.Equal(true, list.SelectedItem);
        }

        [AvaloniaFact]
        public void HyperlinkButtonTakesTheHyperlinkThemeAndReportsClicks()
        {
            int clicks = 0;
            var link = new Dravidor.GUI.Portable.Controls.Basic.HyperlinkButton { Content = "tutorial" };
            link.Click += (s, e) => clicks++;
            var window = Show(new StackPanel { Children = { link } });
            Assert.NotNull(link.Template);
            Click(window, link);
            Assert.Equal(1, clicks);
        }
    }
}
