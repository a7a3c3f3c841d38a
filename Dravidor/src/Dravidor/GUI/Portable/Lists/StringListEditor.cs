using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Lists
{
    /// <summary>
    /// Edits a list of strings (Array) with Add, Remove and Edit buttons beside it, and Up/Down
    /// while CanReorder is set. An item is edited in place by EditorTemplate, which gets an
    /// IStringEditingContext (ListEditorTemplates' "StringListEditor" is a text box on its Text):
    /// Enter or leaving the editor keeps the text, Escape drops the edit, and an added item that
    /// ends its first edit empty is removed again. Each change gives Array a new array, which a
    /// two-way binding hands back to the model.
    /// </summary>
    public class StringListEditor : UserControl
    {
        public static readonly StyledProperty<string[]> ArrayProperty = AvaloniaProperty.Register<StringListEditor, string[]>(nameof(Array), defaultBindingMode: BindingMode.TwoWay);
        public static readonly StyledProperty<bool> CanReorderProperty = AvaloniaProperty.Register<StringListEditor, bool>(nameof(CanReorder));
        public static readonly StyledProperty<IDataTemplate> EditorTemplateProperty = AvaloniaProperty.Register<StringListEditor, IDataTemplate>(nameof(EditorTemplate));

        readonly ObservableCollection<Entry> _entries = new ObservableCollection<Entry>();
        readonly ListBox _list;
        readonly Button _up, _down;
        bool _updatingArray;

        public StringListEditor()
        {
            _list = new ListBox { ItemsSource = _entries, SelectionMode = Avalonia.Controls.SelectionMode.Multiple, ItemTemplate = new FuncDataTemplate<Entry>((entry, _) => CreateItemView(entry)) };
            _list.DoubleTapped += (s, e) => BeginEdit(_list.SelectedItem as Entry);
            _list.KeyDown += List_KeyDown;
            _up = CreateButton("Arrows/up-blue.png", "Move selection up", () => MoveSelection(-1));
            _down = CreateButton("Arrows/down-blue.png", "Move selection down", () => MoveSelection(1));
            _up.IsVisible = _down.IsVisible = false;
            var buttons = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    CreateButton("Actions/add.png", "Add a new item", AddItem),
                    CreateButton("Actions/delete.png", "Remove selected item(s)", RemoveSelected),
                    CreateButton("Actions/edit.png", "Edit selected item", () => BeginEdit(_list.SelectedItem as Entry)),
                    _up,
                    _down,
                }
            };
            Grid.SetColumn(buttons, 1);
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { _list, buttons } };
        }

        public string[] Array { get => GetValue(ArrayProperty); set => SetValue(ArrayProperty, value); }
        public bool CanReorder { get => GetValue(CanReorderProperty); set => SetValue(CanReorderProperty, value); }
        public IDataTemplate EditorTemplate { get => GetValue(EditorTemplateProperty); set => SetValue(EditorTemplateProperty, value); }

        static Button CreateButton(string icon, string tip, Action onClick)
        {
            var button = new Button
            {
                Margin = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Content = new Image { Width = 16, Height = 16, Source = AppHost.LoadBitmap("avares://DravidorPortableGUI/Icons/16x16/" + icon) },
            };
            ToolTip.SetTip(button, tip);
            button.Click += (s, e) => onClick();
            return button;
        }

        /// <summary>The item's text, or while it is edited, the editor made from EditorTemplate for its context.</summary>
        Control CreateItemView(Entry entry)
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(Entry.Text)), [!IsVisibleProperty] = new Binding(nameof(Entry.Editor)) { Converter = ObjectConverters.IsNull } };
            var editor = new ContentControl
            {
                [!ContentProperty] = new Binding(nameof(Entry.Editor)),
                [!ContentTemplateProperty] = new Binding(nameof(EditorTemplate)) { Source = this },
                [!IsVisibleProperty] = new Binding(nameof(Entry.Editor)) { Converter = ObjectConverters.IsNotNull },
            };
            editor.AddHandler(KeyDownEvent, (s, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    EndEdit(editor.DataContext as Entry, e.Key == Key.Enter);
                    _list.Focus();
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            // Focus may move inside the editor; the edit ends once it has left it.
            editor.LostFocus += (s, e) => Dispatcher.UIThread.Post(() =>
            {
                if (!editor.IsKeyboardFocusWithin)
                    EndEdit(editor.DataContext as Entry, true);
            });
            return new Panel { Children = { text, editor } };
        }

        void BeginEdit(Entry entry)
        {
            if (entry == null || entry.Editor != null)
                return;
            foreach (var other in _entries.Where(e => e.Editor != null).ToList())
                EndEdit(other, true);
            entry.Editor = new EditingContext(this, entry);
        }

        void EndEdit(Entry entry, bool keep)
        {
            var context = entry?.Editor;
            if (context == null)
                return;
            entry.Editor = null;
            if (keep)
                entry.Text = context.Text ?? "";
            bool wasNew = entry.IsNew;
            entry.IsNew = false;
            if (wasNew && (!keep || entry.Text.Length == 0))
                _entries.Remove(entry);
            UpdateArray();
        }

        void AddItem()
        {
            var entry = new Entry { Text = "", IsNew = true };
            _entries.Add(entry);
            _list.SelectedItem = entry;
            BeginEdit(entry);
        }

        void RemoveSelected()
        {
            foreach (var entry in _list.SelectedItems.OfType<Entry>().ToList())
                _entries.Remove(entry);
            UpdateArray();
        }

        void MoveSelection(int delta)
        {
            var entry = _list.SelectedItem as Entry;
            int from = entry == null ? -1 : _entries.IndexOf(entry), to = from + delta;
            if (from < 0 || to < 0 || to >= _entries.Count)
                return;
            _entries.Move(from, to);
            _list.SelectedItem = entry;
            UpdateArray();
        }

        void List_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && !_entries.Any(x => x.Editor != null))
            {
                RemoveSelected();
                e.Handled = true;
            }
        }

        /// <summary>The list as it is now becomes Array; a binding on Array stays in place and receives it.</summary>
        void UpdateArray()
        {
            _updatingArray = true;
            try
            {
                SetCurrentValue(ArrayProperty, _entries.Where(e => !e.IsNew).Select(e => e.Text).ToArray());
            }
            finally
            {
                _updatingArray = false;
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ArrayProperty && !_updatingArray)
            {
                _entries.Clear();
                foreach (var text in Array ?? System.Array.Empty<string>())
                    _entries.Add(new Entry { Text = text });
            }
            else if (change.Property == CanReorderProperty)
                _up.IsVisible = _down.IsVisible = CanReorder;
        }

        /// <summary>One item of the list; Editor is the context of its editor while it is edited.</summary>
        sealed class Entry : NotifyPropertyChangedImpl
        {
            string _Text;
            EditingContext _Editor;

            public string Text { get => _Text; set { _Text = value; OnPropertyChanged(); } }
            public EditingContext Editor { get => _Editor; set { _Editor = value; OnPropertyChanged(); } }
            /// <summary>Added and not yet given a text: not in Array until its first edit keeps one.</summary>
            public bool IsNew;
        }

        /// <summary>The text of an item while it is edited; releasing (or disposing) it ends the edit and keeps the text.</summary>
        sealed class EditingContext : NotifyPropertyChangedImpl, IStringEditingContext
        {
            readonly StringListEditor _Owner;
            readonly Entry _Entry;
            string _Text;

            public EditingContext(StringListEditor owner, Entry entry)
            {
                _Owner = owner;
                _Entry = entry;
                _Text = entry.Text;
            }

            public string Text { get => _Text; set { _Text = value; OnPropertyChanged(); } }

            public void Release()
            {
                if (_Entry.Editor == this)
                    _Owner.EndEdit(_Entry, true);
            }

            public void Dispose() => Release();
        }
    }
}
