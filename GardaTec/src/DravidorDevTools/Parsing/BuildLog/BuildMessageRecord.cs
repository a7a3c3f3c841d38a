using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DravidorDevTools.Documents;

namespace DravidorDevTools.Parsing.BuildLog
{
	public enum BuildMessageSeverity
	{
		Message,
		Warning,
		Error,
	}

	/// <summary>Where the log of a build comes from.</summary>
	public enum BuildLogCategory
	{
		Unknown,
		Build,
		Terminal,
	}

	[Flags]
	public enum ParsedBuildMessageFlag
	{
		None = 0,
		/// <summary>A note that lists the files that included the file of the previous message.</summary>
		IncludeList = 1,
		/// <summary>Found by the quick background check rather than by a build.</summary>
		QuickCheckOnly = 2,
		/// <summary>A message that belongs to another one (a note, a location line).</summary>
		Secondary = 4,
	}

	/// <summary>
	/// What a line matcher reports for one line: whether it belongs to the message, and whether it
	/// starts or ends it.
	/// </summary>
	[Flags]
	public enum DecodeLocationStatus
	{
		NoMatch = 0,
		MatchedFully = 1,
		MatchedBeginMessagePattern = 2,
		MatchedEndMessagePattern = 4,
	}

	/// <summary>
	/// One line of build output as the log shows it: its text, its severity and, when a file
	/// location was recognized in it, that location and where in the text it was written.
	/// </summary>
	public struct BuildMessage
	{
		public readonly string Text;
		public readonly BuildMessageSeverity Severity;
		public readonly SourceLocation Location;
		public int IndexOfLocationInSource;
		public int LengthOfLocationInSource;

		public BuildMessage(string text, BuildMessageSeverity severity, SourceLocation location)
		{
			Text = text;
			Severity = severity;
			Location = location;
			IndexOfLocationInSource = 0;
			LengthOfLocationInSource = 0;
		}

		/// <summary>The span of the location in the text (highlighted and linked in the log).</summary>
		public int Offset => IndexOfLocationInSource;
		public int Length => LengthOfLocationInSource;
		public int LineStart => IndexOfLocationInSource;
		public int LineKind => LengthOfLocationInSource;

		public override string ToString() => Text;
	}

	/// <summary>An entry of the context of a message, such as "In instantiation of 'f&lt;int&gt;'".</summary>
	public struct StackFrame
	{
		public readonly string EntityName;
		public readonly SourceLocation Location;

		public StackFrame(string entityName, SourceLocation location)
		{
			EntityName = entityName;
			Location = location;
		}

		public override string ToString() => EntityName;
	}

	/// <summary>
	/// A parsed build message: its text, type and ID, the location it points to, the locations
	/// that lead to it (the files that included that file), and the entities it was reached
	/// through.
	/// </summary>
	public class BuildMessageRecord : BuildMessage3
	{
		public SourceLocation PrimaryLocation;
		public SourceLocation[] Locations;
		public string Text;
		public string ID;
		public ParsedBuildMessageType Type;
		public ParsedBuildMessageFlag Flags;
		public StackFrame[] RawDisambiguationStack;

		public SourceLocation Location => PrimaryLocation;
		public SourceLocation[] InclusionStack => Locations;
		public ParsedBuildMessageType MessageType => Type;
		public string Description => Text;
		public ParsedBuildMessageType Kind => Type;
		public SourceLocation SourceLocation => PrimaryLocation;
		public string Message => Text;

		/// <summary>
		/// "file:line:column: type: text [ID]", with the parts that are not known left out.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			var path = PrimaryLocation.File;
			if (path.IsValid)
			{
				sb.Append(path.FullPath);
				if (PrimaryLocation.Position.Line >= 0)
					sb.Append(':').Append(PrimaryLocation.Position.Line + 1);
				sb.Append(": ");
			}
			sb.Append(Type.ToString().ToLowerInvariant()).Append(": ").Append(Text);
			if (!string.IsNullOrEmpty(ID))
				sb.Append(" [").Append(ID).Append(']');
			return sb.ToString();
		}
	}

	/// <summary>Where a line sits in the output being scanned.</summary>
	public class LineContext
	{
		public readonly int LineIndex;
		public readonly string WorkingDirectory;

		public LineContext(int lineIndex, string workingDirectory)
		{
			LineIndex = lineIndex;
			WorkingDirectory = workingDirectory;
		}
	}

	/// <summary>State that a matcher may keep between lines; the scanner passes the same one in.</summary>
	public struct MatchValidationCache
	{
	}

	public struct LineParseState
	{
	}

	/// <summary>
	/// Turns a file path written in build output into a document path: a relative path is looked
	/// up in the working directory and the extra search directories; a path that names no existing
	/// file resolves to an invalid DocumentPath.
	/// </summary>
	public class DecodeLocationValidator
	{
		readonly string[] _Directories;
		readonly Func<string, bool> _FileExists;

		public DecodeLocationValidator(string workingDirectory, IEnumerable<string> searchDirectories = null, Func<string, bool> fileExists = null)
		{
			_Directories = new[] { workingDirectory }.Concat(searchDirectories ?? Enumerable.Empty<string>()).Where(d => !string.IsNullOrEmpty(d)).ToArray();
			_FileExists = fileExists ?? File.Exists;
		}

		public DocumentPath Resolve(string path)
		{
			if (string.IsNullOrEmpty(path))
				return default(DocumentPath);
			if (Path.IsPathRooted(path))
				return _FileExists(path) ? new DocumentPath(Path.GetFullPath(path), null, null) : default(DocumentPath);
			foreach (var dir in _Directories)
			{
				var candidate = Path.GetFullPath(Path.Combine(dir, path));
				if (_FileExists(candidate))
					return new DocumentPath(candidate, null, null);
			}
			return default(DocumentPath);
		}
	}

	/// <summary>
	/// A rule that recognizes the first line of a message. Match returns a matcher that then
	/// takes that line and the following ones until the message ends.
	/// </summary>
	public interface MessageParser
	{
		int Priority { get; }
		LineMatch Match(string line, LineContext context);
	}

	public interface LineMatch
	{
		/// <summary>
		/// Takes one line (the first call gets the line that started the match). Result is the
		/// line as the log shows it; consumedFollowupLines tells how many further lines were
		/// taken along with it.
		/// </summary>
		DecodeLocationStatus Process(string line, ref MatchValidationCache cache, DecodeLocationValidator validator, ref LineParseState state, out BuildMessage result, out int consumedFollowupLines);

		/// <summary>The message gathered so far; hasAdditionalContent tells whether more lines were pending.</summary>
		BuildMessageRecord Finish(bool hasAdditionalContent);
	}

	/// <summary>A message of a build log, with the build scope it was found in.</summary>
	public interface BuildMessage2
	{
		BuildMessageRecord Record { get; }
		IProjectScope ProjectScope { get; }
		BuildMessage3 AttachableMessage { get; }
		string TargetName { get; }
		string TranslationUnitHint { get; }
	}

	/// <summary>How the messages of a build log changed.</summary>
	public abstract partial class MessageChangeEventArgs : EventArgs
	{
		/// <summary>Messages were appended at the end; the index is where the first new one sits.</summary>
		public class MessagesAddedArgs : MessageChangeEventArgs
		{
			public readonly int FirstIndex;
			readonly BuildMessage2[] _Messages;

			public MessagesAddedArgs(int firstIndex, IEnumerable<BuildMessage2> messages)
			{
				FirstIndex = firstIndex;
				_Messages = messages?.ToArray() ?? Array.Empty<BuildMessage2>();
			}

			public BuildMessage2[] GetMessages() => _Messages;
		}

		/// <summary>Anything else changed: the whole list is to be read again.</summary>
		public class ResetArgs : MessageChangeEventArgs
		{
		}
	}
}
