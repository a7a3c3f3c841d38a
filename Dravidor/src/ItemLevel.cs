/// <summary>
/// Six levels, zero through five, each set explicitly to its own number.
/// </summary>
public enum ItemLevel
{
	Level0 = 0,
	Level1 = 1,
	Level2 = 2,
	Level3 = 3,
	Level4 = 4,
	Level5 = 5,
}
