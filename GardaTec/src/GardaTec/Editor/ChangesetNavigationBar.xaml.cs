/*
 * A toolbar for reviewing a changeset: its buttons move between edits and approve or revert the
 * current edit or all of them on an IChangeReviewModel. Each action runs through CatchAndReport,
 * which hands exceptions to ErrorReporter3. The nested model exposes the pending count, document
 * path and split-view flag. It listens to SplitViewChanged only while the control is loaded, as
 * driven by Loaded and Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;

namespace GardaTec.Editor
{
	/// <summary>
	/// Interaction logic for ChangesetNavigationBar.xaml
	/// </summary>
	
	public partial class ChangesetNavigationBar : UserControl
	{
		public ModelImpl Model { get; }

		public ChangesetNavigationBar(IChangeReviewModel model, bool attachedMode=false)
		{
			Model = new ModelImpl(model, this) {AttachedMode = attachedMode};
			InitializeComponent();
			_GuiService = new ErrorReporter3(this);

			Loaded += (a, e) => Model.IsLoaded = true;
			Unloaded += (a, e) => Model.IsLoaded = false;
		}

		/// <summary>
		/// Exceptions are caught and reported rather than rethrown; if _GuiService is null they are
		/// dropped.
		/// </summary>
		void CatchAndReport(Action TryAction)
		{
			try 
			{
				TryAction.Invoke();
			}
			catch (Exception ex)
			{
				_GuiService?.Report(ex);
			}
		}

		private void PreviousEdit_Click(object sender, RoutedEventArgs e)
		{
			// true moves to the previous edit, false to the next.
			CatchAndReport(() => Model.ChangeSetModel.NavigateTo(true));
		}

		private void NextEdit_Click(object sender, RoutedEventArgs e)
		{
			CatchAndReport(() => Model.ChangeSetModel.NavigateTo(false));
		}

		private void ApproveCurrent_Click(object sender, RoutedEventArgs e)
		{
			// false approves the selected edit, true reverts it.
			CatchAndReport(() => Model.ChangeSetModel.CompleteSelected(false));
		}

		private void RevertCurrent_Click(object sender, RoutedEventArgs e)
		{
			CatchAndReport(() => Model.ChangeSetModel.CompleteSelected(true));
		}

		private void ApproveAll_Click(object sender, RoutedEventArgs e)
		{
			CatchAndReport(() => Model.ChangeSetModel.Finish(ChangeSetConstants.AllChanges));
		}

		private void RevertAll_Click(object sender, RoutedEventArgs e)
		{
			CatchAndReport(() =>
			{
				// Reverting all asks for confirmation first; when there is no main GUI controller
				// the ?? false result means nothing is reverted.
				if (_GuiService.GetMainIDEGUIController()?.Dialogs.ShowMessageYesNo("Do you want to revert all changes suggested in this edit?", Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question)??false)
					Model.ChangeSetModel.FinishAndRevert(ChangeSetConstants.AllChanges);
			});
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Read straight from the review model; the change notice is raised from
			/// ChangesChanged.
			/// </summary>
			public int NumberOfRemainingEdits => ChangeSetModel.PendingCount;

			public string FileName => ChangeSetModel.DocumentPath;

			public bool SupportsAdvancedOptions => ChangeSetModel.IsSupported;

			public bool AttachedMode { get { return _AttachedMode; } set { _AttachedMode = value; OnPropertyChanged(nameof(AttachedMode)); } }

			/// <summary>
			/// Writes through to the review model's ShowSplitView and notifies bindings.
			/// </summary>
			public bool SideBySideView { get { return ChangeSetModel.ShowSplitView; } set { ChangeSetModel.ShowSplitView = value; OnPropertyChanged(nameof(SideBySideView)); } }
			public bool IsLoaded
			{
				get { return _IsLoaded; }
				set
				{
					// The guard keeps repeated Loaded or Unloaded events from adding or removing
					// the handler more than once.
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

			private void ChangeSetModel_VisualPropertyChanged(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(SideBySideView));
			}

			public ModelImpl(
				IChangeReviewModel model,
				object control)
			{
				ChangeSetModel = model;
				// Subscribed once here regardless of IsLoaded, so the count notice is raised even
				// while the control is unloaded.
				ChangeSetModel.ChangesChanged += ChangeSetModel_ChangesCompleted;
				Control = control;
			}

			private void ChangeSetModel_ChangesCompleted(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(NumberOfRemainingEdits));
			}
		}
	}
}
