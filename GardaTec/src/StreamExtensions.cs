/// <summary>
/// Whole-content helpers. The writer truncates the stream at the end of the written bytes, so
/// leftover longer content is cut off. The reader sizes its array from the stream length and, on a
/// short read, leaves the remaining bytes as zero.
/// </summary>
public static class StreamExtensions
{
	public static void WriteAllBytes(this IWritableSource source, byte[] data)
	{
		using (var stream = source.OpenForWriting())
		{
			stream.Write(data, 0, data.Length);
			stream.SetLength(stream.Position);
		}
	}

	public static byte[] ReadAllBytes(this IExternalChangeWatcher source)
	{
		using (var stream = source.OpenForReading())
		{
			var data = new byte[stream.Length];
			stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
			return data;
		}
	}
}
