using ObroVex.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CommonAIClients
{
	/// <summary>
	/// Generic (non-specific for certain AI provider) AI service traits.
	/// </summary>
	public class AIServiceClientProfile
	{
		/// <summary>
		/// All HTTP settings for this AI client.
		/// </summary>
		public AIServiceClientSummary Summary;

		public struct HeaderField
		{
			public string Name;
			public string Value;
		}

		/// <summary>
		/// HTTP header fields.
		/// </summary>
		public HeaderField[] HeaderFields;

		/// <summary>
		/// HTTP options for retrieval of the model list.
		/// </summary>
		public ModelListParameters ModelList;

		/// <summary>
		/// HTTP options for sending prompts.
		/// </summary>
		public PromptParameters PromptParameters;

		/// <summary>
		/// HTTP options for replies.
		/// </summary>
		public ReplyParameters ReplyParameters;

		/// <summary>
		/// Model configuration entries, unique for this AI client.
		/// </summary>
		public ModelConfigurationEntry[] ModelConfigurationEntries;

		/// <summary>
		/// To which base profile this client is mapped. Often AI service providers offer own clients, based on the same API.
		/// </summary>
		public string Inherit;

		/// <summary>
		/// The inherited, base profile initializes these properties in case this instance doesn't declare them.
		/// </summary>
		/// <param name="baseProfile"></param>
		public void ImportBaseProfile(AIServiceClientProfile baseProfile)
		{
			// Null means undeclared. An empty array counts as declared and blocks inheritance.
			// Inherited arrays are shared with the base profile, not copied.
			if (HeaderFields == null)
				HeaderFields = baseProfile.HeaderFields;
			if (ModelConfigurationEntries == null)
				ModelConfigurationEntries = baseProfile.ModelConfigurationEntries;
			// A missing Path marks the model-list options as undeclared, so the whole block comes
			// from the base.
			if (ModelList.Path == null)
				ModelList = baseProfile.ModelList;
			// Reply settings travel with prompt settings. Both come from the base together, and a
			// profile with its own prompt path keeps its own reply settings even if unset.
			if (PromptParameters.Path == null)
			{
				PromptParameters = baseProfile.PromptParameters;
				ReplyParameters = baseProfile.ReplyParameters;
			}
        }

		/// <summary>
		/// Given a set of properties shared across all clients, the instance combines them.
		/// </summary>
		/// <param name="sharedProperties"></param>
		public void MergeSharedProperties(SharedAIServicePropertyCollection sharedProperties)
		{
			// Nothing changes when the collection or its entries are null.
			if (sharedProperties?.ModelConfigurationEntries == null)
				return;
			
			// Building a new array leaves any array shared with a base profile untouched. Own
			// entries stay first, shared ones follow, and duplicates are kept: 2 own plus 3 shared
			// give 5.
			var v = new List<ModelConfigurationEntry>(ModelConfigurationEntries ?? new ModelConfigurationEntry[0]);
			v.AddRange(sharedProperties.ModelConfigurationEntries);
			ModelConfigurationEntries = v.ToArray();
        }
	}

	/// <summary>
	/// Sometimes response replies are organized differently by AI service clients.
	/// </summary>
	public struct ReplySelectors
	{
		/// <summary>
		/// Selects the object with message prompt and message response.
		/// </summary>
		public string Message;

		/// <summary>
		/// Selects the <see cref="Interfaces.Message.Role"/> property in the <see cref="Message"/> object.
		/// May be skipped.
		/// </summary>
		public string MessageRole;

		/// <summary>
		/// Selects the <see cref="Interfaces.Message.Content"/> property in the <see cref="Message"/> object.
		/// May be equal to <see cref="Message"/>, in cases that the container for the message prompt and message response doesn't define other fields.
		/// </summary>
		public string MessageContent;

		public string PromptTokens;

		public string ReplyTokens;

		/// <summary>
		/// Each non-null selector in other replaces this one. Null keeps the current value, while an
		/// empty string still overrides.
		/// </summary>
		public void OverrideSelfWith(ReplySelectors other)
		{
			Message = other.Message ?? Message;
			MessageRole = other.MessageRole ?? MessageRole;
			MessageContent = other.MessageContent ?? MessageContent;
			PromptTokens = other.PromptTokens ?? PromptTokens;
			ReplyTokens = other.ReplyTokens ?? ReplyTokens;
        }
	}
}
