namespace DravidorDevTools.Debugging.Tracing
{
	public enum TracepointGroupingMode
	{
		CreationOrder,
		ByTime,
		FileFunctionLine,
	}
}
