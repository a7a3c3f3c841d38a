public interface IScrollMarkerSource
{
	int TrackLength { get; }
	/// <summary>
	/// The block count is up to each implementation, not fixed to count.
	/// </summary>
	OverlayBlock[] CalculateThumbParts (int start, int count, Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme);
}
