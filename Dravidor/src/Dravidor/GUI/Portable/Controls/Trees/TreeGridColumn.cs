/*
 * Provides a data-grid template column whose cells place tree lines beside a given template.
 * Setting Template stores that template and replaces CellTemplate with a wrapper. The wrapper
 * builds a two-column Grid: an auto-width TreeLinesControl sits on the left, and the inner
 * template's control fills the rest, vertically centred.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Controls.HyperGrid;


namespace Dravidor.GUI.Portable.Controls.Trees
{
	public class TreeGridColumn : DataGridTemplateColumn
	{
		IDataTemplate _CellTemplate;
		[Content]
		public IDataTemplate Template
		{
			get => _CellTemplate;
			set
			{
				_CellTemplate = value;
				CellTemplate = new TemplateImpl(value);
			}
		}

		public class TemplateImpl : IDataTemplate
		{
			readonly IDataTemplate _InnerTemplate;

			public TemplateImpl(IDataTemplate innerTemplate)
			{
				_InnerTemplate = innerTemplate;
			}

			public Control Build(object param)
			{
				var grid = new Grid();
				grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
				grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
				grid.Children.Add(new TreeLineRendering.TreeLinesControl());
				var child = _InnerTemplate.Build(param);
				child.VerticalAlignment = VerticalAlignment.Center;
				Grid.SetColumn(child, 1);
				grid.Children.Add(child);
				return grid;
			}

			public bool Match(object data)
			{
				// Match accepts any data, so the wrapper is used for every cell and the inner
				// template's own matching is never consulted.
				return true;
			}
		}
	}
}
