using System;
using Avalonia.Controls;
using Dravidor.AI;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;
using System.Reflection;
using Dravidor.Core.Tools;
using Dravidor.NewRPC.Remoting;

namespace ObroVex.GUI.DialogWindows
{
	public class AgreementDialog : UserControl
	{
		readonly ICodingEngineService _Service;

		private AgreementDialog(ICodingEngineService service, ModelImpl model)
		{
			Model = model;
			_Service = service;

			InitializeComponent();
		}

		public ModelImpl Model { get; }

		#region Avalonia Generated Code

		#pragma warning disable CS0169, CS0414, CS0649
		#pragma warning disable IDE0051, IDE1006, CA1805, CA1822, CS0105
		[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
		[System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
		public void InitializeComponent(bool loadXaml = true)
		{
			if (loadXaml) {
				global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
			}
		}
		#pragma warning restore CS0169, CS0414, CS0649
		#pragma warning restore IDE0051, IDE1006, CA1805, CA1822, CS0105

		#endregion

		public struct AgreementSummary
		{
			public string Title, URL, ResourceName;
			public Assembly ResourceAssembly;
		}

		public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IWindowButtonsHandler<bool>
		{
			public string Title { get; }

			public ModelImpl(IMelriLorUIServices uiServices, AgreementSummary summary)
			{
				Title = summary.Title;
				LoadingTask = new PollingStatusMonitor.Task(uiServices.StatusMonitor.CreateTaskMonitor());
				LoadingTask.StartStatusPolling(
					(monitor) =>
					{
						string text = null;
						if (!string.IsNullOrEmpty(summary.URL))
						{
							var answer = ModelProgress.DeserializeObject<ModelAccessAgreement>(uiServices.Download.String($"{summary.URL}?ver={typeof(ModelEng).Assembly.GetName().Version}"));
							if (answer == null || answer.Text == null)
								throw new Exception(answer?.Error ?? "Failed to load agreement text");
							text = answer.Text;
						}
						else if (!string.IsNullOrEmpty(summary.ResourceName))
						{
							using var stm = summary.ResourceAssembly.GetManifestResourceStream(summary.ResourceName) ?? throw new Exception($"Missing agreement: {summary.ResourceName}");
							using var t = new System.IO.StreamReader(stm);
							text = t.ReadToEnd();
						}
						else
							throw new Exception("Missing agreement");

						AgreementText = text;
					},
					new StatusInfo("Loading...", -1));
			}

			public PollingStatusMonitor.Task LoadingTask { get; }

			private string _NoticeText;
			public string AgreementText { get => _NoticeText; set { _NoticeText = value; OnPropertyChanged(nameof(AgreementText)); } }

			public bool CompleteOrThrow(WindowButtonContext context)
			{
				if (context.Button is AcceptButton)
				{
					if (string.IsNullOrEmpty(AgreementText))
						throw new Exception("Please wait for the agreement to load.");
					return true;
				}
				return false;
			}

			public UserControl ConfigureWindowAndCreateControl(ICodingEngineService service, ModalContentWindow window, BottomButtonBar buttonBar)
			{
				window.Title = Title;
				buttonBar.CreateCustomButtons(new AcceptButton(), new DeclineButton());
				return new AgreementDialog(service, this);
			}

			class AcceptButton : IWindowButton
			{
				public string Text => "Accept";
				public bool IsDefault => false;
				public bool IsCancel => false;
			}

			class DeclineButton : IWindowButton
			{
				public string Text => "Decline";
				public bool IsDefault => false;
				public bool IsCancel => true;
			}
		}
	}
}
