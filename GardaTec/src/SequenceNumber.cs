/// <summary>
/// Holds one integer value fixed at construction.
/// </summary>
public class SequenceNumber
{
	public readonly int Value;

	public SequenceNumber(int value)
	{
		Value = value;
	}
}
