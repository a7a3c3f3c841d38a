/*
 * Lets the user edit a list of named environments, each wrapped in an EnvironmentViewModel whose
 * variables can be edited either as a list or as one block of Name=Value text. Every edit ends in
 * MarkModified, which sets the view model's IsDirty and the manager's IsUnsaved. Edits stay in the
 * view models until ToNamedEnvironments has each one write its name and variables back into the
 * NamedEnvironment it wraps. MarkSaved then clears the dirty flags. Pending text edits are parsed
 * only on leaving text mode, or when a model or a copy is taken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using DravidorDevTools.Commands;

public class EnvironmentManager : NotifyPropertyChangedImpl
{
	public EnvironmentManager(IEnumerable<NamedEnvironment> environments)
	{
		Environments = new ObservableCollection<EnvironmentViewModel>();
		foreach (var env in environments.EnsureNotNull())
			Environments.Add(new EnvironmentViewModel(this, env));
		// The first environment becomes the selection, or null when there are none; the field is
		// set directly, so no change is announced.
		_selectedEnvironment = Environments.FirstOrDefault();
		// Subscribed after the initial fill, so the constructor's own adds raise no notification.
		Environments.CollectionChanged += Environments_CollectionChanged;
	}

	public ObservableCollection<EnvironmentViewModel> Environments { get; }
	EnvironmentViewModel _selectedEnvironment;
	public EnvironmentViewModel SelectedEnvironment { get => _selectedEnvironment; set { if(_selectedEnvironment != value) { _selectedEnvironment = value; OnPropertyChanged(nameof(SelectedEnvironment)); } } }

	bool _isUnsaved;
	/// <summary>
	/// Set only here and, through MarkModified, from the nested view models; each real change
	/// raises both PropertyChanged and UnsavedChanged.
	/// </summary>
	public bool IsUnsaved
	{
		get => _isUnsaved;
		private set
		{
			if (_isUnsaved != value)
			{
				_isUnsaved = value;
				OnPropertyChanged(nameof(IsUnsaved));
				UnsavedChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler UnsavedChanged;

	public void AddEnvironment()
	{
		// The default name counts the existing entries, so with two environments the new one is
		// 'Env #3'. Names are not checked against existing ones, so after a delete a name can
		// repeat.
		Environments.Add(new EnvironmentViewModel(this, new NamedEnvironment() { Name = "Env #" + (Environments.Count + 1) }));
		SelectedEnvironment = Environments.LastOrDefault();
		IsUnsaved = true;
	}

	public void CloneEnvironment(EnvironmentViewModel selectedEnvironment)
	{
		if (selectedEnvironment != null)
		{
			// The name and a copy of every variable, as currently edited, are carried over; the
			// source's own model is left as it is until the save.
			var newEnv = new EnvironmentViewModel(this, new NamedEnvironment() { Name = selectedEnvironment.Name + " - Clone", Records = selectedEnvironment.CopyRecords() });
			Environments.Add(newEnv);
			SelectedEnvironment = newEnv;
			IsUnsaved = true;
		}
	}

	public void DeleteEnvironment(ErrorReporter2 reporter, EnvironmentViewModel selectedEnvironment)
	{
		// Nothing happens for a null environment or when the user declines; reporter is only
		// touched once an environment is given.
		if (selectedEnvironment != null && reporter.Messages.Show($"Do you want to delete the '{selectedEnvironment.Name}' environment?", CommonMessageBoxImageType.Question))
		{
			if (Environments.Contains(selectedEnvironment))
			{
				Environments.Remove(selectedEnvironment);
				// Selection moves to the last remaining environment, or to null when the list is
				// now empty.
				SelectedEnvironment = Environments.LastOrDefault();
				IsUnsaved = true;
			}
		}
	}

	public void MarkSaved()
	{
		foreach (var vm in Environments)
		{
			vm.ClearDirty();
		}
		IsUnsaved = false;
		// Raised again whatever the setter did, so listeners hear of a save even when IsUnsaved
		// was already false.
		UnsavedChanged?.Invoke(this, EventArgs.Empty);
	}

	public NamedEnvironment[] ToNamedEnvironments()
	{
		// Each ToModel call writes that view model's pending name and variables into the
		// NamedEnvironment it wraps and returns that same object, so building this array also
		// commits the edits.
		return Environments.ArraySelect(env => env.ToModel());
	}

	void Environments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		// Adding or removing changes no flag here; it only tells bindings to read IsUnsaved again.
		OnPropertyChanged(nameof(IsUnsaved));
	}

	public class EnvironmentViewModel : NotifyPropertyChangedImpl
	{
		/// <summary>
		/// One row of list mode; every set of Name or Value, even to the same string, marks the
		/// owning environment modified.
		/// </summary>
		public class EnvironmentVariable : NotifyPropertyChangedImpl
		{
			EnvironmentViewModel _root;
			public EnvironmentVariable(EnvironmentViewModel root, string name, string value)
			{
				_root = root;
				_name = name;
				_value = value;
			}

			public EnvironmentVariable(EnvironmentViewModel root, ModifiedEnvirionment.Record record) : this(root, record.VariableName, record.Value)
			{
			}

			string _name;
			string _value;

			public string Name { get => _name; set { _name = value; _root.MarkModified(); OnPropertyChanged(nameof(Name)); } }
			public string Value { get => _value; set { _value = value; _root.MarkModified(); OnPropertyChanged(nameof(Value)); } }

			public ModifiedEnvirionment.Record ToRecord()
			{
				return new ModifiedEnvirionment.Record()
				{
					VariableName = Name,
					Value = Value
				};
			}

			public override string ToString()
			{
				return Name + " = " + Value;
			}
		}

		readonly EnvironmentManager _root;
		readonly NamedEnvironment _original;

		public EnvironmentViewModel(EnvironmentManager root, NamedEnvironment original)
		{
			_root = root;
			_original = original;
			_name = null;
			_editMode = EnvironmentEditMode.Text;
			// Starts in text mode with one variable object per stored record; the filtered list is
			// built at once so list mode has data.
			_variables = _original.Records.Select(r => new EnvironmentVariable(this, r)).ToArray();
			UpdateListFilter();
		}

		string _name;
		/// <summary>
		/// _name stays null until a rename, so Name shows the wrapped model's name; ToModel copies
		/// a set name over and resets the field to null.
		/// </summary>
		public string Name { get => _name ?? _original.Name; set { if (_name != value) { _name = value; MarkModified(); OnPropertyChanged(nameof(Name)); } } }

		EnvironmentEditMode _editMode;
		EnvironmentVariable[] _variables;
		string _variablesAsText;
		bool _textModeIsDirty;

		public EnvironmentEditMode EditMode
		{
			get => _editMode;
			set
			{
				// Entering text mode drops the cached text so VariablesAsText is rebuilt from the
				// current list; leaving it parses the text only if it was edited.
				if (_editMode != value)
				{
					_editMode = value;
					if (value == EnvironmentEditMode.Text)
					{
						_variablesAsText = null;
						_textModeIsDirty = false;
						OnPropertyChanged(nameof(VariablesAsText));
					}
					else UpdateListAfterTextChange();
					OnPropertyChanged(nameof(EditMode));
				}
			}
		}

		private void UpdateListAfterTextChange()
		{
			// Replaces the whole list with new variable objects: the text is split on '\n', each
			// line goes through Record.FromString, and entries whose parsed name is null or empty
			// are dropped.
			if (_textModeIsDirty)
			{
				_textModeIsDirty = false;
				_variables = _variablesAsText.Split('\n').Select(line => new EnvironmentVariable(this, ModifiedEnvirionment.Record.FromString(line))).Where(v => !string.IsNullOrEmpty(v.Name)).ToArray();
				UpdateListFilter();
			}
		}

		bool _isDirty;
		/// <summary>
		/// Set by MarkModified and cleared by ClearDirty; neither raises PropertyChanged.
		/// </summary>
		public bool IsDirty { get => _isDirty; private set => _isDirty = value; }

		EnvironmentVariable _selectedVariable;
		public EnvironmentVariable SelectedVariable { get => _selectedVariable; set { _selectedVariable = value; OnPropertyChanged(nameof(SelectedVariable)); } }

		EnvironmentVariable[] _filteredVariables;
		public EnvironmentVariable[] FilteredVariables { get => _filteredVariables; private set { _filteredVariables = value; OnPropertyChanged(nameof(FilteredVariables)); } }

		string _variableFilter;
		public string VariableFilter { get => _variableFilter; set { _variableFilter = value; OnPropertyChanged(nameof(VariableFilter)); UpdateListFilter(); } }

		private void UpdateListFilter()
		{
			// Matches the filter against each variable's 'Name = Value' text, ignoring case: the
			// filter 'path' keeps a variable PATH and also one whose value contains 'Path'. A null
			// or empty filter keeps all.
			FilteredVariables = _variables.Where(v => string.IsNullOrEmpty(_variableFilter) || v.ToString().IndexOf(_variableFilter, StringComparison.OrdinalIgnoreCase) != -1).ToArray();
		}

		public void AddVariable()
		{
			_variables = _variables.EnsureNotNull().AppendSlow(new EnvironmentVariable(this, null, null)).ToArray();
			SelectedVariable = _variables.LastOrDefault();
			// Clearing the filter rebuilds FilteredVariables, so the new empty row is visible.
			VariableFilter = null;
			MarkModified();
		}

		public void RemoveVariables(EnvironmentVariable[] selectedVars)
		{
			// Variables that are not in the list are ignored; the filter reset that follows
			// refreshes the visible list.
			_variables = _variables.Except(selectedVars.EnsureNotNull()).ToArray();
			VariableFilter = null;
			MarkModified();

		}

		public string VariablesAsText
		{
			get
			{
				// Built once as one 'Name=Value' line per variable and then cached; the cache is
				// cleared only on switching into text mode.
				if (_variablesAsText == null)
				{
					var sb = new StringBuilder();
					foreach (var v in _variables)
					{
						sb.AppendLine(v.Name + "=" + v.Value);
					}
					_variablesAsText = sb.ToString();
				}
				return _variablesAsText;
			}
			set
			{
				_variablesAsText = value;
				// The list is parsed from this text on leaving text mode, or in CopyRecords or
				// ToModel.
				_textModeIsDirty = true;
				MarkModified();
			}
		}

		public void MarkModified()
		{
			// The chained assignment sets the manager's IsUnsaved and then IsDirty; both are only
			// ever set to true here.
			IsDirty = _root.IsUnsaved = true;
		}

		public void ClearDirty()
		{
			IsDirty = false;
		}

		internal List<ModifiedEnvirionment.Record> CopyRecords()
		{
			// Pending text edits are parsed first, as in ToModel, but the original is not written.
			UpdateListAfterTextChange();
			return _variables.Select(v => v.ToRecord()).ToList();
		}

		public NamedEnvironment ToModel()
		{
			// Writes the edits into the wrapped model in place, replacing all its records, and
			// returns that instance; after this, Name reads the model's name again.
			_original.Name = _name ?? _original.Name;
			_name = null;
			UpdateListAfterTextChange();
			_original.Records.Clear();
			foreach (var v in _variables)
			{
				_original.Records.Add(v.ToRecord());
			}
			return _original;
		}
	}

	public enum EnvironmentEditMode
	{
		Text,
		List,
	}
}
