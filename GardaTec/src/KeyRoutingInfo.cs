using System;
using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// A keyboard event as an editor routes it to its handlers before acting on it itself: a key press
/// (KeyInfo) or typed text (TextInputEventArgs). A handler that consumes it marks it handled, and
/// the editor then leaves the key alone.
/// </summary>
public abstract partial class KeyRoutingInfo : EventArgs
{
	public bool Handled { get; private set; }

	public void SetEventHandling(bool handled) => Handled = handled;
	public void SetHandled(bool handled) => Handled = handled;

	public class KeyInfo : KeyRoutingInfo
	{
		public readonly PortableKeyCode Code;
		public readonly PortableKeyModifiers Modifiers;

		public KeyInfo(PortableKeyCode code, PortableKeyModifiers modifiers)
		{
			Code = code;
			Modifiers = modifiers;
		}

		public PortableKeyCode KeyCode => Code;
		public PortableKeyCode Key => Code;
		public PortableKeyModifiers ModifierKeys => Modifiers;

		/// <summary>True when the given modifier is held (with or without others).</summary>
		public bool HasModifier(PortableKeyModifiers modifier) => (Modifiers & modifier) != 0;

		/// <summary>The key with its modifiers, as key bindings look it up.</summary>
		public ICommandArgs ToGesture() => new ICommandArgs(Code, Modifiers);
		public ICommandArgs ToShortcut() => ToGesture();

		/// <summary>The key as a plain chord (the key and its modifiers, no handling state).</summary>
		public KeyInfo ToGeneric() => new KeyInfo(Code, Modifiers);

		/// <summary>The key of an Avalonia key event.</summary>
		public static KeyInfo FromEvent(Avalonia.Input.KeyEventArgs e) => new KeyInfo(KeyConverter.ToPortableKey(e.Key), KeyConverter.GetPortableModifiers(e));

		public override string ToString() => Modifiers == PortableKeyModifiers.None ? Code.ToString() : Modifiers + "+" + Code;
	}

	public class TextInputEventArgs : KeyRoutingInfo
	{
		public readonly string Characters;

		public TextInputEventArgs(string characters)
		{
			Characters = characters;
		}

		public string CharacterValue => Characters;
	}
}

/// <summary>
/// An editor presenter that offers each key press and each typed text to the handlers of
/// PreviewPortableKeyboardEvent before acting on it; a handler that marks the event handled keeps
/// the editor from acting (terminals and command lines turn Enter, arrows, Tab into commands).
/// </summary>
public class KeyRoutingEditorPresenter : Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter
{
	public KeyRoutingEditorPresenter(DravidorDevTools.Editor.EditorDocument document, AdvancedEditorPresenterFlags flags)
		: base(document, flags)
	{
	}

	public event EventHandler<KeyRoutingInfo> PreviewPortableKeyboardEvent;

	/// <summary>
	/// Whether the editor takes the keyboard focus by itself: when it is shown (attached or made
	/// visible) it focuses its text area, so typing goes to it without a click (a terminal).
	/// </summary>
	public static readonly Avalonia.StyledProperty<bool> IsAutoFocusReceiverProperty =
		Avalonia.AvaloniaProperty.Register<KeyRoutingEditorPresenter, bool>(nameof(IsAutoFocusReceiver));

	public bool IsAutoFocusReceiver
	{
		get => GetValue(IsAutoFocusReceiverProperty);
		set => SetValue(IsAutoFocusReceiverProperty, value);
	}

	/// <summary>The modifier keys of the last key event the editor saw.</summary>
	public PortableKeyModifiers LastKnownKeyModifiers => GetPortableKeyModifiers();

	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		if (IsAutoFocusReceiver && IsEffectivelyVisible)
			Avalonia.Threading.Dispatcher.UIThread.Post(FocusOnTextArea);
	}

	protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if ((change.Property == IsVisibleProperty || change.Property == IsAutoFocusReceiverProperty) && IsAutoFocusReceiver && IsVisible && VisualRoot != null)
			Avalonia.Threading.Dispatcher.UIThread.Post(FocusOnTextArea);
	}

	/// <summary>Offers the event to the handlers; true when one of them handled it.</summary>
	protected bool RaisePreviewPortableKeyboardEvent(KeyRoutingInfo e)
	{
		PreviewPortableKeyboardEvent?.Invoke(this, e);
		return e.Handled;
	}

	protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
	{
		if (!e.Handled && RaisePreviewPortableKeyboardEvent(KeyRoutingInfo.KeyInfo.FromEvent(e)))
		{
			e.Handled = true;
			return;
		}
		base.OnKeyDown(e);
	}

	protected override void OnTextInput(Avalonia.Input.TextInputEventArgs e)
	{
		if (!e.Handled && !string.IsNullOrEmpty(e.Text) && RaisePreviewPortableKeyboardEvent(new KeyRoutingInfo.TextInputEventArgs(e.Text)))
		{
			e.Handled = true;
			return;
		}
		base.OnTextInput(e);
	}

	/// <summary>
	/// Replays a key that was pressed elsewhere (e.g. in the terminal output while the command line
	/// takes the typing) as if it was pressed here: first to the handlers, then to the editor.
	/// Returns true when the key was handled.
	/// </summary>
	public bool ProcessSynthesizedEvent(KeyRoutingInfo.KeyInfo key)
	{
		var args = new Avalonia.Input.KeyEventArgs
		{
			RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent,
			Key = (Avalonia.Input.Key)key.Code,
			KeyModifiers = (Avalonia.Input.KeyModifiers)(int)(key.Modifiers & (PortableKeyModifiers.Alt | PortableKeyModifiers.Control | PortableKeyModifiers.Shift | PortableKeyModifiers.Meta)),
			Source = this,
		};
		OnKeyDown(args);
		return args.Handled;
	}
}
