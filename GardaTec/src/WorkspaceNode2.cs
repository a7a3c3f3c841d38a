using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Acts as the root tree node of the workspace: it holds an ordered, lock-guarded list of project
/// contexts and an optional recorded-sessions folder. GetChildren wraps each project in a new
/// ProjectTreeNode and appends the sessions folder last. RemoveChild returns the removed index as a
/// SequenceNumber, and InsertChild accepts one, so a project can be put back at its former
/// position.
/// </summary>
class WorkspaceNode2 : ITreeNode
{
	private ProjectFileTreeModel _Model;
	RecordedSessionsNode _DebugSessions;
	public FileTreeStateEntry TreeState = new FileTreeStateEntry();
	List<ProjectWorkspace.ProjectContext> _Projects = new List<ProjectWorkspace.ProjectContext>();

	public WorkspaceNode2(ProjectFileTreeModel model)
	{
		_Model = model;
	}

	public string Label
	{
		// Falls back to a placeholder when the workspace name gives no value.
		get { return _Model.Solution.WorkspaceName.NullIfEmpty() ?? "<empty workspace>"; }
	}

	public SearchFlags Flags
	{
		get { return SearchFlags.Line | SearchFlags.Wrap; }
	}

	public DocumentPath Path
	{
		// The root has a fixed path of "/" carrying the workspace tag.
		get { return new DocumentPath("/", WorkspaceNames.WorkspaceTag, null); }
	}

	public ObjectPair Kind
	{
		get
		{
			return new ObjectPair(FileTreeIcons.Workspace, null);
		}
	}

	public IFocusAware Owner
	{
		get { return _Model.Solution; }
	}

	public ITreeNode[] GetChildren(IProjectTree tree)
	{
		List<ITreeNode> ret = new List<ITreeNode>();
		lock (_Projects)
		{
			foreach (var p in _Projects)
			{
				ret.Add(new ProjectTreeNode(p));
			}
		}
		if (_DebugSessions != null)
			ret.Add(_DebugSessions);
		return ret.ToArray();
	}

	public void InsertChild(ProjectWorkspace.ProjectContext context, SequenceNumber desc)
	{
		lock (_Projects)
		{
			// Inserts at the given index only when it lies between 1 and Count; otherwise the
			// project is appended. With three projects, 1 inserts second and 3 appends, while 0 or
			// null also appends, so no project is ever inserted first.
			if (desc != null && desc.Value > 0 && desc.Value <= _Projects.Count)
				_Projects.Insert(desc.Value, context);
			else
				_Projects.Add(context);
		}
	}

	public SequenceNumber RemoveChild(ProjectWorkspace.ProjectContext context)
	{
		lock (_Projects)
		{
			int idx = _Projects.IndexOf(context);
			// An unknown context yields null rather than a position.
			if (idx == -1)
				return null;
			_Projects.RemoveAt(idx);
			return new SequenceNumber(idx);
		}
	}

	public void ClearChildren()
	{
		lock (_Projects)
			_Projects.Clear();
		_DebugSessions = null;
	}

	internal void SetRecordedSessions(MainWorkspace workspace, RecordingSession2.SessionFile[] done)
	{
		// A null or empty list removes the folder; otherwise a new folder node is built under a
		// child scope of the solution's systematic node.
		if (DataExtensions.IsNullOrEmpty(done))
			_DebugSessions = null;
		else
			_DebugSessions = new RecordedSessionsNode(workspace, _Model.Solution.SystematicNode?.AddChild("RecordedDebugSessions", null), done);
	}
}
