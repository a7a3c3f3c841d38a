/*
 * View for the model-location page; the public parameterless constructor leaves Model null.
 */
using Avalonia.Controls;
using Dravidor.GUI;

namespace ObroVex.Wizards.ModelImport
{
	public partial class ModelTypePage : UserControl
	{
		public ModelTypePage() : this(null) { }
		ModelTypePage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}
		public ModelImpl Model { get; }
	}
}
