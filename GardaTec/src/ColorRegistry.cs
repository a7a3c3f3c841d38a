using System;
using Avalonia.Media;
using PortableThemes = Dravidor.GUI.Portable.Theming.ThemeManager;

/// <summary>
/// A folder of theme colours, one colour set per enum type registered (the editor's element
/// colours, the token colours): Dravidor's ColorManager, under the names the shell calls it by. It
/// answers the WPF views with the colours of tokens, and the portable views with brush providers
/// and style sets.
/// </summary>
public class ColorRegistry : ColorManager, ITokenColors
{
	/// <param name="registerAsEnum">The theme manager finds the registered colours by their enum
	/// type as well.</param>
	public ColorRegistry(PortableThemes themes, string folderName, bool registerAsEnum) : base(themes, folderName, registerAsEnum)
	{
	}

	/// <summary>
	/// Adds the colours of the values of T, under the name in this registry's folder.
	/// </summary>
	public void RegisterEnum<T>(string name, ColorRegistrationMode mode) where T : struct, Enum => RegisterEnum<T>(name);

	/// <summary>
	/// Adds the colours of a kind of tokens that the search results show in the given group.
	/// </summary>
	public void RegisterScalarToken<T>(string name, TokenSearchGroupKind group) where T : struct, Enum => RegisterEnum<T>(name);

	/// <summary>
	/// The brushes of the values of T.
	/// </summary>
	public IBrushProvider<T> GetColors<T>() where T : Enum => GetPalette<T>();

	/// <summary>
	/// A set of styles (such as underlines) with a colour for each value of T, kept under the name.
	/// </summary>
	public MruBrushDispenser<T> CreateStyleSet<T>(string name, ColorStyleKind kind) where T : struct, Enum => new StyleSet<T>(RegisterEnum<T>(name));

	/// <summary>
	/// The foreground colour that the theme gives the token (an enum value of a registered type),
	/// as a WPF colour, or null for the default colour.
	/// </summary>
	System.Windows.Media.Color? ITokenColors.GetTokenColor(object token)
	{
		var c = GetTokenColor(token);
		return c == null ? null : System.Windows.Media.Color.FromArgb(c.Value.A, c.Value.R, c.Value.G, c.Value.B);
	}

	class StyleSet<T> : MruBrushDispenser<T> where T : struct, Enum
	{
		readonly IBrushProvider<T> _Brushes;

		public StyleSet(IBrushProvider<T> brushes)
		{
			_Brushes = brushes;
		}

		public IBrush GetBrush(T value) => _Brushes.GetBrush(value);
	}
}

/// <summary>
/// How the colours of a registered enum are offered in the theme editor.
/// </summary>
public enum ColorRegistrationMode
{
	Editable,
}
