namespace Dravidor.Core.BinaryFiles
{
	/// <summary>
	/// How debugged values are turned into text. A limit of 0 means no limit, so the default
	/// options format everything in full.
	/// </summary>
	public readonly struct PortableValueFormattingOptions
	{
		readonly int _MaximumStringLength;

		public PortableValueFormattingOptions(int maximumArrayElements, int maximumStringLength, string numberFormat, bool useExtendedFormat)
		{
			MaximumArrayElements = maximumArrayElements;
			_MaximumStringLength = maximumStringLength;
			NumberFormat = numberFormat;
			UseExtendedFormat = useExtendedFormat;
		}

		public int MaximumArrayElements { get; }
		public int MaximumStringLength => _MaximumStringLength > 0 ? _MaximumStringLength : int.MaxValue;
		public string NumberFormat { get; }
		public bool UseExtendedFormat { get; }
	}
}
