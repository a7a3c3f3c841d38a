/*
 * Shows a fixed list of loose document paths as a folder node whose children are leaf nodes, each
 * labelled with its file name. Children are built anew on every GetChildren call from the stored
 * path array.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;
using DravidorDevTools.Documents;
using System;

class OtherItemsNode : ITreeNode
{
	DocumentPath[] _Paths;

	readonly string _Title;
	public string Label
	{
		get { return _Title; }
	}

	public SearchFlags Flags
	{
		get { return SearchFlags.Line | SearchFlags.Wrap; }
	}

	public DocumentPath Path
	{
		// The folder is not backed by a document, so it reports the default path.
		get { return default(DocumentPath); }
	}

	public ObjectPair Kind
	{
		get { return new ObjectPair(FileTreeIcons.FolderClosed, FileTreeIcons.FolderOpen); } 
	}

	public IFocusAware Owner
	{
		get { return null; }
	}

	public ITreeNode[] GetChildren(IProjectTree tree)
	{
		// Creates one leaf per stored path; the leaves keep no state apart from the path.
		var ret = _Paths.ArraySelect(e => new DocumentNode(e));
		return ret;
	}

	public OtherItemsNode(DocumentPath[] paths, string title = null)
	{
		// Used when the caller gives no title.
		_Title = title ?? "[other items]";
		_Paths = paths;
	}

	class DocumentNode : ITreeNode
	{
		DocumentPath _Path;
		public DocumentNode(DocumentPath path)
		{
			_Path = path;
		}

		public string Label
		{
			get { return _Path.FileName; }
		}

		public SearchFlags Flags
		{
			get { return SearchFlags.Regex; }
		}

		public DocumentPath Path
		{
			get { return _Path; }
		}

		public ObjectPair Kind
		{
			// Leaves have no open-state icon, so the second element is null.
			get { return new ObjectPair(FileTreeIcons.TextFile, null); }
		}

		public IFocusAware Owner
		{
			get { return null; }
		}

		public ITreeNode[] GetChildren(IProjectTree tree)
		{
			// A document leaf has no children.
			return null;
		}
	}
}
