using System;

/// <summary>
/// Places a theme class (the colors and fonts of one viewer) on a page of the theme editor
/// ("Debugger\Tooltips").
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ViewerThemeAttribute : Attribute
{
	public readonly string Path;

	public ViewerThemeAttribute(string path)
	{
		Path = path;
	}
}
