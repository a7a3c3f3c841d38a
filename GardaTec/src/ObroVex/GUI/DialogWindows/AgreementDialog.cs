/*
 * Shows an agreement text and reports whether the user accepted it. The text is loaded from a URL
 * or from an embedded resource. ModelImpl starts a background task in its constructor that fetches
 * the text and sets AgreementText. The window gets Accept and Decline buttons, and CompleteOrThrow
 * returns true only for Accept once the text has loaded.
 */
using Dravidor.Core.Tools;
using ObroVex.Engine;
using System;
using System.IO;
using Avalonia.Controls;
using System.Reflection;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;

namespace ObroVex.GUI.DialogWindows
{
	public partial class AgreementDialog : UserControl
	{
		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
		{
			public string Title { get; }
			public ModelImpl(IWorkspaceContext context, AgreementSummary summary)
			{
				Title = summary.Title;
				var ide = context;
				LoadingTask = new BackgroundTask(ide.Cache.ProductVersion);
				LoadingTask.StartAndWaitAsync(taskContext =>
				{
					string text = null;
					// A URL takes precedence over a resource name. The engine assembly's version
					// is appended as the "ver" query parameter.
					if (!string.IsNullOrEmpty(summary.URL))
					{
						var res = ConfigSerializer.Deserialize<ModelAccessAgreement>(ide.Services.DownloadText(summary.URL + "?ver=" + typeof(AIEditingEngine).Assembly.GetName().Version, null), new Type[0]);
						// A null result or null text throws, using the server's Error message when
						// there is one.
						if (res == null || res.Text == null)
							throw new Exception(res?.Error ?? "Failed to load agreement text");
						text = res.Text;
					}
					else if (!string.IsNullOrEmpty(summary.ResourceName))
					{
						using (var s = summary.ResourceAssembly.GetManifestResourceStream(summary.ResourceName))
						{
							// GetManifestResourceStream returns null for an unknown name, which is
							// reported with that name.
							if (s == null)
								throw new Exception("Missing agreement: " + summary.ResourceName);
							using (StreamReader reader = new StreamReader(s))
								text = reader.ReadToEnd();
						}
					}
					else
						throw new Exception("Missing agreement");

					AgreementText = text;
				}, new StatusReport("Loading...", -1));
			}

			public BackgroundTask LoadingTask { get; }

			string _NoticeText;

			public string AgreementText { get => _NoticeText;
				set
				{
					_NoticeText = value;
					OnPropertyChanged(nameof(AgreementText));
				}
			}

			public bool CompleteOrThrow(DialogCloseArgs args)
			{
				// Accept returns true; Decline or any other close returns false.
				if (args.Info is AcceptButton)
				{
					// An empty text means the load has not finished or has failed, so accepting is
					// refused with a message.
					if (string.IsNullOrEmpty(AgreementText))
						throw new Exception("Please wait for the agreement to load.");
					return true;
				}
				return false;
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 svc, ModalContentWindow window, BottomButtonBar buttonBar)
			{
				window.Title = Title;
				buttonBar.CreateCustomButtons(new DialogButton[] { new AcceptButton(), new DeclineButton(), });
				return new AgreementDialog(svc, this);
			}

			class AcceptButton : DialogButton
			{
				public string Text => "Accept";
				public bool IsDefault => false;
				public bool IsCancel => false;
			}

			class DeclineButton : DialogButton
			{
				public string Text => "Decline";
				public bool IsDefault => false;
				public bool IsCancel => true;
			}
		}

		/// <summary>
		/// Either URL is set, or ResourceName together with ResourceAssembly; with neither, loading
		/// throws "Missing agreement".
		/// </summary>
		public struct AgreementSummary
		{
			public string Title, URL, ResourceName;
			public Assembly ResourceAssembly;
		}

		readonly ErrorReporter2 _Service;
		public AgreementDialog.ModelImpl Model { get; }
		private AgreementDialog(ErrorReporter2 svc, AgreementDialog.ModelImpl vm)
		{
			Model = vm;
			_Service = svc;
			InitializeComponent();
		}
	}
}
