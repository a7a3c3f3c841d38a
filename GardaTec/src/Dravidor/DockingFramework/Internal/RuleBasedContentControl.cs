using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.DockingFramework.Internal
{
	/// <summary>
	/// WPF form of the portable RuleBasedContentControl that the dock views are built on: a content
	/// control that shows its content through the first of its DataTemplates whose DataType the
	/// content is, or through the usual template lookup when none fits. An Avalonia control given
	/// as content (a tab's editor or terminal) is shown through an AvaloniaControlHost.
	/// </summary>
	public class RuleBasedContentControl : ContentControl
	{
		public Collection<DataTemplate> DataTemplates { get; } = new Collection<DataTemplate>();

		public RuleBasedContentControl()
		{
			ContentTemplateSelector = new Selector(this);
		}

		static readonly DataTemplate AvaloniaControlTemplate = CreateAvaloniaControlTemplate();

		static DataTemplate CreateAvaloniaControlTemplate()
		{
			var host = new FrameworkElementFactory(typeof(AvaloniaControlHost));
			host.SetBinding(AvaloniaControlHost.ControlProperty, new Binding());
			return new DataTemplate { VisualTree = host };
		}

		class Selector : DataTemplateSelector
		{
			readonly RuleBasedContentControl _Owner;
			public Selector(RuleBasedContentControl owner) => _Owner = owner;

			public override DataTemplate SelectTemplate(object item, DependencyObject container)
			{
				if (item is Avalonia.Controls.Control)
					return AvaloniaControlTemplate;
				if (item != null)
					foreach (var t in _Owner.DataTemplates)
						if (t.DataType is System.Type type && type.IsInstanceOfType(item))
							return t;
				return base.SelectTemplate(item, container);
			}
		}
	}
}
