using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace OpenOCDPackage.GUI
{
	static class PortableWindowExtensions
	{
		/// <summary>
		/// The host of the IDE window that shows the control.
		/// </summary>
		public static AppHost GetPortableMainWindow(this Control control) => AppHost.FindHost(control, true) ?? throw new InvalidOperationException("The control is not shown by the IDE");

		/// <summary>
		/// Shows the open-file dialog and waits for it; null when it was cancelled. The filter is
		/// "Description|pattern;pattern".
		/// </summary>
		public static string GetPathFromUser(this AppHost host, FileDialogOptions options)
		{
			var filter = options.Filter?.Split('|');
			var types = filter?.Length == 2 ? new List<FilePickerFileType> { new FilePickerFileType(filter[0]) { Patterns = filter[1].Split(';') } } : null;
			var files = host.WaitForTask(host.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = options.Title, FileTypeFilter = types }));
			return files?.FirstOrDefault()?.TryGetLocalPath();
		}

		public static void ShowError(this Control control, Exception ex) => AppHost.FindHost(control, true)?.ReportException(ex);
	}

	static class OpenOCDTools
	{
		public static void OpenUrl(string url) => AppHost.OpenPath(url);
	}

	/// <summary>
	/// Binds the value of a rule-based label and gives it its rules from a resource.
	/// </summary>
	static class BindingAssignments
	{
		public static void BindValue(RuleBasedLabel label, IBinding binding) => label.Bind(RuleBasedLabel.ValueProperty, binding);

		public static void ApplyRules(RuleBasedLabel label, object rules) => label.Rules = rules as IRuleLookup;
	}
}
