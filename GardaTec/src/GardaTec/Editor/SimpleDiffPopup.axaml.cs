/*
 * A popup control that shows diff rows as paired before and after colored text. The constructor's
 * lines and brush set are held in a read-only model, which is built before the markup loads.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;

namespace GardaTec.Editor
{
	public partial class SimpleDiffPopup : UserControl
	{
		public SimpleDiffPopup(DiffLine[] lines, BrushSet brushes)
		{
			Model = new ModelImpl(lines, brushes);
			InitializeComponent();
		}
		public ModelImpl Model { get; }

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public ModelImpl(DiffLine[] lines, BrushSet brushes)
			{
				Lines = lines;
				Brushes = brushes;
			}
			public BrushSet Brushes { get; }

			public DiffLine[] Lines { get; }
		}
		/// <summary>
		/// Holds one diff row; either side can be replaced after it is built.
		/// </summary>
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
	}
}
