using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;

/// <summary>
/// The common dialogs of the WPF IDE views: choosing a file to open or to save, a folder, or
/// typing a line of text. Each is modal over the active window of the application and returns
/// null when the user cancels.
/// </summary>
public static class WpfCommonDialogs
{
	static Window ActiveWindow => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

	/// <summary>
	/// A file to open, or, for FileDialogType.Save, a file to write (the user confirms
	/// overwriting). <paramref name="suggestedName"/> is the name the save dialog starts with.
	/// </summary>
	public static string SelectFile(FileDialogOptions options, string suggestedName = null)
	{
		Microsoft.Win32.FileDialog dialog;
		if (options?.DialogType == FileDialogType.Save)
			dialog = new Microsoft.Win32.SaveFileDialog { OverwritePrompt = true };
		else
			dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true };
		if (options?.Title != null)
			dialog.Title = options.Title;
		if (!string.IsNullOrEmpty(options?.Filter))
			dialog.Filter = options.Filter;
		if (!string.IsNullOrEmpty(options?.DefaultExtension))
		{
			dialog.DefaultExt = options.DefaultExtension;
			dialog.AddExtension = true;
		}
		if (suggestedName != null)
			dialog.FileName = suggestedName;
		var owner = ActiveWindow;
		bool? result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
		return result == true ? dialog.FileName : null;
	}

	/// <summary>A folder, starting in <paramref name="initialFolder"/> when it is given.</summary>
	public static string SelectFolder(string title, string initialFolder)
	{
		var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
		if (!string.IsNullOrEmpty(initialFolder))
			dialog.InitialDirectory = initialFolder;
		var owner = ActiveWindow;
		bool? result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
		return result == true ? dialog.FolderName : null;
	}

	/// <summary>
	/// Asks for a line of text: <paramref name="prompt"/> above the box, <paramref name="label"/>
	/// (if any) before it, <paramref name="defaultValue"/> in it. <paramref name="validate"/>
	/// returns the reason a text is refused, or null to accept it; a refused text keeps the
	/// dialog open with the reason shown.
	/// </summary>
	public static string InputBox(string title, string prompt, string defaultValue, string label, Func<string, string> validate)
	{
		var promptText = new TextBlock { Text = prompt ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
		var box = new TextBox { Text = defaultValue ?? "", MinWidth = 280 };
		var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
		var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 6, 0) };
		var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75 };

		var line = new DockPanel();
		if (!string.IsNullOrEmpty(label))
		{
			var labelText = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
			DockPanel.SetDock(labelText, Dock.Left);
			line.Children.Add(labelText);
		}
		line.Children.Add(box);

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
		buttons.Children.Add(ok);
		buttons.Children.Add(cancel);

		var content = new StackPanel { Margin = new Thickness(10) };
		content.Children.Add(promptText);
		content.Children.Add(line);
		content.Children.Add(error);
		content.Children.Add(buttons);

		var window = new Window
		{
			Title = title ?? "",
			Content = content,
			SizeToContent = SizeToContent.WidthAndHeight,
			ResizeMode = ResizeMode.NoResize,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			ShowInTaskbar = false,
			Owner = ActiveWindow,
		};

		ok.Click += (s, e) =>
		{
			var reason = validate?.Invoke(box.Text);
			if (reason != null)
			{
				error.Text = reason;
				error.Visibility = Visibility.Visible;
				return;
			}
			window.DialogResult = true;
		};
		window.Loaded += (s, e) =>
		{
			box.Focus();
			box.SelectAll();
		};

		return window.ShowDialog() == true ? box.Text : null;
	}
}
