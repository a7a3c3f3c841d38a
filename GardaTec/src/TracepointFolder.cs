/*
 * A named, checkable folder node that keeps its subfolders in a name-keyed dictionary alongside
 * the generic child list and creates them on demand. Renaming re-keys the folder in its parent, or
 * in the model at top level. It then clears cached paths below and asks the model to rename the
 * contained tracepoints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GardaTec.Debugging.Tracing.ToolWindows;

public class TracepointFolder : CheckableNode, ITracepointFolderNode, ITracepointNodeBase
{
	string _name;
	public override string EditableName
	{
		get => _name;
		set
		{
			// An unchanged name skips the re-keying and the tracepoint renames.
			if (value == _name)
				return;
			var oldName = _name;
			_name = value;
			// The parent's key must follow the new name, or a later GetOrCreateChild with that
			// name would create a second folder.
			if (ParentItem is TracepointFolder folder)
				folder.RenameChildKey(oldName, value, this);
			else
				model?.RenameFolderKey(oldName, value, this);

			ResetPaths();
			if (model != null)
				model.RenameTracepointsInFolder(this, value);
			else
				OnPropertyChanged(nameof(EditableName));
		}
	}

	readonly Dictionary<string, TracepointFolder> _subFolders = new Dictionary<string, TracepointFolder>();
	internal TracepointFolder(TracepointTree model, TreeNodeBase2 parent, string name) : base(model, parent)
	{
		_name = name;
		model.ChangeListener.RegisterNewStateCollector(this);
	}
	/// <summary>
	/// An existing child is matched by exact name. A new folder goes into both the dictionary and
	/// the child list, and the ancestors' cached check state is cleared because the new childless
	/// folder reports false.
	/// </summary>
	public TracepointFolder GetOrCreateChild(string name)
	{
		if (_subFolders.TryGetValue(name, out var result))
			return result;
		result = new TracepointFolder(model, this, name);
		_subFolders[name] = result;
		GetChildren().Add(result);
		RefreshAncestors();
		model?.ResetLayout();
		return result;
	}
	public override void Dispose()
	{
		model?.ResetLayout();
		_subFolders.Clear();
		base.Dispose();
	}

	internal void RemoveChild(TracepointFolder f)
	{
		// We can have a disconnected subfolder in case of subfolder renaming
		if (_subFolders.TryGetValue(f.Name, out var self) && self == f) 
			_subFolders.Remove(f.Name);
		else
		{
			// When the key no longer matches, the folder is searched by reference; if it is not
			// found at all, the child list is left unchanged.
			var deleted = _subFolders.FirstOrDefault(n => n.Value == f);
			if(deleted.Value != null)
				_subFolders.Remove(deleted.Key);
			else
				return;
		}
		GetChildren().Remove(f);
		RefreshAncestors();
	}

	internal void RenameChildKey(string oldName, string newName, TracepointFolder node)
	{
		// The entry is only re-keyed if the old key still maps to this very node.
		if (_subFolders.TryGetValue(oldName, out var self) && self == node)
		{
			_subFolders.Remove(oldName);
			_subFolders[newName] = node;
		}
	}

	internal void OnStructureChanged()
	{
	}
}
