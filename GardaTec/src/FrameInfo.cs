using DravidorDevTools.Debugging;

/// <summary>
/// What the debugger reports about one stack frame. Index counts from the innermost frame (0);
/// Handle is the debug engine's own reference to the frame, passed back when its variables or
/// details are loaded. A frame read from a recording has no handle.
/// </summary>
public readonly struct FrameInfo
{
	public readonly object Handle;
	public readonly int Index;
	public readonly string FunctionName;
	public readonly DisassemblyBlock Block;
	public readonly string Arguments;
	public readonly AnnotationContent Annotation;
	public readonly string Language;
	public readonly ulong? Address;
	public readonly string File;
	public readonly int Line;
	public readonly string Module;
	public readonly FrameFlags Flags;
	public readonly IFrameSelector Selector;

	public FrameInfo(object handle, int index, string functionName, DisassemblyBlock block, string arguments, AnnotationContent annotation, string language)
		: this(handle, index, functionName, block, arguments, annotation, language, null, null, 0, null, default(FrameFlags), null)
	{
	}

	/// <summary>
	/// A frame known only by its address and the file, line and module the engine gave for it.
	/// </summary>
	public FrameInfo(object handle, ulong? address, string functionName, string file, int line, string module, FrameFlags flags)
		: this(handle, 0, functionName, null, null, null, null, address, file, line, module, flags, null)
	{
	}

	public FrameInfo(object handle, int index, string functionName, DisassemblyBlock block, string arguments, AnnotationContent annotation, string language, ulong? address, string file, int line, string module, FrameFlags flags, IFrameSelector selector)
	{
		Handle = handle;
		Index = index;
		FunctionName = functionName;
		Block = block;
		Arguments = arguments;
		Annotation = annotation;
		Language = language;
		Address = address;
		File = file;
		Line = line;
		Module = module;
		Flags = flags;
		Selector = selector;
	}

	public int FrameIndex => Index;
	public int Level => Index;
	public string Function => FunctionName;
}
