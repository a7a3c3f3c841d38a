using System;
using System.Collections.Generic;
using Avalonia.Media;
using PortableThemes = Dravidor.GUI.Portable.Theming.ThemeManager;

/// <summary>
/// A folder of theme colours, one colour set per enum type registered (the editor's element
/// colours, the token colours). It answers the WPF views with the colours of tokens, and the
/// portable views with brush providers and style sets.
/// </summary>
public class ColorRegistry : ITokenColors
{
	readonly PortableThemes _Themes;
	readonly string _FolderName;
	readonly bool _RegisterAsEnum;
	readonly Dictionary<Type, BrushSet> _Sets = new Dictionary<Type, BrushSet>();
	int _Generation;

	/// <param name="registerAsEnum">The theme manager finds the registered colours by their enum
	/// type as well.</param>
	public ColorRegistry(PortableThemes themes, string folderName, bool registerAsEnum)
	{
		_Themes = themes;
		_FolderName = folderName;
		_RegisterAsEnum = registerAsEnum;
	}

	public int Generation => _Generation;

	EnumBrushes<T> Register<T>(string name, bool registerAsEnum) where T : struct, Enum
	{
		var set = _Themes.CreateEnumSetting<T>(_FolderName + "\\" + name, registerAsEnum);
		lock (_Sets)
			_Sets[typeof(T)] = set;
		_Generation++;
		return set;
	}

	/// <summary>
	/// Adds the colours of the values of T, under the name in this registry's folder.
	/// </summary>
	public void RegisterEnum<T>(string name, ColorRegistrationMode mode) where T : struct, Enum => Register<T>(name, _RegisterAsEnum);

	/// <summary>
	/// Adds the colours of a kind of tokens that the search results show in the given group.
	/// </summary>
	public void RegisterScalarToken<T>(string name, TokenSearchGroupKind group) where T : struct, Enum => Register<T>(name, _RegisterAsEnum);

	/// <summary>
	/// The brushes of the values of T, as the theme manager gives them.
	/// </summary>
	public IBrushProvider<T> GetColors<T>() where T : Enum => _Themes.GetBrushProvider<T>(PortableThemes.QueryOptions.Required);

	/// <summary>
	/// A set of styles (such as underlines) with a colour for each value of T, kept under the name.
	/// </summary>
	public MruBrushDispenser<T> CreateStyleSet<T>(string name, ColorStyleKind kind) where T : struct, Enum => new StyleSet<T>(Register<T>(name, false));

	/// <summary>
	/// The foreground colour that the theme gives the token (an enum value of a registered type),
	/// or null for the default colour.
	/// </summary>
	public System.Windows.Media.Color? GetTokenColor(object token)
	{
		if (!(token is Enum value))
			return null;
		BrushSet set;
		lock (_Sets)
			if (!_Sets.TryGetValue(value.GetType(), out set))
				return null;
		int index = Convert.ToInt32(value);
		if (index < 0 || index >= set.Entries.Length || !(set.Entries[index].Foreground is ISolidColorBrush brush))
			return null;
		var c = brush.Color;
		return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
	}

	class StyleSet<T> : MruBrushDispenser<T> where T : struct, Enum
	{
		readonly EnumBrushes<T> _Brushes;

		public StyleSet(EnumBrushes<T> brushes)
		{
			_Brushes = brushes;
		}

		public IBrush GetBrush(T value)
		{
			var pair = _Brushes.GetBrushPair(value);
			return pair.Foreground ?? pair.Background;
		}
	}
}

/// <summary>
/// How the colours of a registered enum are offered in the theme editor.
/// </summary>
public enum ColorRegistrationMode
{
	Editable,
}
