/*
 * Shows a modal dialog that asks for a single string. ModelImpl holds the title, prompt, label and
 * text and raises change notifications. ConfigureWindowAndCreateControl copies the title to the
 * window and builds the control around the same model. CompleteOrThrow then turns the chosen
 * button into the result.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.Dialogs.Common;

public partial class StringInputDialog : UserControl
{
	/// <summary>
	/// Private, so instances come from ConfigureWindowAndCreateControl. Model is assigned before
	/// InitializeComponent runs.
	/// </summary>
	private StringInputDialog(AppHost service, ModelImpl model)
	{
		this.Model = model;
		_Service = service;
		InitializeComponent();
	}
	public ModelImpl Model { get; }

	public class ModelImpl : NotifyPropertyChangedImpl, IDialogHost<string>
	{
		private string _Title;
		public string Title { get => _Title; set { _Title = value; OnPropertyChanged(nameof(Title)); } }

		private string _Prompt;
		public string Prompt { get => _Prompt; set { _Prompt = value; OnPropertyChanged(nameof(Prompt)); } }

		private string _SameLineLabel;
		public string SameLineLabel { get => _SameLineLabel; set { _SameLineLabel = value; OnPropertyChanged(nameof(SameLineLabel)); } }

		private string _Text;
		public string Text { get => _Text; set { _Text = value; OnPropertyChanged(nameof(Text)); } }

		private readonly Action<string> _ValidationCallback;
		public ModelImpl(string title, string prompt, string label, string text = null, Action<string> validationCallback = null)
		{
			Title = title;
			Prompt = prompt;
			SameLineLabel = label;
			Text = text;
			_ValidationCallback = validationCallback;
		}

		/// <summary>
		/// Any button other than OK gives null. For OK, the optional callback runs first, so an
		/// exception from it propagates and no text is returned.
		/// </summary>
		public string CompleteOrThrow(CloseArgs result)
		{
			if (result.Button != CommonBarButton.OK)
				return null;

			_ValidationCallback?.Invoke(_Text);
			return Text;
		}

		public UserControl ConfigureWindowAndCreateControl(AppHost services, ModalContentWindow window, BottomButtonBar bottomBar)
		{
			window.Title = Title;
			return new StringInputDialog(services, this);
		}
	}

	private readonly AppHost _Service;
}
