using Dravidor.IDE.Framework.Debugging;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

/// <summary>
/// Lists saved debug recording sessions as a tree folder whose leaves are session nodes. Each
/// leaf's Owner is a file node cached by session path; it registers a command target that supports
/// renaming and deleting to the recycle bin. Both operations throw while the debugger is active,
/// and afterwards they ask the session controller to rescan saved sessions. The cached file nodes
/// are disposed together with the folder.
/// </summary>
class RecordedSessionsNode : DocumentHostBase, ITreeNode
{
	readonly MainWorkspace _Workspace;
	readonly RecordingSession2.SessionFile[] _Sessions;
	/// <summary>
	/// Cache keyed by session file path, so repeated Owner reads return one node and register its
	/// command target once per path.
	/// </summary>
	readonly Dictionary<string, RecordedSessionNode.RecordedFileNode> _FileNodes = new Dictionary<string, RecordedSessionNode.RecordedFileNode>();

	public RecordedSessionsNode(MainWorkspace workspace, SystematicScope node, RecordingSession2.SessionFile[] src) : base(node)
	{
		_Workspace = workspace;
		_Sessions = src;
	}

	void RefreshSessions()
	{
		_Workspace.debugger.SessionController.RefreshSavedSessions();
	}

	RecordedSessionNode.RecordedFileNode ProvideFileNode(string path)
	{
		RecordedSessionNode.RecordedFileNode existing;
		if (_FileNodes.TryGetValue(path, out existing))
			return existing;

		// Each file node gets its own child scope, named by the path, to hold its command
		// registration.
		var ret = new RecordedSessionNode.RecordedFileNode(ErrorReporter.CreateChild(SystematicNode, path), new RecordedSessionNode.CommandTarget(new DocumentPath(path, null, null), this));
		_FileNodes[path] = ret;
		return ret;
	}

	/// <summary>
	/// The path is not consulted; any active debug session blocks the operation.
	/// </summary>
	void ProtectIfDebugging(DocumentPath path)
	{
		if (_Workspace.debugger.IsActive)
			throw new Exception("Please stop the debugging session first");
	}

	public override void Dispose()
	{
		// Cached file nodes are disposed and forgotten before the base scope is torn down.
		foreach (var t in _FileNodes.Values)
			t.Dispose();
		_FileNodes.Clear();
		base.Dispose();
	}

	public string Label => "Recorded Debug Sessions";

	public SearchFlags Flags
	{
		get { return SearchFlags.Line | SearchFlags.Wrap; }
	}

	public DocumentPath Path
	{
		get { return default(DocumentPath); }
	}

	public ObjectPair Kind => new ObjectPair(FileTreeIcons.RecordingSessionFolder, null);

	public IFocusAware Owner
	{
		get { return null; }
	}

	public ITreeNode[] GetChildren(IProjectTree tree)
	{
		// Session nodes are rebuilt on each call, while the file nodes behind their Owner come
		// from the cache.
		var ret = _Sessions.ArraySelect(e => new RecordedSessionNode(this, e));
		return ret;
	}

	class RecordedSessionNode : ITreeNode
	{
		private readonly RecordedSessionsNode _Parent;
		private RecordingSession2.SessionFile _Session;
		public RecordedSessionNode(RecordedSessionsNode parent, RecordingSession2.SessionFile e)
		{
			_Parent = parent;
			_Session = e;
		}

		public string Label
		{
			get
			{
				return _Session.Name;
			}
		}

		public SearchFlags Flags
		{
			get
			{
				return SearchFlags.Regex;
			}
		}

		public DocumentPath Path
		{
			get
			{
				return new DocumentPath(_Session.Path, null, null);
			}
		}

		public ObjectPair Kind
		{
			get
			{
				// Protected sessions and temporary sessions get different icons.
				return new ObjectPair(_Session.IsProtected ? FileTreeIcons.RecordedSession : FileTreeIcons.TemporaryRecordedSession, null);
			}
		}

		public IFocusAware Owner
		{
			get
			{
				return _Parent.ProvideFileNode(_Session.Path);
			}
		}

		public ITreeNode[] GetChildren(IProjectTree tree)
		{
			return null;
		}

		public class RecordedFileNode : DocumentHostBase, IEditableItemHost
		{
			public readonly CommandTarget commandTarget;
			public RecordedFileNode(SystematicScope node, CommandTarget target) : base(node)
			{
				commandTarget = target;
				var dest = base.SystematicNode;
				// Registration is skipped when no scope was created.
				if (dest != null)
					ErrorReporter.RegisterCommandTarget(dest, target, CommandFlags.None);
			}

			public IEditablePhysicalItem EditableItem
			{
				get { return commandTarget; }
			}
		}

		public class CommandTarget : IEditablePhysicalItem, ISystematicCommandTarget
		{
			DocumentPath _Path;
			readonly RecordedSessionsNode _Parent;

			public CommandTarget(DocumentPath path, RecordedSessionsNode parent)
			{
				_Path = path;
				_Parent = parent;
			}

			public bool CanRename => true;

			public DocumentPath FullPath => _Path;

			/// <summary>
			/// Deletion to the recycle bin is the only mode offered.
			/// </summary>
			public DeleteModes SupportedDeleteModes => DeleteModes.ToRecycleBin;

			public void DeleteWithoutConfirmation(DeleteModes mode)
			{
				_Parent.ProtectIfDebugging(_Path);
				// Moves the file to the recycle bin (the desktop's trash on Linux), whatever mode was
				// requested, then rescans so the tree drops the session.
				RecycleBin.MoveToRecycleBin(_Path.FullPath);
				_Parent.RefreshSessions();
			}

			public DocumentPath Rename(string newName)
			{
				_Parent.ProtectIfDebugging(_Path);
				// Only the new name's base is kept and the current extension is appended, so
				// renaming to b.txt yields b plus the session's existing extension.
				var newPath = _Path.Parent().CombineWithComponent(System.IO.Path.GetFileNameWithoutExtension(newName) + _Path.Extension);
				System.IO.File.Move(_Path.FullPath, newPath.FullPath);
				// The stored path is updated, so later renames and deletes act on the moved file.
				_Path = newPath;
				_Parent.RefreshSessions();
				return newPath;
			}
		}
	}
}
