using System.IO;

public static class StreamHelper
{
	/// <summary>
	/// Writes all of the bytes at the stream's position.
	/// </summary>
	public static void WriteBytes(Stream stream, byte[] data) => stream.Write(data, 0, data.Length);
}
