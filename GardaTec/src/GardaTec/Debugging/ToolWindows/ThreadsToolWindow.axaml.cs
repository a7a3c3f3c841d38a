/*
 * Avalonia code-behind that holds the model and forwards user actions to it. Double-click and
 * button actions are run through Model_DispatcherContext, while a filter text change calls the
 * model directly.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DravidorDevTools.Debugging;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Trees;
using Avalonia;
using System;

namespace GardaTec.Debugging.ToolWindows
{
	public partial class ThreadsToolWindow : UserControl
	{
		public ModelImpl Model { get; }

		public ThreadsToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}
		private void HyperTreeGridBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			this.Model_DispatcherContext(Model.ActivateSelection);
			// Marking the event handled stops it from going on to other handlers.
			e.Handled = true;
		}

		private void BasicFilterBox_TextChanged(object sender, EventArgs e)
		{
			// Any text change makes every thread request its frames; any exception from the
			// request is discarded.
			try { Model.RequestFrames(); } catch { }
		}

		
		private void ExpandAllStacks_Click(object sender, RoutedEventArgs e)
			=> this.Model_DispatcherContext(() => Model.SetExpandedStateForAll(true));

		private void CollapseAllStacks_Click(object sender, RoutedEventArgs e)
			=> this.Model_DispatcherContext(() => Model.SetExpandedStateForAll(false));

		private void GoToStackView_Click(object sender, RoutedEventArgs e)
			=> this.Model_DispatcherContext(() => Model.GoToStackView());
	}
}
