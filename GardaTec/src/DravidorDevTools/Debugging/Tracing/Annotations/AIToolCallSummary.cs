namespace DravidorDevTools.Debugging.Tracing.Annotations
{
	/// <summary>
	/// One tool call that the AI assistant made while it controlled the debugger: what was done and,
	/// once known, what came of it (null until then).
	/// </summary>
	public struct AIToolCallSummary
	{
		public AIToolCallSummary(string summary, string result)
		{
			Summary = summary;
			Result = result;
		}

		public string Summary { get; set; }
		public string Result { get; set; }
	}
}
