/*
 * Exposes a byte buffer as a hex-editable document backed by an in-memory stream, and formats
 * addresses as "0x" followed by eight hex digits, because the pointer size is fixed at four bytes.
 */
using DravidorDevTools.Editor.Interfaces;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

public class ByteArrayMemoryView : StreamMemoryDocument, ITimeFormatter, IHexEditable, ChunkedStreamBase, System.IDisposable
{
    private bool enabled;

    private int pointerSize=4;

    /// <summary>
    /// The buffer's bytes are copied with ToArray into a new MemoryStream, so later edits to that
    /// stream do not reach the original buffer.
    /// </summary>
    public ByteArrayMemoryView(BufferResult buffer) : base(new System.IO.MemoryStream(buffer.ToArray()), false, ElementStatusFactory.Create(HexElementStatus.Changed))
    {

    }

    public bool Enabled
    {
        get
        {
            return enabled;
        }

        set
        {
            enabled = value;
        }
    }

    private int AddressDigits
    {
        get
        {
            return pointerSize * 2;
        }
    }

    /// <summary>
    /// Builds the format string in two passes: with AddressDigits 8 the inner call yields
    /// "0x{0:X8}", so address 0x1A becomes "0x0000001A".
    /// </summary>
    public string FormatTime(ulong address)
    {
        return string.Format(string.Format("0x{{0:X{0}}}", AddressDigits), address);
    }

    public void Close()
    {
    }
}
