/*
 * Defines the terminal's global preference values and the per-context state that is saved. The two
 * history entry types supply the matching TerminalHistory uses to drop duplicates.
 */
using DravidorDevTools.Documents;
using System;

namespace GardaTec.Terminal
{
	[PreferencePage("Terminal")]
	public class GlobalSmartTerminalPreferences
	{
		public bool EnableAggressiveCompletion;
		public bool HideWindowsExecutableExtensions = true;
		public bool ShowDirectoryContentsPanel = true;
		public int DirectoryContentsPanelSize = 300;
	}

	public class SmartTerminalPreferences
	{
		public class DirectoryHistoryEntry : IFavoritableMatcher<DirectoryHistoryEntry>
		{
			public DateTime Timestamp;
			public DocumentPath Path;

			public bool IsFavorite { get; set; }

			public DateTime GetTimestamp() => Timestamp;

			public bool IsMatch(DirectoryHistoryEntry other, MatchMode2 mode)
			{
				// Directories count as the same when their Path values compare equal with ==; the
				// mode is ignored.
				return other.Path == Path;
			}

			public override string ToString() => Path.FullPath;
		}

		public class CommandHistoryEntry : IFavoritableMatcher<CommandHistoryEntry>
		{
			public DateTime Timestamp;
			public string CommandLine;
			public DocumentPath WorkingDirectory;

			public bool IsFavorite { get; set; }

			public DateTime GetTimestamp() => Timestamp;

			public bool IsMatch(CommandHistoryEntry other, MatchMode2 mode)
			{
				// Matching uses the text alone, with null read as empty, so one command run in two
				// folders keeps a single entry.
				return (other.CommandLine ?? "") == (CommandLine ?? "");
			}

			public override string ToString() => $"{CommandLine} [{WorkingDirectory}]";
		}

		public DocumentPath CurrentDirectory;
		public DirectoryHistoryEntry[] DirectoryHistory;
		public CommandHistoryEntry[] CommandHistory;
		public string SelectedEnvironmentSet;
	}
}
