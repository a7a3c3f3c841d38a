/*
 * Asks for the name of a new file or a new subdirectory inside a given directory. The nested
 * ViewModel stores that directory, the entered name and whether a directory is meant.
 * ConfigureWindowAndCreateControl titles the window and builds the view around this same model.
 * CompleteOrThrow turns the pressed button and the entered name into an EnteredNameResult.
 */
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System;
using Avalonia.Controls;
using Dravidor.ObjectSystem;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class AddNewFileWindowContent : UserControl
	{
		public ViewModel Model { get; }

		/// <summary>
		/// Model is assigned before InitializeComponent, so it is already set while the XAML loads.
		/// </summary>
		public AddNewFileWindowContent(ViewModel viewModel = null)
		{
			Model = viewModel;
			InitializeComponent();
		}

		public class ViewModel : NotifyPropertyChangedImpl, IModalResultProvider<EnteredNameResult>
		{
			private readonly bool _IsNewDir;

			// Props Begin
			public string Name { get; set; }
			public string Directory { get; }
			// Props End

			public string ItemType { get => _IsNewDir ? "directory" : "file"; }

			public ViewModel(string directory, bool isNewDir)
			{
				Directory = directory;
				_IsNewDir = isNewDir;
			}

			public EnteredNameResult CompleteOrThrow(ModalResult pressedButton)
			{
				// Any button other than OK returns default(EnteredNameResult), with no check on
				// the name.
				if (pressedButton.Button != CommonBarButton.OK)
					return default;

				// On OK, an empty name throws instead of returning a result, carrying the message
				// shown.
				return new EnteredNameResult { Name = Name.NullIfEmpty() ?? throw new Exception("Please enter a valid file name") };
			}

			public Avalonia.Controls.UserControl ConfigureWindowAndCreateControl(IDialogManager manager, ModalContentWindow window, BottomButtonBar bar)
			{
				// The same flag that picks ItemType also picks the window title.
				window.Title = _IsNewDir ? "Create a subdirectory..." : "Add a new file...";
				return new AddNewFileWindowContent(this);
			}
		}
	}
}
