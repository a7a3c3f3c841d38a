/*
 * Color roles for the device terminal and for special messages, plus the kinds of smart terminal
 * suggestions.
 */
namespace GardaTec.Terminal
{
	public enum DeviceTerminalColor
	{
		None,
		Background,
		Disconnected,
		Text,
		Echo,
		GrayedOutText,
	}

	public enum SmartTerminalSuggestionKind
	{
		Unknown,
		Command,
		File,
		Directory,
	}

	public enum SpecialTerminalColor
	{
		None,
		SuccessfulCommand,
		FailedCommand,
		HighlightedMessage,
		SearchMatch,
	}
}
