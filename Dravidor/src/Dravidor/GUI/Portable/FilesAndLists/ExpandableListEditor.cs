/*
 * A user control that edits a separator-delimited list of strings held in two synced forms: the
 * Text string and the Array of items. OnPropertyChanged mirrors a change to either property into
 * the other, and _OriginalTextUpdateInProgress stops the mirrored write from echoing back. Once
 * IsExpanded becomes true, and afterwards whenever Text or Array changes while expanded, ModelImpl
 * replaces its EditableList with a fresh one built from the current values. That list gets
 * UpdateText, TransformPath and DoCreateCustomItem as callbacks, so item edits flow back into both
 * properties. Click, key, pointer and drop handlers forward to the current EditableList and do
 * nothing while none has been built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.SmartTextEditors;
using Avalonia.Markup.Xaml.Converters;
using static Dravidor.ObjectSystem.Keyboard.PortableKeyCode;

namespace Dravidor.GUI.Portable.FilesAndLists
{
public partial class ExpandableListEditor : Avalonia.Controls.UserControl
{
		/// <summary>
		/// Attached double that inherits down the visual tree and defaults to double.MaxValue; when
		/// it changes on this control, OnPropertyChanged copies it into MaxHeight.
		/// </summary>
		public static readonly Avalonia.AttachedProperty<double> HeightLimitProperty =
        Avalonia.AvaloniaProperty.RegisterAttached<Avalonia.Controls.Control, double>
        ("HeightLimit", typeof(ExpandableListEditor), double.MaxValue, true, Avalonia.Data.BindingMode.OneWay);

    public static void SetHeightLimit(Avalonia.AvaloniaObject element, double value)
    {
        element.SetValue(HeightLimitProperty, value);
    }

    public static double GetHeightLimit(Avalonia.AvaloniaObject element)
    {
        return element.GetValue(HeightLimitProperty);
    }

	/// <summary>
	/// Returns its argument unchanged; it is applied to every read of Array before the value is
	/// compared or handed to a new EditableList.
	/// </summary>
	private static string[] Unwrap(string[] a)
		{
			return a;
		}
	/// <summary>
	/// Raised only from the Text and Array branches of OnPropertyChanged, after the other property
	/// is synced. Edits that arrive through UpdateText do not raise it, because the guard flag
	/// makes those branches skip.
	/// </summary>
	public event EventHandler TextChanged;

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string InitialDirectory
    {
        get => GetValue(InitialDirectoryProperty);
        set => SetValue(InitialDirectoryProperty, value);
    }

    public string[] Array
    {
        get => GetValue(ArrayProperty);
        set => SetValue(ArrayProperty, value);
    }

    public string FSAccessorKey
    {
        get => GetValue(FSAccessorKeyProperty);
        set => SetValue(FSAccessorKeyProperty, value);
    }

    public Avalonia.Layout.VerticalAlignment VerticalTextBoxAlignment
    {
        get => GetValue(VerticalTextBoxAlignmentProperty);
        set => SetValue(VerticalTextBoxAlignmentProperty, value);
    }

    public AutoPathTransformationTypes AllowedPathTransformations
    {
        get => GetValue(AllowedPathTransformationsProperty);
        set => SetValue(AllowedPathTransformationsProperty, value);
    }

    public bool? EnableCompletionPopups
    {
        get => GetValue(EnableCompletionPopupsProperty);
        set => SetValue(EnableCompletionPopupsProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public bool ShowReorderingButtons
    {
        get => GetValue(ShowReorderingButtonsProperty);
        set => SetValue(ShowReorderingButtonsProperty, value);
    }

    public string PathTransformerKey
    {
        get => GetValue(PathTransformerKeyProperty);
        set => SetValue(PathTransformerKeyProperty, value);
    }

    public static readonly StyledProperty<string> TextProperty = PropertyRegistrar<string>.RegisterAffectingProperty<ExpandableListEditor>("Text", null, HighlightFlags.Underline);

    public static readonly StyledProperty<string> InitialDirectoryProperty = PropertyRegistrar<string>.RegisterAffectingProperty<ExpandableListEditor>("InitialDirectory", null, HighlightFlags.None);

    public static readonly StyledProperty<string[]> ArrayProperty = PropertyRegistrar<string[]>.RegisterAffectingProperty<ExpandableListEditor>("Array", null, HighlightFlags.Underline);

    public static readonly StyledProperty<string> FSAccessorKeyProperty = PropertyRegistrar<string>.RegisterAffectingProperty<ExpandableListEditor>("FSAccessorKey", DefaultIdentifiers.FileSystemAccessorId, HighlightFlags.None);

    public static readonly StyledProperty<Avalonia.Layout.VerticalAlignment> VerticalTextBoxAlignmentProperty = PropertyRegistrar<Avalonia.Layout.VerticalAlignment>.RegisterAffectingProperty<ExpandableListEditor>("VerticalTextBoxAlignment", Avalonia.Layout.VerticalAlignment.Center, HighlightFlags.None);

    public static readonly StyledProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = PropertyRegistrar<AutoPathTransformationTypes>.RegisterAffectingProperty<ExpandableListEditor>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, HighlightFlags.None);

    public static readonly StyledProperty<bool?> EnableCompletionPopupsProperty = PropertyRegistrar<bool?>.RegisterAffectingProperty<ExpandableListEditor>("EnableCompletionPopups", default(bool?), HighlightFlags.None);

    public static readonly StyledProperty<bool> IsExpandedProperty = PropertyRegistrar<bool>.RegisterAffectingProperty<ExpandableListEditor>("IsExpanded", false, HighlightFlags.None);

    public static readonly StyledProperty<bool> ShowReorderingButtonsProperty = PropertyRegistrar<bool>.RegisterAffectingProperty<ExpandableListEditor>("ShowReorderingButtons", true, HighlightFlags.None);

    public static readonly StyledProperty<string> PathTransformerKeyProperty = PropertyRegistrar<string>.RegisterAffectingProperty<ExpandableListEditor>("PathTransformerKey", DefaultIdentifiers.PathTransformerId, HighlightFlags.None);

    /// <summary>
    /// Character used to split Text and to join Array, so "a;b" and ["a","b"] describe the same
    /// list under the default ';'.
    /// </summary>
    public static readonly StyledProperty<char> SeparatorProperty = PropertyRegistrar<char>.RegisterAffectingProperty<ExpandableListEditor>("Separator", ';', HighlightFlags.None);
	
	/// <summary>
	/// Created in the constructor and never replaced; only its ListEditingModel changes.
	/// </summary>
	public ModelImpl Model { get; }

    /// <summary>
    /// Passed to CreateCustomItem handlers with the item text and the requesting list; a handler
    /// returns its item by setting CreatedItem.
    /// </summary>
    public class CreateCustomItemEventArgs : EventArgs
    {
        public string String;
        public EditableList.Item.CustomListItem CreatedItem;
        public EditableList ListContext;
    }

    public event EventHandler<CreateCustomItemEventArgs> CreateCustomItem;

    public IDataTemplate CustomItemTemplate { get; set; }

    /// <summary>
    /// Holds the EditableList the view works on. Each rebuild replaces it wholesale and raises
    /// PropertyChanged so that bindings switch to the new instance.
    /// </summary>
    public class ModelImpl : NotifyPropertyChangedImpl
    {
        private readonly ExpandableListEditor _Owner;
        private EditableList _ListEditingModel;

        public EditableList ListEditingModel
        {
            get => _ListEditingModel;
            private set
            {
                _ListEditingModel = value;
                OnPropertyChanged(nameof(ListEditingModel));
            }
        }

        public ModelImpl(ExpandableListEditor owner)
        {
            _Owner = owner;
        }

        public void OnExpanded()
        {
            // Builds from Array rather than Text; a Text change has already been mirrored into
            // Array, so both paths see the same items.
            ListEditingModel = new EditableList(Unwrap(_Owner.Array), _Owner.Type, _Owner.Separator,
                _Owner.UpdateText,
                _Owner.TransformPath,
                _Owner.DoCreateCustomItem);
        }

        public void RebuildFromText(string text)
        {
            // Null or empty text becomes an empty array here, whereas the Text handler stores null
            // in Array for the same input.
            ListEditingModel = new EditableList(string.IsNullOrEmpty(text) ? new string[0] : text.Split(_Owner.Separator), _Owner.Type, _Owner.Separator,
                _Owner.UpdateText,
                _Owner.TransformPath,
                _Owner.DoCreateCustomItem);
        }

        public void RebuildFromArray(string[] arr)
        {
            ListEditingModel = new EditableList(arr, _Owner.Type, _Owner.Separator,
                _Owner.UpdateText,
                _Owner.TransformPath,
                _Owner.DoCreateCustomItem);
        }
    }

    /// <summary>
    /// Returns null when no handler is attached or when the handler leaves CreatedItem unset.
    /// </summary>
    EditableList.Item.CustomListItem DoCreateCustomItem(string text, EditableList listContext)
    {
        var args = new CreateCustomItemEventArgs { String = text, ListContext = listContext };
        CreateCustomItem?.Invoke(this, args);
        return args.CreatedItem;
    }

    /// <summary>
    /// Plain CLR property read only when an EditableList is built, so changing it takes effect on
    /// the next rebuild.
    /// </summary>
    public ListType Type { get; set; }

    public char Separator
    {
        get => GetValue(SeparatorProperty);
        set => SetValue(SeparatorProperty, value);
    }

    /// <summary>
    /// Any value other than a string array, including null, yields null, which the Array branch
    /// then ignores.
    /// </summary>
    string[] ExtractStringArray(object value)
    {
        if (value is string[] arr)
            return arr;
        return null;
    }

    public ExpandableListEditor()
    {
        Model = new ModelImpl(this);
        InitializeComponent();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsExpandedProperty)
        {
            // Only the change to true builds a list; collapsing keeps the existing EditableList.
            if ((change.NewValue is bool) && ((bool)change.NewValue))
                Model.OnExpanded();
        }
        else if (change.Property == TextProperty)
        {
            // A null Text is treated as "", so setting Text to null clears Array rather than being
            // skipped.
            var newValue = ((change.NewValue ?? "")) as string;
            if (newValue != null && !_OriginalTextUpdateInProgress)
            {
                // The rebuild runs before the guard is set, so the new list reflects newValue even
                // though the Array write below is suppressed from echoing.
                if (IsExpanded)
                    Model.RebuildFromText(newValue);
                try
                {
                    _OriginalTextUpdateInProgress = true;
                    // Example with ';': "a;b" gives ["a","b"] and "" gives null. Writing Array
                    // re-enters OnPropertyChanged, but the guard makes the Array branch skip, so
                    // Text is not rewritten.
                    var arr = string.IsNullOrEmpty(newValue) ? null : newValue.Split(Separator);
                    if (!ArraysEqual(Unwrap(Array), arr))
                        Array = arr;
                    TextChanged?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    _OriginalTextUpdateInProgress = false;
                }
            }
        }
        else if (change.Property == ArrayProperty)
        {
            // A null Array is ignored entirely: Text keeps its old value and TextChanged is not
            // raised.
            var convertedArr = ExtractStringArray(change.NewValue);
            if (convertedArr != null && !_OriginalTextUpdateInProgress)
            {
                if (IsExpanded)
                    Model.RebuildFromArray(convertedArr);
                try
                {
                    _OriginalTextUpdateInProgress = true;
                    // ["a","b"] joins to "a;b"; an empty array joins to "", which then clears
                    // Text.
                    var text = string.Join(new string(Separator, 1), convertedArr);
                    if (Text != text)
                        Text = text;
                    TextChanged?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    _OriginalTextUpdateInProgress = false;
                }
            }
        }
        else if (change.Property == HeightLimitProperty)
        {
            if (change.NewValue is double heightLimit)
                MaxHeight = heightLimit;
        }
    }

    /// <summary>
    /// Looks up the transformer and the accessor as resources by their configured keys. Without a
    /// transformer the path is returned as given; otherwise RebasePath may rewrite args.Id, and
    /// that value is returned. Resolver is null when the accessor key finds no IPathAccessor.
    /// </summary>
    string TransformPath(string path, bool isDir)
    {
        var transformer = AvaloniaExtensions.FindResource(this, PathTransformerKey) as IPathTransformer;
        var args = new CompletionEventArgs
        {
            Resolver = AvaloniaExtensions.FindResource(this, FSAccessorKey) as IPathAccessor,
            Target = isDir ? ToggleState.IdentifyingListItemFolder : ToggleState.IdentifyingListItemFile,
            Id = path
        };
        if (transformer != null)
            transformer.RebasePath(args);
        return args.Id;
    }

    /// <summary>
    /// Compares two arrays element by element with ordinal string equality. Two nulls are equal,
    /// but null and an empty array are not, so an empty list passed to UpdateText still replaces a
    /// null Array.
    /// </summary>
    static bool ArraysEqual(string[] first, string[] second)
    {
        if (first == null && second == null)
            return true;
        if (first == null || second == null)
            return false;
        if (first.Length != second.Length)
            return false;
        for (int i = 0; i < second.Length; i++)
            if (first[i] != second[i])
                return false;
        return true;
    }

    /// <summary>
    /// Set while this control writes Text or Array itself, so the property-change branches skip and
    /// the two properties do not keep rewriting each other.
    /// </summary>
    bool _OriginalTextUpdateInProgress;

    /// <summary>
    /// Callback the EditableList uses to push its items back. Both properties are written under the
    /// guard, so the list is not rebuilt from its own output. Null or empty input gives "" for
    /// Text, while Array receives arr as passed.
    /// </summary>
    void UpdateText(string[] arr)
    {
        try
        {
            _OriginalTextUpdateInProgress = true;
            string text;
            if (arr == null || arr.Length == 0)
                text = "";
            else
                text = string.Join(new string(Separator, 1), arr);
            if (Text != text)
                Text = text;
            if (!ArraysEqual(Unwrap(Array), arr))
                Array = arr;
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so that an exception during either write cannot leave syncing
            // switched off.
            _OriginalTextUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Null until the control is first expanded or rebuilt while expanded, which is why every
    /// handler uses ?. on it.
    /// </summary>
    EditableList List => Model.ListEditingModel;

    /// <summary>
    /// Pointer position relative to the list at the last left press; list_MouseMove measures drag
    /// distance from it.
    /// </summary>
    Avalonia.Point _MouseDownPos;


    void Add_Click(object sender, RoutedEventArgs e)
    {
        List?.BeginAdd();
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        List?.RemoveSelected();
    }

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        List?.EditSelection();
    }

    void Up_Click(object sender, RoutedEventArgs e)
    {
        List?.MoveSelection(true);
    }

    void Down_Click(object sender, RoutedEventArgs e)
    {
        List?.MoveSelection(false);
    }
    void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passes the full current selection together with the items just removed from it.
        List?.UpdateSelectedItems(list.SelectedItems, e.RemovedItems);
    }

    /// <summary>
    /// A double tap starts editing the selected item, if there is one.
    /// </summary>
    private void list_MouseDoubleClick(object sender, TappedEventArgs e)
    {
        var box = sender as ListBox;
        if (box != null)
            if (box.SelectedItem is EditableList.Item item)
                item.BeginEditing();
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            if ((sender as TextBox)?.DataContext is EditableList.Item item)
                item.IsEditing = false;
        }
    }

    void list_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Delete)
            List?.RemoveSelected();
    }
    void list_MouseMove(object sender, PointerEventArgs e)
    {
        // A drag starts only with the left button held, at least one item selected and a move of
        // more than 5 pixels. The squared distance is compared with 25, so (0,0) to (3,4) gives 25
        // and does not start, while (3,5) gives 34 and does. DoTheDragging must also return false;
        // with no list, null == false is false and nothing starts.
        if (AvaloniaExtensions.IsLeftButtonPressed(e, this))
        {
            var box = sender as ListBox;
            if (box != null)
                if ((box.SelectedItems.Count > 0) && (UiHelpers.DistanceSquared(_MouseDownPos, e.GetPosition(list)) > 25))
                    if (List?.DoTheDragging() == false)
                        DragDropHelper.StartDrag(box, e, "", DragDropEffects.Move, null);
        }
    }

    /// <summary>
    /// Tests only the vertical coordinate, which is relative to the item container, so any X
    /// position within the row counts.
    /// </summary>
    static bool IsMouseOverTarget(Visual targetVisual, Avalonia.Point position)
    {
        var pos = position.Y;
        return pos >= 0 && pos < targetVisual.Bounds.Height;
    }

    /// <summary>
    /// Returns the index of the first realized item container whose height span contains the drop
    /// point. Containers not yet generated are skipped, and null means the point is over no item.
    /// </summary>
    int? IndexFromPoint(DragEventArgs e)
    {
        for (int i = 0; i < list.Items.Count; i++)
        {
            var container = list.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
            if (container != null)
            {
                var position = e.GetPosition(container);
                if (IsMouseOverTarget(container, position))
                    return i;
            }
        }
        return null;
    }

    void list_Drop(object sender, DragEventArgs e)
    {
        // Handles only drags whose data is this list control, so drops from other sources are
        // ignored.
        if (DragDropHelper.GetDragData(e) == (object)list)
        {
            var target = IndexFromPoint(e);
            // A drop below the last item, or on a gap between containers, appends at the end: with
            // 3 items the target becomes 3.
            if (target == null)
                target = list.Items.Count;
            List?.InsertAt(list.SelectedItems, target.Value);
        }
    }

    void list_MouseDown(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (AvaloniaExtensions.IsLeftButtonPressed(e, this))
            _MouseDownPos = e.GetPosition(list);
    }

    /// <summary>
    /// Marks Enter as handled so it goes no further, then ends editing of the item the box is bound
    /// to.
    /// </summary>
    private void txtMain_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            if ((sender as Control)?.DataContext is EditableList.Item item)
                item.IsEditing = false;
        }
    }

    /// <summary>
    /// Same Enter handling for editors that raise the portable preview-key event rather than a
    /// TextBox key event.
    /// </summary>
    void Selector_PreviewEditKeyDown(object sender, PreviewKeyEventArgs e)
    {
        if (e.Key == PortableKeyCode.Enter)
        {
            e.Handled = true;
            if ((sender as Control)?.DataContext is EditableList.Item item)
                item.IsEditing = false;
        }
    }

    /// <summary>
    /// Handlers are attached on load and detached on unload, so recycled edit boxes do not
    /// accumulate duplicate subscriptions.
    /// </summary>
    private void EditTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox != null)
        {
            textBox.KeyDown += TextBox_KeyDown;
            KeyEventHooks.AddPreviewKeyDownHandler(textBox, txtMain_PreviewKeyDown);
        }
    }

    private void EditTextBox_Unloaded(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox != null)
        {
            textBox.KeyDown -= TextBox_KeyDown;
            KeyEventHooks.RemovePreviewKeyDownHandler(textBox, txtMain_PreviewKeyDown);
        }
    }


    void RuleBasedContentPresenter_SelectManualTemplate(object sender, SelectManualTemplateEventArgs e)
    {
        // Data that is a ManualTemplateItem uses CustomItemTemplate when one is set; otherwise the
        // presenter's own choice stands.
        if (e.DataContext is ManualTemplateItem && (CustomItemTemplate != null))
            e.SelectedTemplate = CustomItemTemplate;
    }
}
}
