using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.Portable.Lists;
using Dravidor.GUI.Portable.SmartTextEditors;
using Xunit;
using SplitButton = Dravidor.GUI.Portable.Controls.Basic.SplitButton;
using ToolBar = Dravidor.GUI.Portable.Controls.Basic.ToolBar;

namespace Dravidor.Tests
{
    public class MoreControlTests
    {
        static void ClickAt(Window window, Control target, double x)
        {
            var at = target.TranslatePoint(new Point(x, target.Bounds.Height / 2), window).Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void SplitButtonRunsItsActionOnTheMainPartAndOpensTheDropDownOnTheArrow()
        {
            var dropDown = new TextBlock { Text = "options" };
            var button = new SplitButton { Content = new TextBlock { Text = "Build", Width = 80 }, DropDown = dropDown, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            var window = ControlTests.Show(button);
            var clicks = new List<SplitButtonActionEventArgs>();
            button.Click += (s, e) => clicks.Add(e);

            ClickAt(window, button, 10);
            Assert.Single(clicks);
            Assert.False(button.IsDropDownOpen);

            ClickAt(window, button, button.Bounds.Width - 4);
            Assert.Single(clicks);
            Assert.True(button.IsDropDownOpen);
            Assert.True(dropDown.IsAttachedToVisualTree());

            // A handler can turn the main click into a toggle.
            button.IsDropDownOpen = false;
            button.Click += (s, e) => e.Action = SplitButtonAction.ToggleChecked;
            ClickAt(window, button, 10);
            Assert.True(button.IsChecked);
        }

        [AvaloniaFact]
        public void ToolBarGivesTheSpareWidthToItsStretchingItems()
        {
            var fixedItem = new Border { Width = 50, Height = 20 };
            var stretching = new Border { MinWidth = 40, Height = 20 };
            ToolBar.SetAutoStretchWeight(stretching, 1);
            var last = new Border { Width = 30, Height = 20 };
            var bar = new ToolBar { Children = { fixedItem, stretching, last } };
            var window = new Window { Width = 300, Height = 100, Content = bar };
            window.Show();
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(50, fixedItem.Bounds.Width);
            Assert.Equal(300 - 50 - 30, stretching.Bounds.Width, 0);
            Assert.Equal(270, last.Bounds.X, 0);
        }

        [AvaloniaFact]
        public void ToolBarSharesTheSpareWidthByWeight()
        {
            var narrow = new Border { MinWidth = 20, Height = 20 };
            var wide = new Border { MinWidth = 20, Height = 20 };
            ToolBar.SetAutoStretchWeight(narrow, 1);
            ToolBar.SetAutoStretchWeight(wide, 3);
            var bar = new ToolBar { Children = { narrow, wide } };
            var window = new Window { Width = 240, Height = 100, Content = bar };
            window.Show();
            Dispatcher.UIThread.RunJobs();

            // The 200 spare pixels go a quarter and three quarters, so the toolbar is filled exactly.
            Assert.Equal(20 + 50, narrow.Bounds.Width, 0);
            Assert.Equal(70, wide.Bounds.X, 0);
            Assert.Equal(20 + 150, wide.Bounds.Width, 0);
        }

        [AvaloniaFact]
        public void NumberEditorRefusesATypedValueTooLargeForItsType()
        {
            var editor = new SimpleNumberEditor { Value = new SimpleNumberEditor.NumberWrapper(16u) };
            ControlTests.Show(editor);
            var box = editor.GetVisualDescendants().OfType<TextBox>().Single();
            Assert.Equal("16", box.Text);

            // 4G does not fit in a uint: the value stays and the error shows instead.
            box.Text = "4G";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(16u, editor.Value.RawValue);
            Assert.NotNull(editor.Controller.ErrorText);

            box.Text = "2M";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(2u * 1024 * 1024, editor.Value.RawValue);
            Assert.Null(editor.Controller.ErrorText);
        }

        class RelativePicker : IPathAccessor
        {
            public string ToRelativePath(FileDialogOptions options) => "src/drivers";
            public string ToAbsolutePath(ControlFileEntry entry) => null;
        }

        [AvaloniaFact]
        public void FolderSelectorPutsThePickedRelativePathInTheBoxAfterTheOwnerMapsIt()
        {
            var selector = new FolderSelector { RequestRelativePaths = true };
            selector.Resources[DefaultIdentifiers.FileSystemAccessorId] = new RelativePicker();
            selector.MapPath += (s, e) => e.Path = "$(ProjectDir)/" + e.Path;
            var window = ControlTests.Show(selector);

            var browse = selector.GetVisualDescendants().OfType<Button>().Single();
            browse.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("$(ProjectDir)/src/drivers", selector.Text);
            Assert.Equal("$(ProjectDir)/src/drivers", selector.GetVisualDescendants().OfType<TextBox>().Single().Text);
        }

        [AvaloniaFact]
        public void WhenVisibleFocusesTheElementEachTimeItIsShown()
        {
            var other = new Button { Content = "other" };
            var filter = new TextBox { IsVisible = false };
            AdvancedFocusManager.SetAutoFocusMode(filter, AutoFocusMode.WhenVisible);
            var window = ControlTests.Show(new StackPanel { Children = { other, filter } });
            other.Focus();
            Dispatcher.UIThread.RunJobs();
            Assert.False(filter.IsFocused);

            filter.IsVisible = true;
            Dispatcher.UIThread.RunJobs();
            Assert.True(filter.IsFocused);

            other.Focus();
            filter.IsVisible = false;
            Dispatcher.UIThread.RunJobs();
            filter.IsVisible = true;
            Dispatcher.UIThread.RunJobs();
            Assert.True(filter.IsFocused);
        }

        [AvaloniaFact]
        public void PopupFooterBorderHasALineAboveItUnlessTheBorderSaysOtherwise()
        {
            var footer = new BorderWithRole { Role = BorderRole.PopupFooter, Content = new TextBlock { Text = "Browse..." } };
            ControlTests.Show(footer);
            Assert.Equal(new Thickness(0, 1, 0, 0), footer.BorderThickness);
            Assert.NotNull(footer.Background);

            footer.BorderThickness = new Thickness(2);
            footer.Role = BorderRole.None;
            Assert.Equal(new Thickness(2), footer.BorderThickness);
            Assert.Null(footer.Background);
        }

        [AvaloniaFact]
        public void EditableLabelInASelectedListItemEditsOnTypingAndCommitsWithEnter()
        {
            var first = new EditableLabel { Text = "main.c" };
            var second = new EditableLabel { Text = "util.c" };
            var list = new ListBox { ItemsSource = new[] { first, second } };
            var window = ControlTests.Show(list);
            list.SelectedIndex = 0;
            var item = (ListBoxItem)list.ContainerFromIndex(0);
            item.Focus();
            Dispatcher.UIThread.RunJobs();
            var completed = new List<EditableLabel.EditCompletedEventArgs>();
            first.EditCompleted += (s, e) => completed.Add(e);

            window.KeyTextInput("b");
            Dispatcher.UIThread.RunJobs();
            Assert.True(first.Controller.IsEditing);
            var box = first.GetVisualDescendants().OfType<SmartTextBox>().Single();
            Assert.True(box.IsFocused);
            window.KeyTextInput("oot.c");
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();

            Assert.False(first.Controller.IsEditing);
            Assert.Equal("boot.c", first.Text);
            Assert.Equal("boot.c", completed.Single().FinalTextIfCommitting);
            // Enter moves on to the next item of the list.
            Assert.True(((ListBoxItem)list.ContainerFromIndex(1)).IsFocused);
        }

        [AvaloniaFact]
        public void EscapeEndsTheEditWithoutChangingTheText()
        {
            var label = new EditableLabel { Text = "main.c" };
            var list = new ListBox { ItemsSource = new[] { label } };
            var window = ControlTests.Show(list);
            list.SelectedIndex = 0;
            ((ListBoxItem)list.ContainerFromIndex(0)).Focus();
            window.KeyTextInput("x");
            Dispatcher.UIThread.RunJobs();
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            Assert.False(label.Controller.IsEditing);
            Assert.Equal("main.c", label.Text);
        }

        class FilterList { public string[] Entries { get; set; } }

        [AvaloniaFact]
        public void StringListEditorAddsMovesAndRemovesItemsOfTheBoundArray()
        {
            var model = new FilterList { Entries = new[] { "*.o", "build" } };
            var templates = new ResourceInclude(new Uri("avares://Dravidor.Tests/")) { Source = new Uri("avares://DravidorPortableGUI/Lists/ListEditors.axaml") }.Loaded;
            templates.TryGetResource("StringListEditor", null, out var template);
            var editor = new StringListEditor { CanReorder = true, EditorTemplate = (IDataTemplate)template, DataContext = model };
            editor.Bind(StringListEditor.ArrayProperty, new Binding(nameof(FilterList.Entries)));
            var window = ControlTests.Show(editor);
            var buttons = editor.GetVisualDescendants().OfType<Button>().ToList(); // add, remove, edit, up, down

            // A new item is edited in the template's text box and joins the array on Enter.
            ControlTests.Click(window, buttons[0]);
            window.KeyTextInput("*.tmp");
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { "*.o", "build", "*.tmp" }, model.Entries);

            // Escape drops a new item again.
            ControlTests.Click(window, buttons[0]);
            window.KeyTextInput("x");
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(3, model.Entries.Length);

            var list = editor.GetVisualDescendants().OfType<ListBox>().Single();
            list.SelectedIndex = 1;
            ControlTests.Click(window, buttons[3]);
            Assert.Equal(new[] { "build", "*.o", "*.tmp" }, model.Entries);
            ControlTests.Click(window, buttons[1]);
            Assert.Equal(new[] { "*.o", "*.tmp" }, model.Entries);
        }
    }
}
