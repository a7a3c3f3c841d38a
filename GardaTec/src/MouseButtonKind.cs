/// <summary>A mouse button, or a button going down or up.</summary>
public enum MouseButtonKind
{
	None,
	Left,
	Middle,
	Right,
	LeftDown,
	LeftUp,
	MiddleDown,
	MiddleUp,
}
