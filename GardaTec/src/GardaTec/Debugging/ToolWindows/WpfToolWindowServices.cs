using System;
using System.Windows;
using System.Windows.Input;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// What the WPF debugger windows do around a user's action: show the wait cursor while it
	/// runs, and show an error it raised.
	/// </summary>
	public static class WpfToolWindowServices
	{
		extension(AppHost)
		{
			/// <summary>Runs the action with the wait cursor shown; an exception it throws is shown to the user.</summary>
			public static void RunWaitCursorTask(FrameworkElement owner, Action action)
			{
				var previous = Mouse.OverrideCursor;
				Mouse.OverrideCursor = Cursors.Wait;
				try
				{
					AppHost.SafeInvoke(owner, action);
				}
				finally
				{
					Mouse.OverrideCursor = previous;
				}
			}
		}

		extension(AppHost host)
		{
			/// <summary>Asks the user for a text (WPF dialogs of the debugger windows).</summary>
			public WpfInputBox InputBox => WpfInputBox.Instance;

			/// <summary>Asks the user to confirm (WPF dialogs of the debugger windows).</summary>
			public WpfMessageBox CommonMessageBox => WpfMessageBox.Instance;
		}

		extension(Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType)
		{
			/// <summary>A warning that the user confirms with OK or cancels (WpfMessageBox shows OK and Cancel).</summary>
			public static Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType WarningOKCancel => Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Warning;
		}
	}

	/// <summary>Asks the user for a text in a WPF dialog.</summary>
	public sealed class WpfInputBox
	{
		public static readonly WpfInputBox Instance = new WpfInputBox();

		/// <summary>The text entered, or null when the dialog was cancelled.</summary>
		public string ShowInputDialog(string title, string prompt, string defaultValue) => WpfCommonDialogs.InputBox(title, prompt, defaultValue, null, null);
	}

	/// <summary>Asks the user to confirm in a WPF message box.</summary>
	public sealed class WpfMessageBox
	{
		public static readonly WpfMessageBox Instance = new WpfMessageBox();

		/// <summary>True when the user confirmed (OK or Yes).</summary>
		public bool Show(string message, Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType type)
		{
			var image = type switch
			{
				Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Error => MessageBoxImage.Error,
				Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Warning => MessageBoxImage.Warning,
				Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question => MessageBoxImage.Question,
				Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.None => MessageBoxImage.None,
				_ => MessageBoxImage.Information,
			};
			var result = MessageBox.Show(message, "CodeVROOM", MessageBoxButton.OKCancel, image);
			return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
		}
	}

	/// <summary>
	/// Gives an element a context menu that is built again each time it opens.
	/// </summary>
	public static class ContextMenuBinder
	{
		public static void BindContextMenu(FrameworkElement element, Action<System.Windows.Controls.ContextMenu> build)
		{
			if (element == null)
				return;
			var menu = new System.Windows.Controls.ContextMenu();
			element.ContextMenu = menu;
			element.ContextMenuOpening += (s, e) =>
			{
				menu.Items.Clear();
				build?.Invoke(menu);
				// An empty menu is not shown.
				if (menu.Items.Count == 0)
					e.Handled = true;
			};
		}

		/// <summary>
		/// The same for an Avalonia control (the editors, the line-attached watch list): the menu
		/// builders fill a WPF menu, whose items are shown as an Avalonia context menu; choosing
		/// one clicks the WPF item.
		/// </summary>
		public static void BindContextMenu(Avalonia.Controls.Control element, Action<System.Windows.Controls.ContextMenu> build)
		{
			if (element == null)
				return;
			var menu = new Avalonia.Controls.ContextMenu();
			element.ContextMenu = menu;
			menu.Opening += (s, e) =>
			{
				var source = new System.Windows.Controls.ContextMenu();
				build?.Invoke(source);
				menu.ItemsSource = ConvertItems(source.Items);
				// An empty menu is not shown.
				if (source.Items.Count == 0)
					e.Cancel = true;
			};
		}

		static object[] ConvertItems(System.Windows.Controls.ItemCollection items)
		{
			var result = new System.Collections.Generic.List<object>();
			foreach (var item in items)
			{
				if (item is System.Windows.Controls.Separator)
					result.Add(new Avalonia.Controls.Separator());
				else if (item is System.Windows.Controls.MenuItem wpfItem)
				{
					var converted = new Avalonia.Controls.MenuItem { Header = wpfItem.Header, IsEnabled = wpfItem.IsEnabled, ItemsSource = wpfItem.Items.Count > 0 ? ConvertItems(wpfItem.Items) : null };
					if (wpfItem.IsCheckable)
					{
						converted.ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox;
						converted.IsChecked = wpfItem.IsChecked;
					}
					converted.Click += (s, e) => wpfItem.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent, wpfItem));
					result.Add(converted);
				}
			}
			return result.ToArray();
		}
	}
}
