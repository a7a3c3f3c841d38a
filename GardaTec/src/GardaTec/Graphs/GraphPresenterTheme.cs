using System.Linq;
using System.Windows.Media;

namespace GardaTec.Graphs
{
	/// <summary>
	/// The colours and spacing of the graph views: background and text, grid lines, the band
	/// separators, hover guides and data tips, the legend, and the colours given to new series.
	/// It is a theme preferences object; a new one holds the light defaults.
	/// </summary>
	[ViewerTheme("Debugger\\Graphs")]
	public class GraphPresenterTheme
	{
		public SolidColorBrush Background = Brushes.White;
		public Brush Foreground = Brushes.Black;
		public Brush GridLines = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
		public Brush BandSeparator = Brushes.Gray;
		public double BandSeparatorThickness = 1;
		/// <summary>The gap between two bands of a graph, in pixels.</summary>
		public double BandSpacing = 8;
		/// <summary>Grid lines are at least this many label heights apart.</summary>
		public double GridSpacingMultiplier = 3;
		public double GridToLabelSpacingMultiplier = 0.5;
		public double ExtraLabelMarginMultiplier = 0.5;
		public double GridAreaToExternalLineMargin = 4;
		public Brush HoverGuideLine = Brushes.DimGray;
		public Brush SelectionFill = new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x99, 0xFF));
		public double SelectedGraphPointSize = 6;
		public Brush DataTipBackground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xE1));
		public Brush DataTipBorder = Brushes.Gray;
		public double DataTipOpacity = 0.9;
		public Brush LegendBackground = Brushes.White;
		public Brush LegendHeader = Brushes.Black;
		public Brush LegendBorder = Brushes.Gray;
		public ColorSet DefaultColors = new ColorSet(Brushes.RoyalBlue, Brushes.Crimson, Brushes.ForestGreen, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.Teal, Brushes.SaddleBrown, Brushes.DeepPink);

		/// <summary>
		/// The colours given to series in turn.
		/// </summary>
		public class ColorSet
		{
			public ColorSet(params Brush[] colors) => AllColors = colors.ToArray();

			public Brush[] AllColors { get; }
		}
	}
}
