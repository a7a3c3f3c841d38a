/*
 * Event arguments carrying a detail request, and wrappers that pair a debug expression detail with
 * an output mode. Each typed wrapper passes its detail to the base and hides the base Detail field
 * with one of the narrower interface type, so both fields hold the same object.
 */
using System;
using DravidorDevTools.Debugging;

public class DetailRequestEventArgs : EventArgs
{
	public readonly DebugExpressionDetail Request;
	public DetailRequestEventArgs(DebugExpressionDetail request)
	{
		Request = request;
	}
}

public class MemoryDetailWrapper : ExpressionDetailWrapper
{
	public readonly OutputMode Owner;
	/// <summary>
	/// Through an ExpressionDetailWrapper reference, Detail means the base field; this one is seen
	/// only through the subclass type.
	/// </summary>
	public new readonly IMemoryExpressionDetail Detail;
	public MemoryDetailWrapper(OutputMode owner, IMemoryExpressionDetail detail) : base(detail)
	{
		Owner = owner;
		Detail = detail;
	}
}

public class StringDetailWrapper : ExpressionDetailWrapper
{
	public readonly OutputMode Owner;
	public new readonly IStringExpressionDetail Detail;
	public StringDetailWrapper(OutputMode owner, IStringExpressionDetail detail) : base(detail)
	{
		Owner = owner;
		Detail = detail;
	}
}

public class PlottableDetailWrapper : ExpressionDetailWrapper
{
	public readonly OutputMode Owner;
	public new readonly IPlottableExpressionDetail Detail;
	public PlottableDetailWrapper(OutputMode owner, IPlottableExpressionDetail detail) : base(detail)
	{
		Owner = owner;
		Detail = detail;
	}
}

public class ExpressionDetailWrapper : DetailWrapperBase
{
	public ExpressionDetailWrapper(DebugExpressionDetail detail)
	{
		Detail = detail;
	}

	public readonly DebugExpressionDetail Detail;
}
