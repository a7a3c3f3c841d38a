/*
 * Static helpers for layout math, tree walks, colors and brushes, plus saving a command line to a
 * script or batch file chosen by the user.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Services;

public static class UiHelpers
{
	public static double DefaultSize => 16;
	public static double DefaultPadding => 16;

	/// <summary>
	/// Squared Euclidean distance, for comparing against a squared threshold without a square root;
	/// for example, (0,0) and (3,4) give 25.
	/// </summary>
	public static double DistanceSquared(Point a, Point b)
	{
		return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
	}

	/// <summary>
	/// The sequence starts with the element itself, so the Find*Ancestor methods can return c when
	/// it is already of type T.
	/// </summary>
	public static IEnumerable<Visual> GetVisualAncestors(Visual c)
	{
		for (Visual p = c; p != null; p = p.GetVisualParent())
			yield return p;
	}

	public static IEnumerable<ILogical> GetLogicalAncestors(ILogical visual)
	{
		for (var p = visual; p != null; p = p.GetLogicalParent())
			yield return p;
	}

	public static T FindLogicalAncestor<T>(Visual c) where T : class
	{
		return GetLogicalAncestors(c).OfType<T>().FirstOrDefault();
	}

	public static T FindVisualAncestor<T>(Visual c) where T : class
	{
		return GetVisualAncestors(c).OfType<T>().FirstOrDefault();
	}

	/// <summary>
	/// Takes the low 24 bits as red, green and blue with alpha 255. For example, 0x112233 gives R
	/// 0x11, G 0x22 and B 0x33; higher bits are dropped by the byte casts.
	/// </summary>
	public static Color ColorFromRgb(int color)
	{
		return Color.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color);
	}

	public static SolidColorBrush ToSolidBrush(this Color color)
	{
		return new SolidColorBrush(color);
	}

	/// <summary>
	/// The byte replaces the alpha channel and keeps red, green and blue.
	/// </summary>
	public static SolidColorBrush ToSolidBrush(this Color color, byte color2)
	{
		var newColor = Color.FromArgb(color2, color.R, color.G, color.B);
		return new SolidColorBrush(newColor);
	}

	/// <summary>
	/// default(Color), with every channel and alpha at zero, is treated as no color and swaps in
	/// the fallback.
	/// </summary>
	public static SolidColorBrush ToSolidBrush(this Color color, Color defaultIfColorIsNull)
	{
		if (color == default(Color))
			return ToSolidBrush(defaultIfColorIsNull);
		return ToSolidBrush(color);
	}

	public static Brush ToSolidBrush(this Color color, Brush defaultIfColorIsNull)
	{
		if (color == default(Color))
			return defaultIfColorIsNull;
		return ToSolidBrush(color);
	}

	/// <summary>
	/// HSL lightness from 0 to 1, taken as the mean of the largest and smallest channel; pure red
	/// gives (1 + 0) / 2 = 0.5.
	/// </summary>
	public static float GetLightness(this Color color)
	{
		float r = color.R / 255f;
		float g = color.G / 255f;
		float b = color.B / 255f;
		return ((Math.Max(r, Math.Max(g, b)) + Math.Min(r, Math.Min(g, b))) / 2);
	}

	/// <summary>
	/// Converts h, s and l in the 0 to 1 range to opaque RGB; l of 0 gives black and s of 0 gives a
	/// gray. For h 0, s 1, l 0.5: maxChannel is 1 and minChannel is 0. The red offset 1/3 gives 1,
	/// green at 0 gives 0, and blue at -1/3 wraps to 2/3 and gives 0, so the result is pure red.
	/// Channels are truncated, so 0.5 becomes 127.
	/// </summary>
	public static Color HslToColor(double h, double s, double l)
	{
		double r = 0.0, g = 0.0, b = 0.0;
		if (l != 0.0)
		{
			if (s == 0.0)
			{
				r = g = b = l;
			}
			else
			{
				double maxChannel;
				if (l < 0.5)
					maxChannel = l * (1.0 + s);
				else
					maxChannel = l + s - l * s;
				double minChannel = 2.0 * l - maxChannel;
				r = Mod1(minChannel, maxChannel, h + (1.0 / 3.0));
				g = Mod1(minChannel, maxChannel, h);
				b = Mod1(minChannel, maxChannel, h - (1.0 / 3.0));
			}
		}
		return Color.FromArgb(255, (byte)(255 * r), (byte)(255 * g), (byte)(255 * b));
	}

	/// <summary>
	/// Wraps the hue offset once into 0..1. The channel then rises from min to max over the first
	/// sixth, holds max up to one half, falls back to min by two thirds and stays at min after
	/// that.
	/// </summary>
	private static double Mod1(double minChannel, double maxChannel, double hueOffset)
	{
		if (hueOffset < 0.0)
			hueOffset += 1.0;
		else if (hueOffset > 1.0)
			hueOffset -= 1.0;
		if (hueOffset < (1.0 / 6.0))
			return (minChannel + (maxChannel - minChannel) * 6.0 * hueOffset);
		else if (hueOffset < 0.5)
			return maxChannel;
		else if (hueOffset < (2.0 / 3.0))
			return minChannel + (maxChannel - minChannel) * ((2.0 / 3.0) - hueOffset) * 6.0;
		else
			return minChannel;
	}

	public static string SaveCommandLineToFile(DravidorDevTools.Commands.CommandLineAction commandlineToDump, DravidorDevTools.Commands.RemoteHostSettings host,
		AppHost appHost)
	{
		// A shell script is chosen when the remote host is valid or Platform2 is nonzero,
		// otherwise a batch file. A cancelled or empty file name returns null without writing
		// anything.
		bool scriptFile = DravidorDevTools.Commands.RemoteHostSettings.IsValid(host) || CommandLineOptions.Platform2 != 0;
		var openFileDlg = scriptFile ?
			new FileDialogOptions(FileDialogType.Save, "Save Command Line to Script File", "Script files|*.sh") :
			new FileDialogOptions(FileDialogType.Save, "Save Command Line to Batch File", "Batch files|*.bat");
		var fileName = appHost.Services.QueryFileName(openFileDlg);
		if (string.IsNullOrEmpty(fileName))
			return null;
		DravidorDevTools.Building.AdvancedBuildLog.DumpCommandLineToBatchFile(commandlineToDump, scriptFile, fileName);
		return fileName;
	}
}
