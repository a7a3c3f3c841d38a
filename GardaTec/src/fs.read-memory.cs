/*
 * Describes the raw memory read tool, whose arguments name a start expression, an element type and
 * an element count. CompleteWithData turns the fetched bytes into the tool's reply through
 * MemoryChunkWriter and then completes the call.
 */
using Dravidor.Core;
using Dravidor.Core.Tools;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

static partial class DebugToolCatalog
{
	[ToolGroup("evaluate")]
	public class ReadRawMemory : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string StartExpression;
		public MemoryElementType ElementType;
		public int LengthInElements;

		/// <summary>
		/// Returns the byte size of one element; any value outside the listed cases gives 0.
		/// </summary>
		public static int GetElementSizeInBytes(MemoryElementType t)
		{
			switch(t)
			{
			case MemoryElementType.Signed8Bit:
			case MemoryElementType.Unsigned8Bit:
				return 1;
			case MemoryElementType.Signed16Bit:
			case MemoryElementType.Unsigned16Bit:
				return 2;
			case MemoryElementType.Signed32Bit:
			case MemoryElementType.Unsigned32Bit:
			case MemoryElementType.SinglePrecisionFloat:
				return 4;
			case MemoryElementType.Signed64Bit:
			case MemoryElementType.Unsigned64Bit:
			case MemoryElementType.DoublePrecisionFloat:
				return 8;
			default:
				return 0;
			}
		}

		public int GetElementSizeInBytes()
		{
			return GetElementSizeInBytes(ElementType);
		}

		/// <summary>
		/// LengthInElements is passed as the element count, so the reply lists that many items even
		/// when fewer bytes came back.
		/// </summary>
		public void CompleteWithData(IMemoryResult data, int recordedMemoryChunkId)
		{
			ResultWriterBase.MemoryChunkWriter rb = new ResultWriterBase.MemoryChunkWriter();

			rb.WriteMemoryChunk(recordedMemoryChunkId, ElementType, LengthInElements, data);
			rb.CompleteWithResult(this);
		}

		public ReadRawMemory(ToolCallBase callObject) : base(callObject)
		{
		}

		public enum MemoryElementType
		{
			Signed8Bit, Unsigned8Bit, Signed16Bit, Unsigned16Bit, Signed32Bit, Unsigned32Bit, Signed64Bit, Unsigned64Bit, SinglePrecisionFloat, DoublePrecisionFloat
		}
	}

}
