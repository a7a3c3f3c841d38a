using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OpenOCDPackage.GUI.Model
{
	/// <summary>
	/// An OpenOCD script file and what its leading comments tell: the first link there is the
	/// page with the JTAG setup of the board or chip.
	/// </summary>
	public class ScriptFileInfo
	{
		public string Path { get; set; }
		public ScriptType? Type { get; set; }
		public string JTAGHelpURL { get; set; }

		static readonly Regex rgURL = new Regex(@"https?://\S+");

		public static ScriptFileInfo Load(string fullPath, string relativePath, ScriptType? type)
		{
			var info = new ScriptFileInfo { Path = relativePath, Type = type };
			if (File.Exists(fullPath))
			{
				foreach (var line in File.ReadLines(fullPath).TakeWhile(l => l.TrimStart().StartsWith("#") || l.Trim() == ""))
				{
					var m = rgURL.Match(line);
					if (m.Success)
					{
						info.JTAGHelpURL = m.Value;
						break;
					}
				}
			}
			return info;
		}
	}

	/// <summary>
	/// One item of a script selector. Icon is the name of its icon rule: Interface, Device,
	/// Script (a script from another folder or browsed to) or Error (a stored script that is missing).
	/// </summary>
	public class ScriptEntry
	{
		public string Name { get; set; }
		public string Icon { get; set; }
		public string ScriptHint { get; set; }
		public ScriptFileInfo Entry { get; set; }

		public override string ToString() => Name;
	}

	/// <summary>
	/// The interface or device selector of the panel: the scripts of its folders, or every script
	/// with ShowScripts on, filtered by Filter.
	/// </summary>
	public class ScriptSelector : INotifyPropertyChanged, OpenOCDSettingsEditor.IBrowseableScriptSelector
	{
		readonly ScriptType[] _Types;
		readonly Action<ScriptEntry> _Selected;
		List<ScriptEntry> _AllEntries = new List<ScriptEntry>();
		ScriptEntry _SelectedItem;
		bool _ShowScripts;
		string _Filter;

		public OpenOCDSettingsEditor Editor { get; }

		public ScriptSelector(OpenOCDSettingsEditor editor, Action<ScriptEntry> selected, params ScriptType[] types)
		{
			Editor = editor;
			_Selected = selected;
			_Types = types;
		}

		public IEnumerable<ScriptEntry> Items => _AllEntries.Where(e => _ShowScripts || e.Icon != "Script" || e == _SelectedItem);

		public string Filter
		{
			get => _Filter;
			set { _Filter = value; OnPropertyChanged(nameof(Filter)); }
		}

		public bool ShowScripts
		{
			get => _ShowScripts;
			set { _ShowScripts = value; OnPropertyChanged(nameof(ShowScripts)); OnPropertyChanged(nameof(Items)); }
		}

		public ScriptEntry SelectedItem
		{
			get => _SelectedItem;
			set
			{
				if (_SelectedItem == value || value == null)
					return;
				_SelectedItem = value;
				OnPropertyChanged(nameof(SelectedItem));
				_Selected(value);
			}
		}

		/// <summary>
		/// Lists the .cfg files under scriptDir and selects the stored script, adding an Error
		/// item when it is not there.
		/// </summary>
		public void Load(string scriptDir, IOpenOCDScriptClassifier classifier, string selectedScript)
		{
			_AllEntries = new List<ScriptEntry>();
			if (Directory.Exists(scriptDir))
			{
				foreach (var file in Directory.EnumerateFiles(scriptDir, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
				{
					var relPath = Path.GetRelativePath(scriptDir, file).Replace('\\', '/');
					var type = classifier.ClassifyScript(file);
					bool own = type.HasValue && _Types.Contains(type.Value);
					_AllEntries.Add(new ScriptEntry
					{
						Name = Path.GetFileNameWithoutExtension(file),
						Icon = own ? (type == ScriptType.Interface ? "Interface" : "Device") : "Script",
						ScriptHint = relPath,
						Entry = ScriptFileInfo.Load(file, relPath, type),
					});
				}
			}

			_SelectedItem = selectedScript == null ? null : _AllEntries.FirstOrDefault(e => e.Entry.Path == selectedScript);
			if (_SelectedItem == null && selectedScript != null)
			{
				_SelectedItem = new ScriptEntry { Name = Path.GetFileNameWithoutExtension(selectedScript), Icon = "Error", ScriptHint = selectedScript, Entry = new ScriptFileInfo { Path = selectedScript } };
				_AllEntries.Insert(0, _SelectedItem);
			}
			OnPropertyChanged(nameof(Items));
			OnPropertyChanged(nameof(SelectedItem));
		}

		public IEnumerable<ScriptEntry> OwnEntries => _AllEntries.Where(e => e.Icon == "Interface" || e.Icon == "Device");

		/// <summary>
		/// Lets the user pick a script file anywhere and selects it.
		/// </summary>
		public void Browse(AppHost window)
		{
			var path = window.GetPathFromUser(new FileDialogOptions(Dravidor.GUI.Portable.Services.FileDialogType.FileOpen, "Select OpenOCD script", "OpenOCD scripts|*.cfg"));
			if (path == null)
				return;
			var entry = new ScriptEntry { Name = Path.GetFileNameWithoutExtension(path), Icon = "Script", ScriptHint = path, Entry = ScriptFileInfo.Load(path, path, null) };
			_AllEntries.Add(entry);
			SelectedItem = entry;
			OnPropertyChanged(nameof(Items));
		}

		void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
