using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

namespace OpenOCDPackage.GUI.Model
{
	/// <summary>
	/// The target script as the panel edits it: the variables that the script reads when they
	/// are set ("if { [info exists NAME] }"), each shown as a check box (a checked variable is set
	/// to 1 before the script runs), and what the script sets up itself: the cores it creates, its
	/// adapter speeds and whether it brings its own interface (a board script).
	/// </summary>
	public class EditableOpenOCDScriptModel
	{
		public class ConfigValue : INotifyPropertyChanged
		{
			readonly EditableOpenOCDScriptModel _Model;
			bool _Value;

			public string Name { get; }
			public string Description { get; }

			public ConfigValue(EditableOpenOCDScriptModel model, string name, string description, bool value)
			{
				_Model = model;
				Name = name;
				Description = description;
				_Value = value;
			}

			public bool Value
			{
				get => _Value;
				set
				{
					if (_Value == value)
						return;
					_Value = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
					_Model._Changed?.Invoke(this);
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		static readonly Regex rgVariableCheck = new Regex(@"\[\s*info\s+exists\s+(\w+)\s*\]");
		static readonly Regex rgTargetCreate = new Regex(@"^\s*target\s+create\s+(\S+)");
		static readonly Regex rgAdapterSpeed = new Regex(@"\b(adapter\s+speed|adapter_khz)\s+\d+");
		static readonly Regex rgInterfaceSource = new Regex(@"^\s*source\s+\[\s*find\s+interface/");
		readonly Action<ConfigValue> _Changed;

		public string ScriptPath { get; }
		public List<ConfigValue> VisibleConfigValues { get; } = new List<ConfigValue>();
		public List<string> Cores { get; } = new List<string>();
		public int AdapterSpeedCount { get; private set; }
		public bool IncludesInterface { get; private set; }

		/// <summary>
		/// The comment line just above a variable's check describes it; else its name does.
		/// </summary>
		public EditableOpenOCDScriptModel(string scriptPath, ICollection<string> enabledVariables, Action<ConfigValue> changed)
		{
			ScriptPath = scriptPath;
			_Changed = changed;
			if (!File.Exists(scriptPath))
				return;

			string lastComment = null;
			var seen = new HashSet<string>();
			foreach (var rawLine in File.ReadAllLines(scriptPath))
			{
				var line = rawLine.Trim();
				if (line.StartsWith("#"))
				{
					lastComment = line.TrimStart('#').Trim();
					continue;
				}
				if (rgTargetCreate.Match(line) is { Success: true } core)
					Cores.Add(core.Groups[1].Value);
				AdapterSpeedCount += rgAdapterSpeed.Matches(line).Count;
				IncludesInterface |= rgInterfaceSource.IsMatch(line);
				var m = rgVariableCheck.Match(line);
				if (m.Success && seen.Add(m.Groups[1].Value))
					VisibleConfigValues.Add(new ConfigValue(this, m.Groups[1].Value, string.IsNullOrEmpty(lastComment) ? m.Groups[1].Value : lastComment, enabledVariables.Contains(m.Groups[1].Value)));
				lastComment = null;
			}
		}
	}
}
