/*
 * Shows a bar for stepping through the pending edits of a change review model, completing the
 * selected edit, or finishing all of them. A nested model wraps the review model for binding. It
 * raises a change for the remaining-edit count whenever the review model reports changes, and it
 * listens for split-view changes only while the control is loaded. Each button handler runs its
 * action through a wrapper that reports any exception to the app host instead of letting it
 * escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Data;
using DravidorDevTools.Editor;
namespace GardaTec.Editor
{
	public partial class ChangesetNavigationBar : UserControl
	{
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public bool AttachedMode
			{
				get { return _AttachedMode; }
				set
				{
					_AttachedMode = value;
					OnPropertyChanged(nameof(AttachedMode));
				}
			}
			private bool _AttachedMode;

			public readonly IChangeReviewModel ChangeSetModel;

			public ModelImpl(IChangeReviewModel model, object control)
			{
				ChangeSetModel = model;
				// NumberOfRemainingEdits is computed on each read, so bound views only refresh
				// when this notification is raised.
				ChangeSetModel.ChangesChanged += ChangeSetModel_ChangesCompleted;
				Control = control;
			}

			private void ChangeSetModel_ChangesCompleted(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(NumberOfRemainingEdits));
			}

			public int NumberOfRemainingEdits => ChangeSetModel.PendingCount;
			public string FileName => ChangeSetModel.DocumentPath;
			public bool SupportsAdvancedOptions => ChangeSetModel.IsSupported;
			public bool SideBySideView
			{
				get => ChangeSetModel.ShowSplitView;
				set
				{
					ChangeSetModel.ShowSplitView = value;
					// The split-view flag lives in the review model, so this notification tells
					// bound views to re-read it.
					OnPropertyChanged(nameof(SideBySideView));
				}
			}

			public bool IsLoaded
			{
				get { return _IsLoaded; }
				set
				{
					// Checking for a real change stops repeated Loaded or Unloaded events from
					// adding the handler twice or removing one that was never added.
					if (_IsLoaded != value)
					{
						if (value)
							ChangeSetModel.SplitViewChanged += ChangeSetModel_VisualPropertyChanged;
						else
							ChangeSetModel.SplitViewChanged -= ChangeSetModel_VisualPropertyChanged;
						_IsLoaded = value;
					}
				}
			}

			public object Control { get; }
			private void ChangeSetModel_VisualPropertyChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(SideBySideView));
			bool _IsLoaded;
		}

		public ModelImpl Model { get; }

		public ChangesetNavigationBar(IChangeReviewModel model, bool attachedMode = false)
		{
			Model = new ModelImpl(model, this) { AttachedMode = attachedMode };
			InitializeComponent();
			// IsLoaded follows the control entering and leaving the visual tree.
			Loaded += (e, i) => Model.IsLoaded = true;
			Unloaded += (m, p) => Model.IsLoaded = false;
		}
		private void CatchAndReport(Action action)
		{
			try { action(); }
			catch (Exception e)
			{ AppHost.ReportException(this, e); }
		}

		/// <summary>
		/// Only the boolean argument differs between each pair of handlers.
		/// </summary>
		private void PreviousEdit_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.NavigateTo(true));
		private void NextEdit_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.NavigateTo(false));
		private void ApproveCurrent_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.CompleteSelected(false));
		private void RevertCurrent_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.CompleteSelected(true));
		private void ApproveAll_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.Finish(ChangeSetConstants.AllChanges));
		private void RevertAll_Click(object sender, RoutedEventArgs e) => CatchAndReport(() =>
		{
			// A full revert needs a yes in the host's message box. If no host is found, the null
			// result is not true, so nothing is reverted.
			if (AppHost.FindHost(this)?.Messages.Ask("Do you want to revert all changes suggested in this edit?", CommonMessageBoxImageType.Question) == true)
				Model.ChangeSetModel.FinishAndRevert(ChangeSetConstants.AllChanges);
		});
	}
}
