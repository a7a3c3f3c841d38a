/*
 * Shows before/after pairs of colored text lines with a set of diff brushes, both held by a
 * read-only model for the XAML bindings. The model is created before InitializeComponent, so it
 * already exists when the markup loads.
 */
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardaTec.Editor
{
	/// <summary>
	/// Interaction logic for SimpleDiffPopup.xaml
	/// </summary>
	public partial class SimpleDiffPopup : UserControl
	{
		public SimpleDiffPopup(DiffLine[] lines, DiffBrushes brushes)
		{
			Model = new ModelImpl(lines, brushes);
			InitializeComponent();
		}
		public ModelImpl Model { get; }
		public class DiffLine
		{
			public DiffLine(ColoredTextBlockCollection before, ColoredTextBlockCollection after)
			{
				Before = before;
				After = after;
			}
			public ColoredTextBlockCollection Before { get; set; }
			public ColoredTextBlockCollection After { get; set; }
		}
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public ModelImpl(DiffLine[] lines, DiffBrushes brushes)
			{
				Lines = lines;
				Brushes = brushes;
			}
			public DiffBrushes Brushes { get; }
			public DiffLine[] Lines { get; }
		}
	}
}
