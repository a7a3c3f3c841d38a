/// <summary>
/// Which way a graph band maps a value: from the data to the view (Forward is the same way) or
/// from a view coordinate back to the data.
/// </summary>
public enum Direction
{
	ToView,
	FromView,
	Forward = ToView,
}
