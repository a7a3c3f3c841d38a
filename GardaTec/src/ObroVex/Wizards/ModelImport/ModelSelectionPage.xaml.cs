/*
 * View for the model selection page; it binds to the ModelImpl passed in, and the parameterless
 * constructor leaves Model null.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ObroVex.Wizards.ModelImport
{
	/// <summary>
	/// Interaction logic for ModelSelectionPage.xaml
	/// </summary>
	public partial class ModelSelectionPage : UserControl
	{
		public ModelImpl Model {get;}
		public ModelSelectionPage() : this(null) { }
		public ModelSelectionPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
			// Tunnel routing lets this handler see Space before the ListBox itself processes the
			// key.
			lstModels.AddHandler(KeyDownEvent, LstModels_PreviewKeyDown, RoutingStrategies.Tunnel);
		}

		private void LstModels_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Space)
			{
				if(sender is ListBox lb)
				{
					// The first checkable selected item sets the new state to the opposite of its
					// own, and the other checkable items take the same value, so a mixed selection
					// becomes uniform.
					bool? newState = null;
					foreach (var model in lb.SelectedItems.OfType<ModelImpl.ModelWrapper>())
						if(model.CanUncheck)
						{
							if (!newState.HasValue)
								newState = !model.IsChecked;
							model.IsChecked = newState.Value;
						}
				}
			}
		}
	}
}
