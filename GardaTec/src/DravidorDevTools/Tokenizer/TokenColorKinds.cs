namespace DravidorDevTools.Tokenizer
{
	/// <summary>
	/// The tokenizer of plain text (logs, outputs) that has no language of its own; its token kinds
	/// get theme colours of their own.
	/// </summary>
	public static class GenericTokenizer
	{
		public enum TokenType
		{
			Default,
			Number,
			String,
			Comment,
			Keyword,
		}
	}

	/// <summary>
	/// The colours of status texts: warnings and errors.
	/// </summary>
	public enum StatusTokenType
	{
		Normal,
		Warning,
		Error,
	}
}
