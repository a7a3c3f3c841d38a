/*
 * Serializes debugger results into the reply text of a builder and hands that text to a tool call.
 * ValueListWriter writes evaluated values as objects with an optional index, name, type and
 * recorded ID plus a mandatory value. MemoryChunkWriter decodes a raw byte buffer into typed
 * elements. Each writer instance owns its own builder, so a caller creates one writer, writes into
 * it, and then calls CompleteWithResult, which sends everything written so far with a Complete
 * status.
 */
using System;
using Dravidor.Core;
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools.CallableTools;

public abstract partial class ResultWriterBase
{
	/// <summary>
	/// Returns the reply's text (JSON) written so far.
	/// </summary>
	public string GetSessionKey()
	{
		return Builder.GetText();
	}
	/// <summary>
	/// Call this only after the Write methods, since it sends just the text already in the builder;
	/// ReadRawMemory.CompleteWithData follows that order.
	/// </summary>
	public void CompleteWithResult<TContext>(ReflectedToolCallArgs<TContext> obj)
	{
		obj.CompleteWithText(Builder.GetText(), ToolCompletionStatus.Complete);
	}
	protected readonly FrameTextBuilder Builder = new FrameTextBuilder();

	public class ValueListWriter : ResultWriterBase
	{
		/// <summary>
		/// Writes one object holding the child count and a children array; each child carries its
		/// position i as its index, unlike in WriteValues.
		/// </summary>
		public void WriteChildren(ExpressionValue2[] children, PortableValueFormattingOptions options)
		{
			using (var block = Builder.BeginObject())
			{
				block.SetValue("count", children.Length);
				using (var arr = block.BeginArray("children", false))
				{
					for (int i = 0; i < children.Length; i++)
					{
						DebugLog.ReportIncomplete("Figure out how to detect delayed loading of types");
						using (var item = arr.BeginObject())
						{
							WriteValue(item, children[i], options, i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes a bare array of value objects. Every item gets the same index, so with the
		/// default of -1 no item has an index key.
		/// </summary>
		public void WriteValues(ExpressionValue2[] values, PortableValueFormattingOptions options, int index = -1)
		{
			using (var arr = Builder.BeginArray(false))
			{
				foreach (var value in values)
				{
					using (var item = arr.BeginObject())
					{
						WriteValue(item, value, options, index);
					}
				}
			}
		}

		/// <summary>
		/// A value whose Value is null is written as the text null rather than being left out. The
		/// type ID comes from the expression's type info, not from the DebugValue.
		/// </summary>
		static void WriteValue(FrameTextBuilder.MarkupBlock block, ExpressionValue2 expression, PortableValueFormattingOptions options, int index)
		{
			DebugLog.ReportIncomplete("Figure out how to detect delayed loading of types");
			DebugValue value = expression.GetValue();
			var formattedValue = value.Value?.Format(options) ?? "null";
			WriteValueFields(block, value.Name, value.Type, expression.GetTypeInfo().GetTypeId(), formattedValue, index);
		}

		/// <summary>
		/// Only value is always written; a negative index or ID, or a null name or type, drops that
		/// key. For example, index -1, name x, type null and ID 5 give name, recordedExpressionID
		/// and value.
		/// </summary>
		public static void WriteValueFields(FrameTextBuilder.MarkupBlock block, string name, string typeName, int recordedExpressionID, string formattedValue, int index)
		{
			if (index >= 0)
				block.SetValue("index", index);
			if (name != null)
				block.SetValue("name", name);
			if (typeName != null)
				block.SetValue("type", typeName);
			if (recordedExpressionID >= 0)
				block.SetValue("recordedExpressionID", recordedExpressionID);
			block.SetValue("value", formattedValue);
		}
	}

	public class MemoryChunkWriter : ResultWriterBase
	{
		/// <summary>
		/// Writes the chunk ID, the start address in hex when the request supplies one, and one
		/// object per requested element. Each element is decoded in the host byte order at offset i
		/// times the element size.
		/// </summary>
		public void WriteMemoryChunk(int recordedMemoryChunkId, DebugToolCatalog.ReadRawMemory.MemoryElementType elementType, int elementCount, IMemoryResult data)
		{
			using (var block = Builder.BeginObject())
			{
				block.SetValue("recordedMemoryChunkId", recordedMemoryChunkId);
				// A missing request or a missing start address leaves baseAddress null, which
				// drops startAddress here and the per-element address below.
				ulong? baseAddress = data.GetRequest()?.GetStartAddress();
				if (baseAddress != null)
				{
					block.SetValue("startAddress", $"0x{baseAddress.Value:X}");
				}

				using (var arr = block.BeginArray("data", false))
				{
					int elementSize = DebugToolCatalog.ReadRawMemory.GetElementSizeInBytes(elementType);
					// A null buffer becomes empty, so the loop still writes elementCount items,
					// each marked unavailable.
					byte[] rawData = data.GetRawData() ?? new byte[0];
					for (int i = 0; i < elementCount; i++)
					{
						using (var item = arr.BeginObject())
						{
							item.SetValue("index", i);
							if (baseAddress != null)
								item.SetValue("address", $"0x{baseAddress.Value + (ulong)(i * elementSize):X}");
							int offset = i * elementSize;
							// Only elements that fit wholly in the buffer are decoded. With 4-byte
							// elements and 10 bytes, elements 0 and 1 are read; element 2 at
							// offset 8 would need 12 bytes, so it and the later ones are
							// unavailable.
							if (offset + elementSize <= rawData.Length)
							{
								string elementValue  = "0";
								string hexValue = null;
								switch(elementType)
								{
								case  DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed8Bit:
									sbyte vsb = (sbyte)rawData[offset];
									elementValue = vsb.ToString();
									// The hex form shows the two's complement bits, so -1 is
									// written as 0xFF.
									hexValue = $"0x{vsb:X2}";
									break;
								case  DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned8Bit:
									byte vub = rawData[offset];
									elementValue = vub.ToString();
									hexValue = $"0x{vub:X2}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed16Bit:
									short vs16 = BitConverter.ToInt16(rawData, offset);
									elementValue = vs16.ToString();
									hexValue = $"0x{vs16:X4}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned16Bit:
									ushort vu16 = BitConverter.ToUInt16(rawData, offset);
									elementValue = vu16.ToString();
									hexValue = $"0x{vu16:X4}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed32Bit:
									int vs32 = BitConverter.ToInt32(rawData, offset);
									elementValue = vs32.ToString();
									hexValue = $"0x{vs32:X8}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned32Bit:
									uint vu32 = BitConverter.ToUInt32(rawData, offset);
									elementValue = vu32.ToString();
									hexValue = $"0x{vu32:X8}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Signed64Bit:
									long vs64 = BitConverter.ToInt64(rawData, offset);
									elementValue = vs64.ToString();
									hexValue = $"0x{vs64:X16}";
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.Unsigned64Bit:
									ulong vu64 = BitConverter.ToUInt64(rawData, offset);
									elementValue = vu64.ToString();
									hexValue = $"0x{vu64:X16}";
									break;
								// Floating types set no hexValue, so their items carry only value.
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.SinglePrecisionFloat:
									float vfl = BitConverter.ToSingle(rawData, offset);
									elementValue = vfl.ToString();
									break;
								case DebugToolCatalog.ReadRawMemory.MemoryElementType.DoublePrecisionFloat:
									double vdbl = BitConverter.ToDouble(rawData, offset);
									elementValue = vdbl.ToString();
									break;
								}
								item.SetValue("value", elementValue);
								if (hexValue != null)
									item.SetValue("hexValue", hexValue);
							}
							else
								item.SetValue("value", "<unavailable>");
						}
					}
				}
			}
		}
	}
}
