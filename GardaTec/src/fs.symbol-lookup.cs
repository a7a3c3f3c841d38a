/*
 * Groups the tools that show code: looking up a symbol's definition from a token at a file line,
 * loading the function around a location, and loading a whole file. Only LookupSymbolFromCode
 * turns itself into a command. Its BuildQueuedLookup checks the arguments, resolves the referring
 * file against the document registry, and wraps the request together with the tool call object so
 * the result can be delivered to that call.
 */
using System;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using ObroVex.Debugger;

public static class SymbolLookupTools
{
	[ToolDescription("Shows the definition of a symbol referenced in existing code.")]
	public class LookupSymbolFromCode : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string SymbolToken;
		[ToolDescription("Optional request type. Defaults to funcbody, looking up function body. Other supported types are listed in instructions.")]
		public string SymbolRequestType;
		[ToolDescription("Specifies the source file where the token is located.")]
		public string ReferringFile;
		[ToolDescription("Specifies the line number (from the explicit '<N>:' label) where the token is located.")]
		public int ReferringLineNumber;
		[ToolDescription("Entire line contents up to the end of the token. Only needed if the same line has multiple tokens with the same value. E.g. for 'node->next = next', disambiguation can be 'node->next' or 'node->next = next'")]
		public string Disambiguation;

		public LookupSymbolFromCode(ToolCallBase callObject) : base(callObject)
		{
		}

		/// <summary>
		/// Throws ArgumentException for a null or empty token or file, or for a file name the
		/// registry cannot resolve, so no command is created from an incomplete request.
		/// </summary>
		public SymbolLookupCommand BuildQueuedLookup(DocumentRegistry documents)
		{
			if (string.IsNullOrEmpty(SymbolToken))
				throw new ArgumentException("Missing symbol token");
			if (string.IsNullOrEmpty(ReferringFile))
				throw new ArgumentException("Symbol requests must include the referring file");

			// Only a null request type becomes funcbody; an empty string is passed through
			// unchanged.
			var request = new SymbolLookupCommand.RawSymbolResolutionRequest(SymbolToken, ReferringFile, ReferringLineNumber, SymbolRequestType ?? "funcbody", Disambiguation);
			DocumentPath path = documents.FindDocumentByName(ReferringFile);
			if (!path.IsValid)
				throw new ArgumentException("Unknown file name: " + ReferringFile + ". Can only use files already shown in prior steps.");

			return new SymbolLookupCommand(request, path, CallObject);
		}
	}

	[ToolDescription("Shows the entire function given the file and line. Only use it when you want to see code referred by the debugger, that is not already shown.")]
	public class LoadFunctionForLocation : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string FileName;
		public int LineNumber;

		public LoadFunctionForLocation(ToolCallBase callObject) : base(callObject)
		{
		}
	}

	[ToolDescription("Reads the entire contents of a particular file.")]
	public class LoadEntireFile : ReflectedToolCallArgs<IDEControlCallContext>
	{
		public string FileName;

		public LoadEntireFile(ToolCallBase callObject) : base(callObject)
		{
		}
	}
}
