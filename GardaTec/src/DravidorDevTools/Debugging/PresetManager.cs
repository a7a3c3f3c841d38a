using System;
using System.Collections.Generic;
using System.Linq;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The named sets of watch expressions (presets, or sheets) of a debug session: the watch
	/// windows show and edit them, and the AI assistant evaluates them by name. A preset that a
	/// window is editing is brought up to date from that window (its editor) before it is read.
	/// </summary>
	public class PresetManager
	{
		readonly List<Preset> _Presets = new List<Preset>();

		public event EventHandler PresetListChanged;

		public Preset[] GetPresets()
		{
			lock (_Presets)
				return _Presets.ToArray();
		}

		/// <summary>The preset with the name (compared case-insensitively), or null.</summary>
		public Preset FindPreset(string name)
		{
			if (name == null)
				return null;
			lock (_Presets)
				return _Presets.FirstOrDefault(p => string.Equals(p.GetName(), name, StringComparison.OrdinalIgnoreCase));
		}

		public Preset GetOrCreatePreset(string name) => GetOrCreatePreset(name, null);

		/// <summary>The preset with the name; a new one (for the engine given, null for the debugger's) when there is none.</summary>
		public Preset GetOrCreatePreset(string name, string engineID)
		{
			var preset = FindPreset(name);
			if (preset != null)
				return preset;
			preset = new Preset(this, name) { EngineID = engineID };
			lock (_Presets)
				_Presets.Add(preset);
			PresetListChanged?.Invoke(this, EventArgs.Empty);
			return preset;
		}

		/// <summary>A new preset named "Preset 1", "Preset 2"... (the first free name).</summary>
		public Preset CreateNewPreset(string engineID)
		{
			string name;
			int index = 1;
			do
				name = "Preset " + index++;
			while (FindPreset(name) != null);
			return GetOrCreatePreset(name, engineID);
		}

		public Preset[] Presets => GetPresets();

		public void DeletePreset(Preset preset)
		{
			bool removed;
			lock (_Presets)
				removed = _Presets.Remove(preset);
			if (removed)
				PresetListChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>The presets as the workspace saves them.</summary>
		public DebuggerExpressionSheet[] SaveSheets()
		{
			foreach (var preset in GetPresets())
				preset.GetEditor()?.ExportToSheet(preset);
			return GetPresets().Select(p => new DebuggerExpressionSheet { Name = p.GetName(), Expressions = p.Expressions.Select(e => new DebuggerExpressionSheet.ExpressionNode { Name = e.Name }).ToList() }).ToArray();
		}

		/// <summary>Replaces the presets with the sheets the workspace saved.</summary>
		public void LoadSheets(IEnumerable<DebuggerExpressionSheet> sheets)
		{
			lock (_Presets)
			{
				_Presets.Clear();
				foreach (var sheet in sheets ?? Enumerable.Empty<DebuggerExpressionSheet>())
				{
					var preset = new Preset(this, sheet.Name);
					foreach (var node in sheet.Expressions ?? new List<DebuggerExpressionSheet.ExpressionNode>())
						preset.Expressions.Add(new PresetExpression(node.Name, null));
					_Presets.Add(preset);
				}
			}
			PresetListChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A window that edits a preset and writes its expressions back into it.
		/// </summary>
		public interface IPresetOwner
		{
			void ExportToSheet(Preset sheet);
		}

		/// <summary>
		/// A named set of watch expressions, and the window that edits it (if any).
		/// </summary>
		public class Preset
		{
			readonly PresetManager _Owner;
			string _Name;
			IPresetOwner _Editor;

			internal Preset(PresetManager owner, string name)
			{
				_Owner = owner;
				_Name = name;
			}

			public List<PresetExpression> Expressions { get; } = new List<PresetExpression>();

			/// <summary>The engine whose values the preset shows ("LiveMemory" for the live watch), or null for the debugger's.</summary>
			public string EngineID { get; set; }

			/// <summary>The optional columns the preset is shown with.</summary>
			public ColumnDescriptor ObsoleteWatchSheetDescriptor { get; } = new ColumnDescriptor();

			public string Name => _Name;

			public string GetName() => _Name;

			public void SetName(string name)
			{
				_Name = name;
				_Owner.PresetListChanged?.Invoke(_Owner, EventArgs.Empty);
			}

			public void Rename(string name) => SetName(name);

			/// <summary>Deletes the preset.</summary>
			public void Dispose()
			{
				_Editor = null;
				_Owner.DeletePreset(this);
			}

			/// <summary>Which optional columns of a watch window show the preset's values.</summary>
			public class ColumnDescriptor
			{
				public bool Address;
				public bool Size;
				public bool Type;
			}

			/// <summary>The window that edits the preset now, or null.</summary>
			public IPresetOwner GetEditor() => _Editor;
			public IPresetOwner GetOpenedInstance() => _Editor;
			public void SetOpenedInstance(IPresetOwner editor) => _Editor = editor;

			public override string ToString() => _Name;
		}
	}

	/// <summary>
	/// An expression of a preset: its text as typed (Name), the text the debugger evaluates when
	/// the language service rewrote it (PreprocessedValue, or null), and whether it is still in
	/// the preset (an expression the user removed stays until the preset is saved).
	/// </summary>
	public class PresetExpression : DebuggerExpressionSheet.ExpressionNode
	{
		public PresetExpression(string name, string preprocessedValue)
		{
			Name = name;
			PreprocessedValue = preprocessedValue;
			IsPresent = true;
		}

		public string PreprocessedValue { get; set; }
		public bool IsPresent { get; set; }
	}
}
