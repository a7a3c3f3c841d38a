/*
 * Resource dictionary whose contents come entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
namespace Dravidor.GUI.Portable.Lists
{
	public partial class ListEditorTemplates : Avalonia.Controls.ResourceDictionary
	{
		/// <summary>
		/// Loading runs in the constructor, so resources are ready once constructed.
		/// </summary>
		public ListEditorTemplates() => InitializeComponent();
		void InitializeComponent() => AvaloniaXamlLoader.Load(this);
	}
}
