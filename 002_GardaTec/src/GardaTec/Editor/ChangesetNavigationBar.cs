using System;
using DravidorDevTools.ApplicationLogic.Editor;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using DravidorPortableGUI.Common.GUIServices;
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

			public readonly ChangeSetModel ChangeSetModel;

			public ModelImpl(ChangeSetModel model, object control)
			{
				ChangeSetModel = model;
				ChangeSetModel.ChangesCompleted += ChangeSetModel_ChangesCompleted;
				Control = control;
			}

			private void ChangeSetModel_ChangesCompleted(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(NumberOfRemainingEdits));
			}

			public int NumberOfRemainingEdits => ChangeSetModel.NumberOfRemainingEdits;
			public string FileName => ChangeSetModel.FileName;
			public bool SupportsAdvancedOptions => ChangeSetModel.SupportsAdvancedOptions;
			public bool SideBySideView
			{
				get => ChangeSetModel.SideBySideView;
				set
				{
					ChangeSetModel.SideBySideView = value;
					OnPropertyChanged(nameof(SideBySideView));
				}
			}
			public bool CollapseUnchangedItems
			{
				get => ChangeSetModel.CollapseUnchangedItems;
				set
				{
					ChangeSetModel.CollapseUnchangedItems = value;
					OnPropertyChanged(nameof(CollapseUnchangedItems));
				}
			}

			/// <summary>
			/// Subscribes only while the control is loaded and only on an actual change, so the
			/// handler is never added twice or removed without having been added.
			/// </summary>
			public bool IsLoaded
			{
				get { return _IsLoaded; }
				set
				{
					if (_IsLoaded != value)
					{
						if (value)
							ChangeSetModel.VisualPropertyChanged += ChangeSetModel_VisualPropertyChanged;
						else
							ChangeSetModel.VisualPropertyChanged -= ChangeSetModel_VisualPropertyChanged;
						_IsLoaded = value;
					}
				}
			}

			public object Control { get; }
			/// <summary>
			/// Visual changes raised by the model only refresh the SideBySideView binding.
			/// </summary>
			private void ChangeSetModel_VisualPropertyChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(SideBySideView));
			bool _IsLoaded;
		}

		public ModelImpl Model { get; }
		GUIService _GuiService;

		public ChangesetNavigationBar(ChangeSetModel model, bool attachedMode = false)
		{
			// Model is set before InitializeComponent because it has no change notification and
			// the XAML binds to it through the ancestor lookup.
			Model = new ModelImpl(model, this) { AttachedMode = attachedMode };
			InitializeComponent();
			_GuiService = new GUIService(this);
			Loaded += (e, i) => Model.IsLoaded = true;
			Unloaded += (m, p) => Model.IsLoaded = false;
		}
		/// <summary>
		/// Keeps model exceptions from escaping the click handlers by reporting them instead.
		/// </summary>
		private void CatchAndReport(Action action)
		{
			try { action(); }
			catch (Exception e)
			{ _GuiService?.ReportException(e); }
		}

		/// <summary>
		/// MovetoNextItem(true) steps backwards and false steps forwards.
		/// </summary>
		private void PreviousEdit_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.MovetoNextItem(true));
		private void NextEdit_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.MovetoNextItem(false));
		/// <summary>
		/// ApproveOrRevertCurrentItem(false) approves; true reverts.
		/// </summary>
		private void ApproveCurrent_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.ApproveOrRevertCurrentItem(false));
		private void RevertCurrent_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.ApproveOrRevertCurrentItem(true));
		private void ApproveAll_Click(object sender, RoutedEventArgs e) => CatchAndReport(() => Model.ChangeSetModel.Finish());
		private void RevertAll_Click(object sender, RoutedEventArgs e) => CatchAndReport(() =>
		{
			// Reverts only on explicit confirmation; when no services are available, this counts
			// as a refusal.
			if (_GuiService.GetServices()?.MessageBoxService.PromptForConfirmation("Do you want to revert all changes suggested in this edit?", CommonMessageBoxImageType.Question) ?? false)
				Model.ChangeSetModel.Revert();
		});
	}
}
