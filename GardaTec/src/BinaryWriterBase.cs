/*
 * Wraps a BinaryWriter for subclasses and adds a compact unsigned integer encoding.
 */
using System;
using System.IO;

internal class BinaryWriterBase : IDisposable
{
    protected readonly BinaryWriter writer;

    public BinaryWriterBase(Stream stream)
    {
        writer = new BinaryWriter(stream);
    }

    public virtual void Dispose()
    {
        writer.Dispose();
    }

    protected void WriteCompactUInt(uint value)
    {
        // Values below 255 take one byte; anything else is 0xFF followed by four little-endian
        // bytes, e.g. 300 gives FF 2C 01 00 00.
        if (value >= byte.MaxValue)
        {
            writer.Write(byte.MaxValue);
            writer.Write(value);
        }
        else
        {
            writer.Write((byte)value);
        }
    }
}
