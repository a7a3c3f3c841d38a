/*
 * A modal dialog tells the user that a feature will need a paid edition and offers three actions.
 * The dialog host calls ModelImpl.ConfigureWindowAndCreateControl, which stores the service and
 * window, leaves only Cancel on the button bar and builds the view. Each button click then calls
 * one model method and shows any exception instead of letting it escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Licensing;

namespace ObroVex.GUI.DialogWindows
{
	public partial class FeatureDialog : UserControl
	{
		public ModelImpl Model { get; }
		readonly GUIService _Service;
		/// <summary>
		/// Private, so views are created only through the model's ConfigureWindowAndCreateControl.
		/// </summary>
		FeatureDialog(GUIService service, ModelImpl model)
		{
			Model = model;
			_Service=service;
			InitializeComponent();
		}

		private void Start_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Start();
			}
			catch (Exception ex)
			{
				GUIService.ShowException(this, ex);
			}
		}

		private void Get_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Get();
			}
			catch (Exception ex)
			{
				GUIService.ShowException(this, ex);
			}
		}

		private void Enter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Enter();
			}
			catch (Exception ex)
			{
				GUIService.ShowException(this, ex);
			}
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IDialogContentModel<bool>
		{
			private readonly AICodingEngine _Engine;
			public ModelImpl(string Operation, string EditionName, AICodingEngine engine)
			{
				// Capitalizes only the first letter, so "export" gives "Export will require...";
				// an empty Operation throws here.
				Feature = Operation[0].ToString().ToUpper() + Operation.Substring(1) + " will require a paid edition of " + EditionName + " in the future." +
				                      " You can go back to using other features, purchase an early access license that will work with the stable release, or continue in trial mode.";
				_Engine = engine;
			}

			public string Feature { get; }

			public bool CompleteOrThrow(EditionRequirement edition)
			{
				// Accepts every edition, so completing the dialog never fails.
				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(GUIService service, ModalContentWindow window,
				BottomButtonBar bar)
			{
				_GUIService = service;
				_Window = window;
				bar.CommonButtons = CommonBarButton.Cancel;
				return new FeatureDialog(service, this);
			}

			/// <summary>
			/// Clears the active license, then closes; relies on _Window having been set during
			/// configuration.
			/// </summary>
			public void Start()
			{
				_Engine.SetActiveLicense(null);
				_Window.Close();
			}

			public void Get()
			{
				GUIService.OpenBrowser("https://store.example/buy");
			}

			public void Enter()
			{
				// The window is closed only after this call returns.
				LicenseManagementTasks.ShowLicenseManagementAndBuyDialog(_GUIService, _Engine);
				_Window.Close();
			}

			private GUIService _GUIService;
			private ModalContentWindow _Window;
		}
	}
}
