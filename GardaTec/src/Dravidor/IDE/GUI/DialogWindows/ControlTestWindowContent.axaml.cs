/*
 * Content control for a dialog used to try out controls. It is paired with ModelImpl, which keeps
 * the IDE window and serves as the dialog's result provider.
 */
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class ControlTestWindowContent : Avalonia.Controls.UserControl
	{
		public ControlTestWindowContent.ModelImpl Model { get; }

		/// <summary>
		/// The model is stored before InitializeComponent so that it exists when the XAML loads.
		/// </summary>
		public ControlTestWindowContent(ControlTestWindowContent.ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
		}

		private void RebuildSettings_Click(object sender, RoutedEventArgs e)
		{
		}

		private void LoadSettings_Click(object sender, RoutedEventArgs e)
		{
		}

		private void SmartTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IModalResultProvider<bool>
		{
			public readonly IDEWindow Root;

			public ModelImpl(IDEWindow root)
			{
				this.Root = root;
			}

			/// <summary>
			/// Returns true for every button, so this dialog never reports a cancel.
			/// </summary>
			public bool CompleteOrThrow(ModalResult pressedButton)
			{
				return true;
			}

			/// <summary>
			/// Leaves the window title as it is and wraps this model in a new control.
			/// </summary>
			public Avalonia.Controls.UserControl ConfigureWindowAndCreateControl(IDialogManager manager, ModalContentWindow window, BottomButtonBar bar)
			{
				return new ControlTestWindowContent(this);
			}
		}
	}
}
