/// <summary>
/// A rectangle stored as position and size, with Right and Bottom derived.
/// </summary>
public struct PaddingBox
{
	public double Width;
	public double Height;
	public double Left;
	public double Top;

	public double Right => Left + Width;
	public double Bottom => Top + Height;
}
