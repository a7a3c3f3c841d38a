using Avalonia.Controls;
using Dravidor.Core.Tools;
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dravidor.IDE.GUI.Documents
{
	/// <summary>
	/// The bar above a source editor: the top-level scope of the outline and the member within it
	/// that holds the outline's selection, plus whatever the outline augmenters attached to it.
	/// Picking a scope or a member selects that node in the outline, which moves the editor there.
	/// </summary>
	public partial class ModularNavigationBar : UserControl
	{
		public ModularNavigationBar(ModelImpl model)
		{
			// Set before InitializeComponent because the XAML grid binds to Model once, and Model
			// raises no change notification.
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		private void Scope_DropDownOpened(object sender, EventArgs e)
		{
			try
			{
				Model.RefreshRootNodes();
			}
			catch (Exception exc)
			{
				AppHost.ReportException(this, exc);
			}
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IEditorBar, IDisposable
		{
			public readonly ModularNavigationBar Bar;
			SemanticOutline2 _Outline;
			Action _Unsubscribe;
			bool _Updating;

			PresentableSemanticOutlineNode _SelectedRoot, _SelectedMember;

			public ObservableCollection<PresentableSemanticOutlineNode> RootNodes { get; } = new ObservableCollection<PresentableSemanticOutlineNode>();
			public ObservableCollection<PresentableSemanticOutlineNode> MemberNodes { get; } = new ObservableCollection<PresentableSemanticOutlineNode>();

			/// <summary>
			/// The controls of the attachments, in the order they were added; an attachment that is
			/// itself a control is shown as is.
			/// </summary>
			public ObservableCollection<INavigationBarAttachment> Attachments { get; } = new ObservableCollection<INavigationBarAttachment>();

			/// <summary>
			/// presenter and documentState are the document the bar belongs to; the bar reads only
			/// the outline.
			/// </summary>
			public ModelImpl(object presenter, object documentState, SemanticOutline2 outline)
			{
				_Outline = outline ?? throw new ArgumentNullException(nameof(outline));

				EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource>> handler = (s, e) => OnOutlineSelectionChanged(e.New);
				_Outline.SubscribeSelectionChanged(handler);
				_Unsubscribe = () => outline.UnsubscribeSelectionChanged(handler);

				Bar = new ModularNavigationBar(this);
				RefreshRootNodes();
			}

			/// <summary>
			/// Re-reads the top-level nodes; the outline rebuilds them after each parse, so this
			/// runs whenever the scope list is opened.
			/// </summary>
			public void RefreshRootNodes()
			{
				if (_Outline == null)
					return;
				var selected = _SelectedRoot;
				_Updating = true;
				try
				{
					RootNodes.Clear();
					foreach (var node in _Outline.GetRootNodes() ?? Enumerable.Empty<PresentableSemanticOutlineNode>())
						RootNodes.Add(node);
					// A rebuilt outline has new node objects; the old selection is found again by name.
					SetSelectedRoot(selected == null ? null : RootNodes.FirstOrDefault(n => n == selected) ?? RootNodes.FirstOrDefault(n => n.Name == selected.Name));
				}
				finally
				{
					_Updating = false;
				}
			}

			public PresentableSemanticOutlineNode SelectedRoot
			{
				get => _SelectedRoot;
				set
				{
					if (_SelectedRoot == value)
						return;
					SetSelectedRoot(value);
					if (!_Updating && value != null)
						SelectInOutline(value);
				}
			}

			public PresentableSemanticOutlineNode SelectedMember
			{
				get => _SelectedMember;
				set
				{
					if (_SelectedMember == value)
						return;
					_SelectedMember = value;
					OnPropertyChanged(nameof(SelectedMember));
					if (!_Updating && value != null)
						SelectInOutline(value);
				}
			}

			void SetSelectedRoot(PresentableSemanticOutlineNode root)
			{
				_SelectedRoot = root;
				OnPropertyChanged(nameof(SelectedRoot));
				MemberNodes.Clear();
				if (root != null)
					foreach (var child in root.ChildrenIfCanRecurse)
						MemberNodes.Add(child);
				if (_SelectedMember != null && !MemberNodes.Contains(_SelectedMember))
				{
					_SelectedMember = null;
					OnPropertyChanged(nameof(SelectedMember));
				}
			}

			void SelectInOutline(PresentableSemanticOutlineNode node)
			{
				_Outline?.SelectNode(node, null);
			}

			/// <summary>
			/// Follows a selection made elsewhere (the caret, the outline tool window): the node's
			/// top-level ancestor becomes the scope and the node under it the member.
			/// </summary>
			void OnOutlineSelectionChanged(PresentableSemanticOutlineNode node)
			{
				var chain = new List<PresentableSemanticOutlineNode>();
				for (var n = node; n != null; n = n.Parent)
					chain.Insert(0, n);

				_Updating = true;
				try
				{
					var root = chain.FirstOrDefault();
					if (root != null && !RootNodes.Contains(root))
					{
						RootNodes.Clear();
						foreach (var r in _Outline?.GetRootNodes() ?? Enumerable.Empty<PresentableSemanticOutlineNode>())
							RootNodes.Add(r);
						if (!RootNodes.Contains(root))
							RootNodes.Add(root);
					}
					SetSelectedRoot(root);
					_SelectedMember = chain.Count > 1 ? chain[1] : null;
					OnPropertyChanged(nameof(SelectedMember));
				}
				finally
				{
					_Updating = false;
				}
			}

			/// <summary>
			/// Shows the attachment on the bar until the returned handle is disposed.
			/// </summary>
			public IDisposable AddAttachment(INavigationBarAttachment attachment)
			{
				if (attachment == null)
					return null;
				Attachments.Add(attachment);
				return new DisposeHelper(() => Attachments.Remove(attachment));
			}

			public void Dispose()
			{
				_Unsubscribe?.Invoke();
				_Unsubscribe = null;
				_Outline = null;
				Attachments.Clear();
				RootNodes.Clear();
				MemberNodes.Clear();
			}

			#region IEditorBar
			public Control Control => Bar;
			public Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge { get; } = Dravidor.GUI.Portable.AdvancedEditor.PortableDirection.Top;
			public int Order => 0;
			#endregion
		}
	}
}
