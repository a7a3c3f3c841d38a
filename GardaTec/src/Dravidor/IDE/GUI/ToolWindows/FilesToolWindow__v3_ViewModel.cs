/*
 * View model for the files tool window, built on the IDE's open-file tree. The constructor
 * subscribes to project-tree replacement, document-list and tree property changes, and registers
 * an "open documents only" filter plus a rename command target. Tree property changes are
 * marshalled to the main thread and turned into toolbar updates for the selected special node. The
 * remaining methods act on the tree's selected node: opening it, syncing it with the active
 * editor, routing keys to its command target and preselecting names during rename. Between layout
 * passes, the model tracks which nodes are newly visible.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.Framework;
using Dravidor.IDE.Framework.Documents;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dravidor.Core.Tools;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.IDE.AIWorkbenchBundle;

namespace Dravidor.IDE.GUI.ToolWindows
{
	public partial class FilesToolWindow
	{
		public class ViewModel : ToolWindow_v2
		{
			#region Model Props
			/// <summary>
			/// Last presentation sent to ApplyToolbarControls; DoApplyControls compares against it
			/// by reference to skip repeated updates.
			/// </summary>
			ToolbarPresentation? _ToolbarControls = null;

			/// <summary>
			/// Compared by reference in DocumentManager_OpenDocumentsChanged to tell whether this
			/// filter is the one applied.
			/// </summary>
			FileTreeFilter? _OpenFileFilter;

			private readonly IDECore _IDE;

			public FileTree Tree => _IDE.Workspace.ProjectTreeHost.OpenFileTree;

			public ViewModel(IDEInstance ide, object view) : base(ide, ide.Strings("Files"), view, "Files", ToolWindowIcons.Files)
			{
				_IDE = ide.Core;
				// A replaced project tree turns the attached filter off and clears the text
				// filter.
				_IDE.Workspace.ProjectTreeHost.ProjectTreeReplaced += (object? sender, EventArgs e) => ResetState();

				_IDE.Workspace.DocumentManager.OpenDocumentsChanged += DocumentManager_OpenDocumentsChanged;
				_IDE.Workspace.ProjectTreeHost.OpenFileTree.PropertyChanged += FileTree_PropertyChanged;
				// Makes the workspace node's "Rename" command reach RenameCommandImpl, which acts
				// on this model's tree.
				_IDE.Workspace.SystematicNode.GetObjectContext().GetCommandTargetRegistry().AddTarget(_IDE.Workspace.SystematicNode, new RenameCommandImpl(this));

				// Each time the lambda runs, it builds a fresh array of entries from the visible
				// documents, so the filter never enumerates the live document collection.
				_OpenFileFilter = new FileTreeFilter(() =>
				{
					return _IDE.Workspace.DocumentManager.AllUserVisibleDocuments.
					ArraySelect(m => new FileTreeEntry(m.FullPath, m.OwningProject, null)); //Clone to avoid concurrent modification

				},
																		"Show open documents only", FileTreeFilterKind.OpenDocuments, 1000);

				_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.RegisterCustomFilter(_OpenFileFilter);
				// These three getters read straight from Filters, so any filter change must raise
				// their notifications for bindings to refresh.
				_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.FilterChanged += () =>
				{
					NotifyPropertyChanged(nameof(ApplyAttachedFilter));
					NotifyPropertyChanged(nameof(AttachedFilterText));
					NotifyPropertyChanged(nameof(AttachedFilterIcon));
				};

			}
			#endregion
			#region Properties
			/// <summary>
			/// "Filter" plus the shortcut suffix of the Files tool window command.
			/// </summary>
			public string FilterTip => "Filter" + SystematicNode.GetCommandManager().GetCommandShortcut(CommonToolWindowType.Files).ToShortcutSuffix();

			public StatusOverlayIcons ProgressIcon => StatusOverlayIcons.LoadInProgress;

			public override bool ShouldKeepForPerspective(PerspectiveSet set, bool? solutionOpen) => true;

			public override bool DisposeOnClose => false;

			public event Action<ToolbarPresentation>? ApplyToolbarControls;

			#endregion
			#region Properties with side effects
			/// <summary>
			/// With no custom filter applied, the getter returns false and the setter changes
			/// nothing but still raises the notification.
			/// </summary>
			public bool ApplyAttachedFilter
			{
				get => _IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter?.IsSelected ?? false;
				set
				{
					if (_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter != null)
						_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter.IsSelected = value;
					NotifyPropertyChanged(nameof(ApplyAttachedFilter));
				}
			}
			public string? AttachedFilterText => _IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter?.LocalizedName;

			public object? AttachedFilterIcon => _IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter?.LocalizedIcon;
			#endregion
			#region Event handlers
			/// <summary>
			/// Tree property changes can arrive on any thread; toolbar work runs inline on the main
			/// thread and is queued there otherwise.
			/// </summary>
			private void FileTree_PropertyChanged(object? sender, PropertyChangedEventArgs e)
			{
				if (_IDE.Dispatching.GetMainThreadDispatcher().IsOnThisThread())
					DoApplyControls();
				else
					_IDE.Dispatching.GetMainThreadDispatcher().BeginInvoke(DoApplyControls, InvokePriority.Normal);
			}

			/// <summary>
			/// Example: selecting a SpecialFileTreeNode with presentation P raises the event with
			/// P. Selecting a plain node raises it with null, so the view clears its dynamic
			/// controls. Reselecting a node with the same P raises nothing.
			/// </summary>
			private void DoApplyControls()
			{
				var presentation = (_IDE.Workspace.ProjectTreeHost.OpenFileTree.SelectedNode?.Node as SpecialFileTreeNode)?.ToolbarPresentation;
				if (presentation != _ToolbarControls)
				{
					ApplyToolbarControls?.Invoke(presentation);
					_ToolbarControls = presentation;
				}
			}
			#endregion
			#region Misc
			public override void OnDockAction(Dravidor.IDE.Interfaces.GUI.FloatingDocumentHandle h)
			{
				// Stores the dock placement on the tree's presentation before the base handling
				// runs.
				_IDE.Workspace.ProjectTreeHost.OpenFileTree.Presentation.DockPlacement = DockPlacementMapper.FromDockAction(h);
				base.OnDockAction(h);
			}

			private void DocumentManager_OpenDocumentsChanged(object? sender, EventArgs e)
			{
				// Refreshes only when the open-documents filter is both applied and selected;
				// otherwise the document list does not affect the tree.
				if (ApplyAttachedFilter) //Need to update the filter to reflect the new document list
					if (ReferenceEquals(_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.AppliedCustomFilter, _OpenFileFilter))
						_IDE.Workspace.ProjectTreeHost.OpenFileTree.Filters.Update();
			}

			private void ResetState()
			{
				ApplyAttachedFilter = false;
				Tree.TextFilter = null;
			}

			/// <summary>
			/// A folder node may handle activation itself and, if it does, nothing else happens.
			/// Nodes flagged File open and activate with their owning project.
			/// </summary>
			public void OpenSelectedDocument()
			{
				var selected = Tree.SelectedNode;
				if (selected is OuterFileTreeNode otn)
				{
					if (otn.Node.CustomState.HasFlag(FileTreeNodeCustomState.Folder))
					{
						if ((otn.Node as SpecialFileTreeNode)?.TryHandleActivation() ?? false)
							return;
					}
					if (otn.Node.CustomState.HasFlag(FileTreeNodeCustomState.File))
						_IDE.OpenDocument(otn.Node.SourcePath, otn.OwningProject?.Project, DocumentOpenFlags.Activate);
				}
			}

			public void RebuildContextMenu(ContextMenu target, OuterFileTreeNode? menuTarget)
			{
				_IDE.RebuildContextMenu(target, menuTarget?.Node?.DataItem);
			}

			/// <summary>
			/// Only text documents are located; any other active document, or none, does nothing.
			/// After locating, focus moves to this window.
			/// </summary>
			public void SynchronizeSelection()
			{
				var activeDocument = _IDE.Workspace.EditorHost.GetActiveDocument() as TextDocument;
				if (activeDocument != null)
				{
					_IDE.Workspace.ProjectTreeHost.OpenFileTree.LocateAndSelectOrExpand(activeDocument.Document.FullPath, activeDocument.Document.OwningProject);
					Spot?.SetFocus(FocusOrigin.Programmatic);
				}

			}
			/// <summary>
			/// Returns true only when the selected item's command target runs a matching shortcut;
			/// the target is disposed afterwards.
			/// </summary>
			public bool TryHandleKey(Avalonia.Input.Raw.RawKeyEventArgs e)
			{
				if (Tree.SelectedNode?.Node?.DataItem is not ISystematicObject handler)
					return false;
				using (var target = handler.SystematicNode?.GetCommandManager()?.GetCommandTargetOrNull(this))
					return target?.ExecuteKeyShortcut(e.ToShortcutString()) == true;
			}
			#endregion
			/// <summary>
			/// Selects the name before the last dot: for "report.txt" the index is 6, so 0 to 6
			/// selects "report"; with no dot the whole text is selected. The text and index are
			/// captured first, and selection is queued at input priority.
			/// </summary>
			public void PreselectFileName(Avalonia.Controls.TextBox textBox)
			{
				var box = textBox;
				var text = box.Text ?? "";
				var idx = text.LastIndexOf('.');
				_IDE.Dispatching.GetMainThreadDispatcher().BeginInvoke(() =>
				   {     
					   int endIndex = idx >= 0 ? idx : text.Length;
					   box.SelectionStart = 0;
					   box.SelectionEnd = endIndex;
					   box.Focus();
				   }, InvokePriority.Input);
			}

			/// <summary>
			/// Nodes visible after the previous layout pass; null before the first pass.
			/// </summary>
			HashSet<OuterFileTreeNode>? _PresentedItems = null;
			/// <summary>
			/// Example: if the previous set is {A,B} and the new one is {B,C}, C is set fresh, A is
			/// cleared and B is left alone. Null input counts as empty, which clears every previous
			/// node.
			/// </summary>
			public void OnLayoutPassCompleted(object[] presentedItems)
			{
				var presented = presentedItems?.OfType<OuterFileTreeNode>().ToHashSet() ?? [];
				foreach (var node in presented)
				{
					if (_PresentedItems?.Contains(node) != true)
						node.SetFreshlyPresented(true);
				}
				foreach (var node in _PresentedItems ?? [])
				{
					if (presented?.Contains(node) != true)
						node.SetFreshlyPresented(false);
				}

				_PresentedItems = presented;
			}
		}

		public class RenameCommandImpl : SystematicCommandTarget<IEditablePhysicalItem>, ISystematicCommandTargetWithNewCommands
		{
			#region Csrs
			ViewModel _Model;
			public RenameCommandImpl(ViewModel model)
			{
				_Model = model;
			}
			#endregion
			#region Commands
			/// <summary>
			/// Starts in-place editing only for a renameable item whose path equals the selected
			/// tree node's path; otherwise does nothing.
			/// </summary>
			[NamedCommand("File Tree", "Rename")]
			public void Rename(ArgumentAccessor acc)
			{
				var item = GetTarget(acc);
				if (item.CanRename)
				{
					if (_Model.Tree.SelectedNode?.Node?.SourcePath == item.FullPath)
						_Model.Tree.SelectedNode.OutsideEdit(item);
				}
			}
			#endregion
		}
	}
}
