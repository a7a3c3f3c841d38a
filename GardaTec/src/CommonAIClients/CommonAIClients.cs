/*
 * Field-only structs that describe a chat-completion web service as data: its name, id, endpoint
 * and key page, where to read its model list, how to shape a prompt request, and how to read
 * replies in normal and streaming modes.
 */
using ObroVex.Interfaces;

namespace CommonAIClients
{
	public struct AIServiceClientSummary
	{
		public string Name;
		public string ID;
		public string DefaultEndpoint;
		public string APIKeyURL;
		public ChatCompletionServiceDriverFlags Flags;
	}

	/// <summary>
	/// Each of these is a struct, so a default instance has every string null and Flags at zero.
	/// </summary>
	public struct ModelListParameters
	{
		public string Path;
		public string ModelListSelector;
		public string ModelIDSelector;
		public string UserFriendlyNameSelector;
		public string ModelTimestampSelector;
	}

	public struct PromptParameters
	{
		public string Path;
		public string ModelSelector;
		public string MessagesSelector;
		public string MessageRoleSelector;
		public string MessageContentSelector;
		public string StreamingModeOn;
		public string StreamingModeOff;
	}

	public struct ReplyParameters
	{
		public string StreamingModeLinePrefix;
		public string StreamingModeEOF;
		public ReplySelectors Selectors;
		/// <summary>
		/// Replies carry two separate selector sets, so the streaming shape and the whole-reply
		/// shape can differ.
		/// </summary>
		public ReplySelectors StreamingModeSelectors;
	}
}
