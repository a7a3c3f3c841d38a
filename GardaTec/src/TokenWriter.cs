/*
 * Encodes tokens and fold markers: a token is a flag byte, an optional style byte, then a compact
 * UTF-8 length and the bytes.
 */
using System.Text;
using System.IO;

internal class TokenWriter : BinaryWriterBase
{
    public TokenWriter(Stream stream) : base(stream)
    {
    }

    public void WriteToken(ByteFlags flags, string text, DetailLevel style)
    {
        // A non-None style sets Bit4, which signals that a style byte follows.
        if (style != DetailLevel.None)
        {
            flags |= ByteFlags.Bit4;
        }

        writer.Write((byte)flags);
        if ((flags & ByteFlags.Bit4) != 0)
            writer.Write((byte)style);
        // The length is the UTF-8 byte count, so it matches the bytes that follow even for
        // non-ASCII text.
        WriteCompactUInt((uint)Encoding.UTF8.GetByteCount(text));
        writer.Write(Encoding.UTF8.GetBytes(text));
    }

    internal void WriteMarker(ErrorCode code, string text = null)
    {
        writer.Write((byte)code);
        // Only these two codes carry a label; a null label is written as length 0.
        if (code == ErrorCode.None || code == ErrorCode.InvalidArgument)
        {
            if (text == null)
                text = "";
            WriteCompactUInt((uint)Encoding.UTF8.GetByteCount(text));
            writer.Write(Encoding.UTF8.GetBytes(text));
        }
    }
}
