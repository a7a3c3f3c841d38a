/*
 * An expression list shown below a line of the source editor. ModelImpl creates its own control in
 * its constructor and exposes the collection's tree for it to show. After each layout pass the
 * grid reports the nodes it presented, and the model forwards them to the collection. The context
 * menu is built for the node selected at that moment.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools;
using DravidorDevTools.Debugging;
using System.Linq;
using GardaTec.Debugging.ToolWindows;

namespace GardaTec.Debugging.Watch
{
	/// <summary>(An Avalonia control: it is shown below a line of the source editor, Dravidor's AdvancedEditorPresenter.)</summary>
	public partial class LineAttachedExpressionList : Avalonia.Controls.UserControl
	{
		public ModelImpl Model { get; }

		public LineAttachedExpressionList(ModelImpl model, DebugExpressionContext debugToolWindowModels)
		{
			Model = model;
			InitializeComponent();
			var menuController = new DebugExpressionMenuBuilder(debugToolWindowModels);
			// The builder lambda runs on each menu request, so it reads gridBox.SelectedItem
			// afresh every time.
			ContextMenuBinder.BindContextMenu(gridBox, e => menuController.BuildContextMenu(e, gridBox.SelectedItem as DebugExpressionNode, ErrorReporter2.FindHost(this, true), null));
		}

		private void gridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
			=> Model.OnNodesPresented(e.PresentedItems.OfType<DebugExpressionNode>().ToArray());

		public partial class ModelImpl : NotifyPropertyChangedImpl, IClosableOverlay
		{
			readonly LineAttachedExpressionList _Control;
			readonly ExpressionCollection _Collection;

			public ObservableTree<DebugExpressionNode> Tree => _Collection.Tree;

			public ModelImpl(ExpressionCollection collection, DebugExpressionContext debugToolWindowModels)
			{
				// Model and control are made together; PresentableControl returns this one control
				// for the model's lifetime.
				_Control = new LineAttachedExpressionList(this, debugToolWindowModels);
				_Collection = collection;
			}

			public object PresentableControl => _Control;

			public event ChangeEventHandler<IClosableOverlay> RequestingClose;

			public void OnIsDisplayedChanged(bool visible)
			{
			}

			internal void OnNodesPresented(DebugExpressionNode[] visibleNodes)
				=> _Collection.OnNodesPresented(visibleNodes);
		}
	}
}
