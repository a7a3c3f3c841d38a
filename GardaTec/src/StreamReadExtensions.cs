using System.IO;

/// <summary>
/// Reading a whole block from a stream that hands data in pieces (a network stream returns what
/// has arrived so far).
/// </summary>
public static class StreamReadExtensions
{
	/// <summary>
	/// Reads until <paramref name="count"/> bytes are in <paramref name="buffer"/> at
	/// <paramref name="offset"/>, or the stream ends; returns the number of bytes read, which is
	/// less than count only when the other side closed the stream.
	/// </summary>
	public static int ReadBytes(this Stream stream, byte[] buffer, int offset, int count)
	{
		int total = 0;
		while (total < count)
		{
			int read = stream.Read(buffer, offset + total, count - total);
			if (read <= 0)
				break;
			total += read;
		}
		return total;
	}
}
