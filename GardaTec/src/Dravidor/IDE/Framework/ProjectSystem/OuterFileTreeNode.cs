/*
 * Wraps one model item as a node in a project file tree and turns the item's state into display
 * properties (icon, bold, overlay, highlight blocks, opacity), raising a change notification
 * whenever the state behind one of them changes. Each node keeps a parent link. FindStateEntry
 * walks from the root down to this node to reach the saved expansion entry, starting from a
 * workspace node's tree state. User expansion is recorded there and routed through the tree, while
 * code expansion goes straight to the base class. Renaming is a pair of calls: BeginRename stores
 * the item and seeds EditedName, and EndRename applies or drops the edit.
 */
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.IDE.Framework.ProjectSystem
{
	public class OuterFileTreeNode : TreeNodeBase<OuterFileTreeNode>, ICheckableNode
	{
		public readonly ProjectFileTreeModel Tree;
		public readonly ITreeNode Model;
		/// <summary>
		/// Cached result of Model.Kind; ClearIconCache nulls it and the Icon getter refills it on
		/// the next read.
		/// </summary>
		ObjectPair? _Icons;
		public readonly ProjectWorkspace.ProjectContext Project;
		string _ErrorText;
		bool _IsListening;
		public readonly OuterFileTreeNode Parent;
		bool _IsOnEvaluationPath;
		bool _IsChildrenSuppressed;
		HighlightSource _HighlightSource;
		bool _IsInjected;
		IEditablePhysicalItem _RenamedItem;
		string _EditedName;
		bool _IsMarked;

		public string ErrorText
		{
			get => _ErrorText;
			private set
			{
				_ErrorText = value;
				OnPropertyChanged("ErrorText");
			}
		}

		/// <summary>
		/// The early return on an unchanged value keeps a repeated call from adding the handler
		/// twice; the flag is updated even when Model is not an IEditorContainer.
		/// </summary>
		public void SetListening(bool listen)
		{
			if (listen == _IsListening)
				return;
			_IsListening = listen;

			if (Model is IEditorContainer container)
			{
				if (listen)
				{
					container.StateChanged += OnModelStateChanged;
					return;
				}
				container.StateChanged -= OnModelStateChanged;
			}
		}

		/// <summary>
		/// "Icons" drops the cached icon pair so the next Icon read fetches it again from the
		/// model; "StateFlags" refreshes IsBold.
		/// </summary>
		void OnModelStateChanged(IEditorContainer sender, MessageEventArgs2 args)
		{
			if (args.Message == "Icons")
			{
				ClearIconCache();
				OnPropertyChanged("Icon");
				return;
			}
			if (args.Message == "StateFlags")
				OnPropertyChanged("IsBold");
		}

		public bool IsBold => Model is IEditorContainer container && (container.Mode & ToggleMode.Enabled) != 0;

		public object Icon
		{
			get
			{
				if (!_Icons.HasValue)
					_Icons = Model.Kind;

				// Second is the expanded-state icon and is used only when present and the node is
				// expanded; otherwise First is shown.
				if (_Icons.Value.Second != null && GetIsExpanded())
					return _Icons.Value.Second;
				return _Icons.Value.First;
			}
		}

		public StatusOverlayIcons OverlayIcon
		{
			get
			{
				// An error outranks evaluation progress: a node with ErrorText that is also on the
				// evaluation path shows HasError.
				if (!string.IsNullOrEmpty(ErrorText))
					return StatusOverlayIcons.HasError;
				if (!_IsOnEvaluationPath)
					return StatusOverlayIcons.None;
				return StatusOverlayIcons.LoadInProgress;
			}
		}

		/// <summary>
		/// Yields this node first, then each parent up to the root; FindStateEntry reverses the
		/// sequence to walk root first.
		/// </summary>
		public IEnumerable<OuterFileTreeNode> Ancestors()
		{
			for (var node = this; node != null; node = node.Parent)
				yield return node;
		}

		public override string Name
		{
			get => Model.Label;
			// Assigned values are ignored; renaming goes through BeginRename and EndRename.
			set
			{
			}
		}

		internal OuterFileTreeNode(ProjectFileTreeModel tree, OuterFileTreeNode parent, ITreeNode model, FileItemState state) : base(null)
		{
			Parent = parent;
			Tree = tree;
			Model = model;
			// A project node supplies its own context and every other node inherits its parent's,
			// so a whole subtree shares one project; the value is null when neither source has
			// one.
			Project = (model as ProjectTreeNode)?.Project ?? parent?.Project;
			_Icons = Model.Kind;
			// The Default source takes the base path in the override, so the initial Pending-based
			// state is not written to the saved state.
			SetIsExpandedFromGUIThread(state.HasFlag(FileItemState.Pending), ExpandSource.Default);
		}

		public override string ToString()
		{
			return Model.Label;
		}

		/// <summary>
		/// Descends by each node's Name below the workspace node's TreeState; if any step yields
		/// null, the loop stops and the method returns null.
		/// </summary>
		internal FileTreeStateEntry FindStateEntry(bool create)
		{
			FileTreeStateEntry entry = null;
			foreach (var node in Ancestors().Reverse())
			{
				if (node.Model is WorkspaceNode2 workspaceNode)
					entry = workspaceNode.TreeState;
				else
					entry = entry.ProvideChildEntry(node.Name, create);

				if (entry == null)
					break;
			}
			return entry;
		}

		public virtual ColoredTextBlockCollection HighlightBlocks
		{
			get
			{
				// Blocks from a highlight source win and get the Name block as a prefix; otherwise
				// filter matches are highlighted case-insensitively, and null means no
				// highlighting at all.
				var blocks = _HighlightSource?.GetBlocks();
				if (blocks != null)
					return blocks.WithPrefixBlocks(new[] { new ColoredTextBlock(Name, 0, 0) });

				if (string.IsNullOrEmpty(Tree.TextFilter))
					return null;

				return ColoredTextBlockCollection.HighlightAll<TextHighlightKind>(Name, Tree.TextFilter, StringComparison.OrdinalIgnoreCase, TextHighlightKind.Match, null, null);
			}
		}

		public bool IsOnEvaluationPath
		{
			get => _IsOnEvaluationPath;
			set
			{
				if (value == _IsOnEvaluationPath)
					return;
				_IsOnEvaluationPath = value;
				OnPropertyChanged("IsOnEvaluationPath");
				OnPropertyChanged("OverlayIcon");
			}
		}

		public bool IsChildrenSuppressed
		{
			get => _IsChildrenSuppressed;
			set
			{
				if (value == _IsChildrenSuppressed)
					return;
				_IsChildrenSuppressed = value;
			}
		}

		/// <summary>
		/// Setting IsChildrenSuppressed raises no notification, so this value is only re-read when
		/// the view asks again.
		/// </summary>
		public override bool HasChildren => !IsChildrenSuppressed && Model.Flags.HasFlag(SearchFlags.Line);

		public double ComputedOpacity
		{
			get
			{
				if (!IsInjected)
					return 1.0;
				return 0.5;
			}
		}

		public bool IsInjected
		{
			get => _IsInjected;
			set
			{
				// Notifies even when the value is unchanged, and also refreshes ComputedOpacity
				// (0.5 when injected, 1.0 otherwise).
				_IsInjected = value;
				OnPropertyChanged("IsInjected");
				OnPropertyChanged("ComputedOpacity");
			}
		}

		public bool IsRenaming => _RenamedItem != null;

		public string EditedName
		{
			get => _EditedName;
			set
			{
				_EditedName = value;
				OnPropertyChanged("EditedName");
			}
		}

		internal bool IsMarked
		{
			get => _IsMarked;
			set => _IsMarked = value;
		}

		public override void SetIsExpandedFromGUIThread(bool expanded, ExpandSource source)
		{
			if (source == ExpandSource.User)
			{
				var entry = FindStateEntry(true);
				if (entry != null)
				{
					// Only deviations from the model's default are kept: with the Wrap flag set,
					// expanding stores null and collapsing stores false.
					if (expanded == Model.Flags.HasFlag(SearchFlags.Wrap))
						entry.IsExpanded = null;
					else
						entry.IsExpanded = expanded;
				}
				Tree.SetNodeExpanded(this, expanded);
				return;
			}
			base.SetIsExpandedFromGUIThread(expanded, source);
		}

		public void RefreshDisplay()
		{
			OnPropertyChanged("Name");
			OnPropertyChanged("HighlightBlocks");
		}

		/// <summary>
		/// Skips the saved-state recording that a User expansion performs.
		/// </summary>
		public void SetExpandedFromCode(bool expanded)
		{
			base.SetIsExpandedFromGUIThread(expanded, ExpandSource.Code);
		}

		public void BeginRename(IEditablePhysicalItem item)
		{
			_RenamedItem = item;
			EditedName = Name;
			OnPropertyChanged("IsRenaming");
		}

		public void EndRename(bool commit)
		{
			// Does nothing when no rename is in progress; the edit is cleared whether or not it is
			// committed.
			if (_RenamedItem == null)
				return;

			if (commit)
			{
				// The old path is read before Rename because the rename changes the item; the tree
				// hears of it only when the new path is valid.
				DocumentPath oldPath = _RenamedItem.FullPath;
				DocumentPath newPath = _RenamedItem.Rename(_EditedName);
				if (newPath.IsValid)
					Tree.RaiseDocumentPathsChanged(oldPath, newPath);
			}

			_RenamedItem = null;
			OnPropertyChanged("IsRenaming");
			OnPropertyChanged("Name");
		}

		public void SetError(Exception ex)
		{
			ErrorText = ex.Message;
			OnPropertyChanged("OverlayIcon");
		}

		/// <summary>
		/// After this call, every change reported by the source re-raises HighlightBlocks.
		/// </summary>
		public void SetHighlightSource(HighlightSource source)
		{
			_HighlightSource = source;
			_HighlightSource.AddChangedHandler(OnHighlightSourceChanged);
		}

		void OnHighlightSourceChanged(object sender, EventArgs e)
		{
			OnPropertyChanged("HighlightBlocks");
		}

		internal void ClearIconCache()
		{
			_Icons = null;
			OnPropertyChanged("Icon");
		}
	}
}
