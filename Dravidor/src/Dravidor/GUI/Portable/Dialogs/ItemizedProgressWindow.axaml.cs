/*
 * Shows a running task's progress in a window and closes it when the task completes. The
 * constructor subscribes to the task's Finished event and to the window's Loaded, Unloaded and
 * Closing events. CheckTaskExit runs on Loaded and, once loaded, on Finished, so a task that ends
 * before the window appears still gets handled. _ExitProcessed records that completion was seen,
 * so a later close doesn't cancel a finished task; Escape and the cancel handler both cancel the
 * task.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.Styling;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.Core.Tasks;
using Dravidor.GUI.Portable.AttachedProperties;

namespace Dravidor.GUI.Portable.Dialogs
{
	public partial class ItemizedProgressWindow : Window
	{
		readonly IRunningTask _Task;
		bool _Loaded, _ExitProcessed;

		public ItemizedProgressWindow(AppHost service, IRunningTask task)
		{
			Progress = task.Progress;
			InitializeComponent();
			_Task = task;
			_Task.Finished += _Task_Finished;
			Loaded += ItemizedProgressWindow_Loaded;
			this.Unloaded += ItemizedProgressWindow_Unloaded;
			Closing += ItemizedProgressWindow_Closing;
			Title = Progress.Title ?? "Running task...";
			service.AddFrameBar(this, mainGrid, 0);

			KeyEventHooks.AttachHandlerToRootElement(this, (s, e) =>
			{
				if (e.Key == Key.Escape)
					ItemizedProgressControl_CancelClicked(null, null);
			});
		}

		private void ItemizedProgressWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing before completion was processed, for example from the window frame, cancels
			// the still-running task.
			if (!_ExitProcessed)
				_Task?.Cancel();
		}

		private void _Task_Finished(object? sender, EventArgs e)
		{
			if (_Loaded)
				CheckTaskExit();
		}

		private void ItemizedProgressWindow_Unloaded(object? sender, RoutedEventArgs e)
		{
			_Task.Finished -= _Task_Finished;
		}

		private void ItemizedProgressWindow_Loaded(object? sender, RoutedEventArgs e)
		{
			_Loaded = true;
			CheckTaskExit();
		}

		void CheckTaskExit()
		{
			if (_Task.IsCompleted)
			{
				_ExitProcessed = true;
				// With completion text present and ShouldCloseOnCompletion false, the window stays
				// open so the text can be read.
				if (Progress.InstallationCompletionText == null || Progress.ShouldCloseOnCompletion)
					Close();
			}
		}

		public ProgressModel Progress { get; }

		private void ItemizedProgressControl_CancelClicked(object? sender, EventArgs e)
		{
			try
			{
				_Task.Cancel();
				// In that same completion-text case nothing else closes the window, so cancel
				// closes it here.
				if (Progress.InstallationCompletionText != null)
					Close();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		private void ItemizedProgressControl_DetailLevelChanged(object? sender, DetailLevelEventArgs ae)
		{
			var ae1 = ae;
			var service = AppHost.FindHost(this, false);
			if (service == null)
				return;
			// Manual sizing is needed for the explicit Height to stick; collapsing goes back to
			// sizing height to content.
			this.SizeToContent = SizeToContent.Manual;

			if (ae1.IsDetailedLogExpanded)
				service.Scheduler.Async(() => this.Height = ae1.FinalWindowHeight, DispatcherPriorityValue.UserInterface);
			else
				service.Scheduler.Async(() => this.SizeToContent = SizeToContent.Height, DispatcherPriorityValue.Synchronous);
		}
	}
}
