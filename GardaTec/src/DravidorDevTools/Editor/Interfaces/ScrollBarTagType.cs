namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>The marks shown on an editor's scroll bar; each has a colour in the theme.</summary>
	public enum ScrollBarTagType
	{
		Marker,
	}
}
