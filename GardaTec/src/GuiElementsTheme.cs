using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Dravidor.Core.Settings;
using Dravidor.GUI.Portable.CommonThemeKeys;

/// <summary>
/// The "GUI Elements" folder of a theme: for each kind of GUI element that
/// Dravidor.GUI.Portable.CommonThemeKeys describes (Control, BoldPanel, Button, ListBox...), the
/// brush that each of its parts is drawn with, as the resource key it points at ("Control/Fill",
/// "BoldPanel/Fill"; the parts are the settable ...BrushKey properties, named without the suffix).
/// Setting a part points the element at another brush. CreateElement writes the parts out as XML:
/// an element per kind holding an element per part, its text the key.
/// </summary>
public sealed class GuiElementsTheme : BoundSettingContainerBase
{
	public static readonly GuiElementsTheme DefaultInstance = new GuiElementsTheme();

	const string KeySuffix = "BrushKey";

	GuiElementsTheme()
	{
	}

	public override string Name => "GUI Elements";

	static IEnumerable<Type> ElementKinds => typeof(ThemeBrushes).Assembly.GetTypes()
		.Where(t => t.Namespace == typeof(ThemeBrushes).Namespace && t.IsAbstract && t.IsSealed && !t.IsNested && t != typeof(ThemeBrushes))
		.Where(t => Parts(t).Any());

	static IEnumerable<PropertyInfo> Parts(Type kind) => kind.GetProperties(BindingFlags.Public | BindingFlags.Static)
		.Where(p => p.CanWrite && p.Name.EndsWith(KeySuffix) && p.Name.Length > KeySuffix.Length);

	public override IEnumerable<IBoundSettingNode> EnumerateItems() => ElementKinds.Select(k => (IBoundSettingNode)new ElementKind(k));

	public XmlElement CreateElement()
	{
		var document = new XmlDocument();
		var root = document.CreateElement("GuiElements");
		foreach (var kind in ElementKinds)
		{
			var folder = document.CreateElement(kind.Name);
			foreach (var part in Parts(kind))
			{
				var value = document.CreateElement(Part.GetName(part));
				value.InnerText = part.GetValue(null)?.ToString() ?? "";
				folder.AppendChild(value);
			}
			root.AppendChild(folder);
		}
		document.AppendChild(root);
		return root;
	}

	sealed class ElementKind : BoundSettingContainerBase, IBoundSettingNode
	{
		readonly Type _Kind;

		public ElementKind(Type kind) => _Kind = kind;

		public override string Name => _Kind.Name;

		public override IEnumerable<IBoundSettingNode> EnumerateItems() => Parts(_Kind).Select(p => (IBoundSettingNode)new Part(p));
	}

	sealed class Part : SettingValueBase<string>, ISettingValue, IBoundSettingNode
	{
		readonly PropertyInfo _Property;

		public Part(PropertyInfo property) => _Property = property;

		public static string GetName(PropertyInfo property) => property.Name.Substring(0, property.Name.Length - KeySuffix.Length);

		public string Name => GetName(_Property);

		public string Value
		{
			get => _Property.GetValue(null)?.ToString();
			set => _Property.SetValue(null, value);
		}
	}
}
