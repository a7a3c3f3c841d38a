/*
 * A label control that swaps its displayed content for an edit box built from the
 * "EditBoxTemplate" resource, tracking edit state in a nested notifying controller. Editing starts
 * from a double click, an optional single click, typing, or Ctrl with V or Insert on the enclosing
 * ListBoxItem or HyperGridBoxItem, normally only when that item is selected. EndEdit finishes an
 * edit, triggered by the edit box's key, focus and suggestion handlers. It may commit the text to
 * Text, raises EditCompleted, then moves focus within the surrounding ListBox or HyperListBox. A
 * focus request made before the edit box has loaded is stored and replayed when it loads.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Dravidor.Core.Text;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using GotFocusEventArgs = Avalonia.Input.GotFocusEventArgs;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public partial class EditableLabel : UserControl
	{
		public bool SuppressListBoxItemFocusRectangle { get; set; } = true;

		/// <summary>
		/// When true, a suggestion committed with a '\n' key character ends the edit and commits
		/// it.
		/// </summary>
		public bool CompleteEditOnSuggestionCommits { get; set; } = true;

		/// <summary>
		/// When true, Enter and suggestion-Enter commits set an index delta of 1, so focus moves to
		/// the next list item.
		/// </summary>
		public bool GoToNextItemWhenCommittingWithEnter   { get; set; } = true;
		/// <summary>
		/// Controls whether typing, or Ctrl with V or Insert, on the parent item starts an edit;
		/// text input is only marked handled when this is true.
		/// </summary>
		public bool StartEditingOnKeyboardEvents   { get; set; } = true;

		/// <summary>
		/// Its PropertyChanged drives the content swap in Controller_PropertyChanged and the
		/// optional immediate write-back of EditText.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public EditableLabel()
		{
			InitializeComponent();
			Loaded += EditableLabel_Loaded;
			Unloaded += EditableLabel_Unloaded;
			Controller.PropertyChanged += Controller_PropertyChanged;
		}

		private void Controller_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// The first IsEditing change captures the original Content as the label and builds the
			// edit box once; both are cached so later swaps reuse the same instances.
			if (e.PropertyName == nameof(Controller.IsEditing))
			{
				if (_Label == null)
					_Label = Content;
				if (_Edit == null)
				{
					// The cast throws if the resource is not a ControlTemplate, and the explicit
					// check throws if it is null.
					var template = (ControlTemplate)this.FindResource("EditBoxTemplate");
					if (template == null)
						throw new Exception("Missing edit box template");
					_Edit = template.Build(this)?.Result;
				}

				Content = Controller.IsEditing ? _Edit : _Label;
			}
			else if (e.PropertyName == nameof(Controller.EditText))
			{
				// With UpdateSourceImmediately, every EditText change is pushed into Text; the
				// comparison skips writes that would not change it.
				if (UpdateSourceImmediately && Text != Controller.EditText)
					SetCurrentValue(TextProperty, Controller.EditText);
			}
		}

		/// <summary>
		/// Two-way by default, so committed edits flow back to a bound source.
		/// </summary>
		public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<EditableLabel, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

		public static readonly StyledProperty<string> AlternateLabelTextProperty = AvaloniaProperty.Register<EditableLabel, string>(nameof(AlternateLabelText));

		public static readonly StyledProperty<ConditionalDataTemplateCollection> SuggestionTemplatesProperty = AvaloniaProperty.Register<EditableLabel, ConditionalDataTemplateCollection>(nameof(SuggestionTemplates));

		public static readonly StyledProperty<string> CompletionProviderKeyProperty = AvaloniaProperty.Register<EditableLabel, string>(nameof(CompletionProviderKey), DefaultIdentifiers.CompletionProviderId);

		public static readonly StyledProperty<bool> IsEditableProperty = AvaloniaProperty.Register<EditableLabel, bool>(nameof(IsEditable), true);

		public static readonly StyledProperty<FontStyle> LabelFontStyleProperty = AvaloniaProperty.Register<EditableLabel, FontStyle>(nameof(LabelFontStyle));

		public static readonly StyledProperty<FontWeight> LabelFontWeightProperty = AvaloniaProperty.Register<EditableLabel, FontWeight>(nameof(LabelFontWeight), FontWeight.Normal);

		public static readonly StyledProperty<ColoredTextBlockCollection?> ColoredBlocksProperty = AvaloniaProperty.Register<EditableLabel, ColoredTextBlockCollection?>(nameof(ColoredBlocks));

		public static readonly StyledProperty<TextDecorationCollection?> LabelDecorationsProperty = AvaloniaProperty.Register<EditableLabel, TextDecorationCollection?>(nameof(LabelDecorations));

		public static readonly StyledProperty<bool> IsSingleClickEditableProperty = AvaloniaProperty.Register<EditableLabel, bool>(nameof(IsSingleClickEditable));

		/// <summary>
		/// Two-way so that resetting it to false after starting an edit is visible to a bound
		/// source.
		/// </summary>
		public static readonly StyledProperty<bool> EditOnLoadProperty = AvaloniaProperty.Register<EditableLabel, bool>(nameof(EditOnLoad), defaultBindingMode: BindingMode.TwoWay);

		public static readonly StyledProperty<object> LabelForegroundProperty = AvaloniaProperty.Register<EditableLabel, object>(nameof(LabelForeground));

		public bool UpdateSourceImmediately { get; set; }

		/// <summary>
		/// _Label holds the original Content and _Edit the template-built edit content; each is set
		/// once, on the first IsEditing change.
		/// </summary>
		object _Label, _Edit;
		/// <summary>
		/// Null means EnableCompletionPopups was never set, in which case edit boxes keep their own
		/// setting.
		/// </summary>
		bool? _EnableCompletionPopups;
		/// <summary>
		/// Set by EditBox_Loaded and cleared by EditBox_Unloaded; BeginEdit focuses it directly
		/// only while it is loaded.
		/// </summary>
		SmartTextBox _EditBox;
		Control? _ParentItem;
		/// <summary>
		/// Updated only by KeyDown and KeyUp events that reach the parent item.
		/// </summary>
		bool _IsCtrlDown;

		private void TextBlock_MouseDown(object sender, PointerPressedEventArgs e)
		{
			if(!IsEnabled)
				return;
			// A double click always attempts an edit. A single click does so only when
			// IsSingleClickEditable is set, and the edit is deferred to Background priority so
			// selection changes from the same click happen first.
			if (e.ClickCount == 2)
			{
				BeginEdit(null, TextAlignment.Right);
				e.Handled = true;
			}
			else if (e.ClickCount == 1 && IsSingleClickEditable)
				new AvaloniaDispatcher().Async(BeginDelayedEdit, DispatcherPriorityValue.Background);
		}

		void BeginDelayedEdit()
		{
			BeginEdit(null, TextAlignment.Right);
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			// The label prefers AlternateLabelText; with AlternateLabelText null and Text "abc",
			// LabelText becomes "abc".
			if (change.Property == TextProperty || change.Property == AlternateLabelTextProperty)
				Controller.LabelText = AlternateLabelText ?? Text;
			else if (IsLoaded && change.Property == EditOnLoadProperty && change.NewValue is bool v && v)
			{
				BeginEdit(null, TextAlignment.Right, true);
				SetCurrentValue(EditOnLoadProperty, false);
			}
			else if (change.Property == TemplatedControl.ForegroundProperty || change.Property == LabelForegroundProperty)
				ApplyForeground();
		}

		private void ApplyForeground()
		{
			// An enum value is resolved to a brush through the host's themes. Non-enum values, or
			// a missing host, theme or brush, fall back to Foreground.
			if (LabelForeground is Enum brushName)
			{
				var host = AppHost.FindHost(this, false);
				var brush = host?.Themes?.GetBrush2(brushName);
				if(brush != null)
				{
					Controller.LabelForeground = brush;
					return;
				}
			}
			Controller.LabelForeground = Foreground;
		}

		private void EditableLabel_Loaded(object? sender, RoutedEventArgs e)
		{
			// Both Loaded and OnAttachedToVisualTree run this; SetParentItem ignores the same
			// item, so handlers are not subscribed twice.
			ProcessAttachedToVisualTree();
			if (EditOnLoad)
			{
				BeginEdit(null, TextAlignment.Right, true);
				SetCurrentValue(EditOnLoadProperty, false);
			}
		}

		private void EditableLabel_Unloaded(object? sender, RoutedEventArgs e)
		{
			// Detaches the key and text handlers from the parent item.
			SetParentItem(null);
		}

		protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			ProcessAttachedToVisualTree();
		}

		/// <summary>
		/// Unsubscribes from the old item before subscribing to the new one, so at most one item
		/// carries these handlers.
		/// </summary>
		void SetParentItem(Control? newParentItem)
		{
			if (_ParentItem == newParentItem)
				return;
			if (_ParentItem != null)
			{
				_ParentItem.TextInput -= _ParentItem_TextInput;
				_ParentItem.KeyDown -= _ParentItem_KeyDown;
				_ParentItem.KeyUp -= _ParentItem_KeyUp;
			}

			_ParentItem = newParentItem;
			if (_ParentItem != null)
			{
				_ParentItem.TextInput += _ParentItem_TextInput;
				_ParentItem.KeyDown += _ParentItem_KeyDown;
				_ParentItem.KeyUp += _ParentItem_KeyUp;
			}
		}

		private void ProcessAttachedToVisualTree()
		{
			ApplyForeground();
			// The nearest ListBoxItem or HyperGridBoxItem ancestor wins; if there is none, the
			// previous parent item is kept.
			foreach (var p in UiHelpers.GetVisualAncestors(this).OfType<Control>())
			{
				if (p is ListBoxItem || p is HyperGridBoxItem)
				{
					SetParentItem(p);
					return;
				}
			}
		}

		private void _ParentItem_KeyUp(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
				_IsCtrlDown = false;
		}

		public event EventHandler<DeleteRequestedEventArgs>? DeleteRequested;

		private void _ParentItem_KeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
				_IsCtrlDown = true;
			// Ctrl with V or Insert starts an edit with the clipboard text; a null result makes
			// BeginEdit fall back to Text.
			if (e.Key == Key.V || e.Key == Key.Insert)
			{
				if (_IsCtrlDown && StartEditingOnKeyboardEvents)
				{
					BeginEdit(ControlClipboard.FromObject(this)?.Text);
					e.Handled = true;
				}
			}

			// Delete outside editing raises DeleteRequested; the key event is marked handled only
			// if a subscriber set Handled.
			if (e.Key == Key.Delete && !Controller.IsEditing)
			{
				var eaa = new DeleteRequestedEventArgs();
				DeleteRequested?.Invoke(this, eaa);
				if (eaa.Handled)
					e.Handled = true;
			}
		}

		private void _ParentItem_TextInput(object? sender, TextInputEventArgs e)
		{
			// A carriage return is ignored, so Enter on the item does not start an edit containing
			// "\r".
			if (e.Text == "\r")
				return;
			if (!IsLoaded)
				return;
			if(StartEditingOnKeyboardEvents)
			{
				e.Handled = true;
				// The typed text replaces the value: typing "x" starts editing with "x", not Text
				// plus "x".
				BeginEdit(e.Text);
			}
		}

		private void BeginEdit(string? value, TextAlignment priority = TextAlignment.Center, bool suppressSelectionCheck = false)
		{
			// Without a selected parent item, only callers passing suppressSelectionCheck (the
			// EditOnLoad paths) can start an edit.
			if ((!IsEffectivelySelected() && !suppressSelectionCheck) || !IsEnabled || !IsEditable)
				return;
			// EditText is set before IsEditing; with UpdateSourceImmediately this already writes
			// the starting value, such as typed text, to Text.
			Controller.EditText = (value ?? Text);
			Controller.IsEditing = true;

			// Setting IsEditing swaps in the edit box, which may load later, so the focus priority
			// is stored and replayed in EditBox_Loaded.
			if (_EditBox is { IsLoaded: true } edit)
			{
				edit.FocusOnEditBox(priority);
			}
			else
				_PendingFocusAction = priority;
		}

		private bool IsEffectivelySelected()
		{
			if (_ParentItem is ListBoxItem lbi)
				return lbi.IsSelected;
			else if (_ParentItem is HyperGridBoxItem hgbi)
				return hgbi.IsSelected;
			return false;
		}

		void EndEdit(EditEndTrigger trigger, bool commitValue)
		{
			// Makes repeated ends no-ops, such as LostFocus arriving after Enter has already ended
			// the edit.
			if (!Controller.IsEditing)
				return;
			Controller.IsEditing = false;

			var eea = new EditCompletedEventArgs { Trigger = trigger };

			// Down maps to +1 and Up to -1; Escape, LostFocus and any trigger without a mapping
			// leave the delta at 0.
			if (trigger == EditEndTrigger.DownKey)
				eea.ListBoxIndexDelta = 1;
			else if (trigger == EditEndTrigger.UpKey)
				eea.ListBoxIndexDelta = -1;
			else if (trigger == EditEndTrigger.EnterKey || trigger == EditEndTrigger.SuggestionEnter)
			{
				if (GoToNextItemWhenCommittingWithEnter)
					eea.ListBoxIndexDelta = 1;
			}

			// FinalTextIfCommitting stays null unless a commit actually changes Text.
			if (commitValue && Text != Controller.EditText)
				SetCurrentValue(TextProperty, eea.FinalTextIfCommitting = Controller.EditText);

			EditCompleted?.Invoke(this, eea);

			// EditCompleted handlers can set SuppressListBoxUpdate or change ListBoxIndexDelta
			// before this runs.
			if (!eea.SuppressListBoxUpdate)
			{
				if (UiHelpers.FindVisualAncestor<ListBox>(_ParentItem) is ListBox lb)
				{
					// The index is clamped to the list: with 5 items, SelectedIndex 4 and delta 1
					// gives 5, clamped to 4.
					int index = lb.SelectedIndex + eea.ListBoxIndexDelta;
					if (index < 0)
						index = 0;
					else if (index >= lb.Items.Count)
						index = lb.Items.Count - 1;
					// Forces a layout pass so the container for the target index exists before it
					// is looked up.
					lb.UpdateLayout();
					(lb.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
				}
				else if (UiHelpers.FindVisualAncestor<HyperListBox>(_ParentItem) is HyperListBox hlb)
				{
					// HyperListBox applies the delta itself rather than using a computed index.
					hlb.MoveSelection(eea.ListBoxIndexDelta);
					hlb.FocusProgrammatically();
				}
			}
		}

		public event EventHandler<EditCompletedEventArgs>? EditCompleted;

		/// <summary>
		/// Every setter raises PropertyChanged even when the value is unchanged, so setting
		/// IsEditing again reruns the content swap.
		/// </summary>
		public class ControllerImpl : System.ComponentModel.INotifyPropertyChanged
		{
			bool _IsEditing;
			string _EditText;
			string _LabelText;
			IBrush _LabelForeground;

			public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}

			public bool IsEditing
			{
				get => _IsEditing;
				set
				{
					_IsEditing = value;
					OnPropertyChanged(nameof(IsEditing));
				}
			}

			public string EditText
			{
				get => _EditText;
				set
				{
					_EditText = value;
					OnPropertyChanged(nameof(EditText));
				}
			}

			public string LabelText
			{
				get => _LabelText;
				set
				{
					_LabelText = value;
					OnPropertyChanged(nameof(LabelText));
				}
			}

			public IBrush LabelForeground
			{
				get => _LabelForeground;
				set
				{
					_LabelForeground = value;
					OnPropertyChanged(nameof(LabelForeground));
				}
			}
		}

		/// <summary>
		/// Lets EditCompleted handlers read the trigger and committed text, and change or suppress
		/// the focus move.
		/// </summary>
		public class EditCompletedEventArgs : EventArgs
		{
			public int ListBoxIndexDelta;
			public string? FinalTextIfCommitting;
			public bool SuppressListBoxUpdate;
			public EditEndTrigger Trigger;
		}
		
		public class DeleteRequestedEventArgs : EventArgs
		{
			public bool Handled { get; set; }
		}

		private void EditBox_LostFocus(object? sender, RoutedEventArgs e)
		{
			// A lost focus commits only if the newly focused element is inside the same ListBox or
			// HyperListBox as the parent item; otherwise the edit is discarded. Without a parent
			// item it never commits.
			bool focusStaysInsideList = false;
			if (_ParentItem != null)
			{
				var parent = UiHelpers.GetVisualAncestors(_ParentItem).FirstOrDefault(v => v is ListBox || v is HyperListBox);
				var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
				if (UiHelpers.GetVisualAncestors(focused).FirstOrDefault(v => v is ListBox || v is HyperListBox) == parent)
					focusStaysInsideList = true;
			}
			EndEdit(EditEndTrigger.LostFocus, focusStaysInsideList);
		}


		public enum EditEndTrigger
		{
			Unknown,
			LostFocus,
			UpKey,
			DownKey,
			EnterKey,
			EscapeKey,
			SuggestionEnter,
			SuggestionOther
		}

		/// <summary>
		/// Enter, Up and Down commit, Up and Down also moving focus by one item; Escape discards.
		/// Other keys pass through unhandled.
		/// </summary>
		private void EditBox_PreviewKeyDown(object? sender, PreviewKeyEventArgs e)
		{
			switch (e.Key)
			{
				case PortableKeyCode.Enter:
					EndEdit(EditEndTrigger.EnterKey, true);
					e.Handled = true;
					break;
				case PortableKeyCode.Escape:
					EndEdit(EditEndTrigger.EscapeKey, false);
					e.Handled = true;
					break;
				case PortableKeyCode.Up:
					EndEdit(EditEndTrigger.UpKey, true);
					e.Handled = true;
					break;
				case PortableKeyCode.Down:
					EndEdit(EditEndTrigger.DownKey, true);
					e.Handled = true;
					break;
			}
		}

		private void EditBox_SuggestionCommitted(object? sender, SuggestionCommittedEventArgs e)
		{
			// Only a suggestion committed with a '\n' key character ends the edit.
			if (CompleteEditOnSuggestionCommits && Controller.IsEditing && e.KeyCharacter == '\n')
				EndEdit(EditEndTrigger.SuggestionEnter, true);
		}

		private void EditBox_Unloaded(object? sender, RoutedEventArgs e)
		{
			// Clears only when the same instance unloads, so a stale box cannot clear a newer one.
			if (_EditBox == sender) 
				_EditBox = null;
		}

		TextAlignment? _PendingFocusAction;

		private void EditBox_Loaded(object? sender, RoutedEventArgs e)
		{
			// A reload of the current box returns early, so it does not re-apply settings or the
			// pending focus.
			if (_EditBox == sender)
				return;
			_EditBox = (SmartTextBox)sender;
			if(_EnableCompletionPopups.HasValue)
				_EditBox.EnableCompletionPopups = _EnableCompletionPopups.Value;
			// Replays a focus request made by BeginEdit before this box had loaded, then clears
			// it.
			if (_PendingFocusAction is TextAlignment priority)
			{
				_EditBox.FocusOnEditBox(priority);
				_PendingFocusAction = null;
			}
		}

		public string Text
		{
			get { return GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public string AlternateLabelText
		{
			get { return GetValue(AlternateLabelTextProperty); }
			set { SetValue(AlternateLabelTextProperty, value); }
		}

		public ConditionalDataTemplateCollection SuggestionTemplates
		{
			get { return GetValue(SuggestionTemplatesProperty); }
			set { SetValue(SuggestionTemplatesProperty, value); }
		}

		public string CompletionProviderKey
		{
			get { return GetValue(CompletionProviderKeyProperty); }
			set { SetValue(CompletionProviderKeyProperty, value); }
		}

		public bool IsEditable
		{
			get { return GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}

		public FontStyle LabelFontStyle
		{
			get { return GetValue(LabelFontStyleProperty); }
			set { SetValue(LabelFontStyleProperty, value); }
		}

		public FontWeight LabelFontWeight
		{
			get { return GetValue(LabelFontWeightProperty); }
			set { SetValue(LabelFontWeightProperty, value); }
		}

		public ColoredTextBlockCollection? ColoredBlocks
		{
			get { return GetValue(ColoredBlocksProperty); }
			set { SetValue(ColoredBlocksProperty, value); }
		}

		public TextDecorationCollection LabelDecorations
		{
			get { return GetValue(LabelDecorationsProperty); }
			set { SetValue(LabelDecorationsProperty, value); }
		}

		public bool IsSingleClickEditable
		{
			get { return GetValue(IsSingleClickEditableProperty); }
			set { SetValue(IsSingleClickEditableProperty, value); }
		}

		public bool EditOnLoad
		{
			get { return GetValue(EditOnLoadProperty); }
			set { SetValue(EditOnLoadProperty, value); }
		}

		public object LabelForeground
		{
			get { return GetValue(LabelForegroundProperty); }
			set { SetValue(LabelForegroundProperty, value); }
		}

		public bool EnableCompletionPopups
		{
			// Returns false when the property was never set.
			get => _EnableCompletionPopups ?? default;
			set
			{
				// Stored so that edit boxes loaded later receive it in EditBox_Loaded.
				_EnableCompletionPopups = value;
				if (_EditBox != null)
					_EditBox.EnableCompletionPopups = value;
			}
		}
	}
}
