/*
 * Modal message dialog that shows a message, an image, an optional check box and a row of buttons
 * built from ButtonDescription entries, and exposes its state as properties for the markup to bind
 * to. Show turns ItemState values into buttons, runs the window modally through the owner, then
 * reads back the check box and the result of the pressed button. A button click records the
 * button's index and Result and then closes the window. An optional detail provider fills
 * ExceptionDetails on demand, and PropertyChanged is raised by hand so that bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Dialogs
{
	public partial class AdvancedMessageBox : Window, INotifyPropertyChanged
	{
		public const string DoNotShowAgainText = "Do not show this message again";

		public string ExceptionDetails { get; set; }

		public bool DetailsShown { get; private set; }
		public bool DetailsAvailable { get; private set; }

		public string DetailsText { get; private set; }

		private Func<string> _DetailProvider;

		/// <summary>
		/// Stays -1 if the window closes without any button being clicked.
		/// </summary>
		public int PressedButtonIndex { get; private set; } = -1;

		public AdvancedMessageBox(AppHost owner, string message, string caption, CommonMessageBoxImageType image, string checkBoxText,
			params ButtonDescription[] buttons)
		{
			Message = message;
			CheckBoxText = checkBoxText;
			Buttons = buttons;
			Image = image;

			// A lone button is marked as both default and cancel. This happens before
			// InitializeComponent runs.
			if (buttons.Length == 1)
				buttons[0].IsCancel = buttons[0].IsDefault = true;

			InitializeComponent();

			Title = caption;
			owner.AddFrameBar(this, grid, 0);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Only buttons whose DataContext is a ButtonDescription count, and any other sender is
			// ignored.
			if ((sender as Button)?.DataContext is not ButtonDescription desc)
				return;

			// The match is by reference, so the index is the position of this exact description in
			// Buttons. A null from IndexOf falls back to -1.
			PressedButtonIndex = Buttons.IndexOf(c => c == desc) ?? -1;
			PressedButtonResult = desc.Result;
			Close();
		}

		public static ItemState Show(AppHost owner, string message, string caption, CommonMessageBoxImageType image, string checkBoxText, ref bool checkBoxChecked, params ItemState[] buttons)
		{
			// The caller's check box state is copied in before the window is shown and copied back
			// after the modal call returns, which is why the parameter is ref.
			var box = new AdvancedMessageBox(owner, message, caption, image, checkBoxText, buttons.Select(g => (ButtonDescription)g).ToArray()) { CheckBoxIsChecked = checkBoxChecked };
			owner.ShowWindowModal(box);
			checkBoxChecked = box.CheckBoxIsChecked;
			// If no button was pressed, PressedButtonResult is null and the result falls back to
			// ItemState.Loading, which the conversion below maps to the cancel button.
			return (ItemState?)box.PressedButtonResult ?? ItemState.Loading;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void ShowDetails_Click(object sender, RoutedEventArgs e)
		{
			if (_DetailProvider == null)
				return;

			// The provider runs again on every call. A null result leaves DetailsShown unchanged,
			// but both notifications are still raised.
			ExceptionDetails = _DetailProvider();
			if (ExceptionDetails != null)
			{
				DetailsShown = true;
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DetailsShown)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExceptionDetails)));
		}

		public void SetDetailProvider(string detailsText, Func<string> detailsProvider, bool displayExceptionInformation = false)
		{
			_DetailProvider = detailsProvider;
			DetailsText = detailsText;
			DetailsAvailable = detailsProvider != null;

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DetailsAvailable)));

			// Passing true opens the details at once by reusing the click handler with a null
			// sender and null args, which the handler does not read.
			if (displayExceptionInformation)
				ShowDetails_Click(null, null);
		}

		Button _DefaultButton;

		public CommonMessageBoxImageType Image { get; set; }
		public ButtonDescription[] Buttons { get; private set; }
		public string Message { get; private set; }

		public bool CheckBoxIsChecked { get; set; }
		public string CheckBoxText { get; private set; }

		public object PressedButtonResult { get; set; }

		private void Button_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is Button b)
				if (b.IsDefault)
					_DefaultButton = b;
		}

		public class ButtonDescription
		{
			public string Name { get; set; }

			public bool IsDefault { get; set; }
			public bool IsCancel { get; set; }

			public object Result { get; set; }
			/// <summary>
			/// Strips underscores, so "_OK" gives "OK".
			/// </summary>
			public string AutomationID => Name?.Replace("_", "");

			public static implicit operator ButtonDescription(string name)
			{
				return new ButtonDescription { Name = name };
			}

			/// <summary>
			/// Only the seven listed values convert, and any other value throws. Pending and
			/// Expired become default buttons, and Loading becomes the cancel button.
			/// </summary>
			public static implicit operator ButtonDescription(ItemState result)
			{
				switch (result)
				{
					case ItemState.Pending:
						return new ButtonDescription { Name = "_OK", IsDefault = true, Result = result };
					case ItemState.Loading:
						return new ButtonDescription { Name = "_Cancel", IsCancel = true, Result = result };
					case ItemState.Expired:
						return new ButtonDescription { Name = "_Yes", IsDefault = true, Result = result };
					case ItemState.Stale:
						return new ButtonDescription { Name = "_No", Result = result };
					case ItemState.Loaded:
						return new ButtonDescription { Name = "_Abort", Result = result };
					case ItemState.Failed:
						return new ButtonDescription { Name = "_Retry", Result = result };
					case ItemState.Cancelled:
						return new ButtonDescription { Name = "_Ignore", Result = result };
					default:
						throw new Exception("Unsupported DialogResult: " + result);
				}
			}
		}
	}
}
