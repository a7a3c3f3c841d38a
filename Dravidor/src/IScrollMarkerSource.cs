/// <summary>
/// Produces overlay blocks for a start and count range, styled by a scroll-bar theme, alongside a
/// generation number.
/// </summary>
public interface IScrollMarkerSource
{
	int Generation { get; }
	OverlayBlock[] GetActualOverlayBlocks (int start, int count, Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme);
}
