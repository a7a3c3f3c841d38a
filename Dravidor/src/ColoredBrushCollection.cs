/*
 * Holds foreground and background brush pairs indexed by an integer category, with a separate
 * Default pair. EnumBrushes sizes the table from its enum's largest member value, so each enum
 * value indexes its own slot directly. Its lookups convert the value to int and go through TryGet.
 */
using System.Linq;
using System;
using Avalonia.Media;
using Dravidor.Core.Tools;

public class BrushSet
{
	public readonly BrushPair[] Entries;
	public BrushPair Default;
	public readonly Type ValueType;

	public BrushSet(Type valueType, int entryCount)
	{
		ValueType = valueType;
		Entries = new BrushPair[entryCount];
	}
	public struct BrushPair
	{
		public readonly IBrush Foreground;
		public readonly IBrush Background;
		public double Transparency;
		public BrushPair(IBrush foreground, IBrush background)
		{
			Foreground = foreground;
			Background = background;
			Transparency = 0;
		}

		/// <summary>
		/// The copies carry Transparency over, because the constructor always resets it to 0.
		/// </summary>
		public BrushPair WithForeground(IBrush foreground) => new BrushPair(foreground, Background) { Transparency = Transparency };
		public BrushPair WithBackground(IBrush background) => new BrushPair(Foreground, background) { Transparency = Transparency };
	}
}

public class EnumBrushes<T1> : BrushSet where T1 : struct, Enum
{
	/// <summary>
	/// For an enum whose members are 0, 1 and 5, TypeMax returns 5 and the table gets 6 entries;
	/// slots 2 to 4 stay default pairs with null brushes.
	/// </summary>
	public EnumBrushes() : base(typeof(T1), TypeMax() + 1) { }

	private static int TypeMax() => typeof(T1).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => Convert.ToInt32(f.GetValue(null))).Max();

	public BrushSet.BrushPair GetBrushPair(T1 value) => Entries.TryGet(Convert.ToInt32(value));
}
