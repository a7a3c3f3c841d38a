/*
 * Adapts an AIServiceClientProfile to IChatServiceDriver. Each property reads directly from the
 * profile's Summary, and CreateClient passes that same profile to a new AIServiceChatClient.
 */
using CommonAIClients;
using ObroVex.Interfaces;
using System;

public class AIServiceProfileView : IChatServiceDriver
{
	CommonAIClients.AIServiceClientProfile _profile;

	public AIServiceProfileView(CommonAIClients.AIServiceClientProfile s)
	{
		_profile = s;
	}

	public string ServiceName { get { return _profile.Summary.Name; } }
	/// <summary>
	/// DisplayName comes from Summary.ID, while ServiceName comes from Summary.Name.
	/// </summary>
	public string DisplayName { get { return _profile.Summary.ID; } }
	public string BaseUrl => _profile.Summary.DefaultEndpoint;

	public string ApiKeyUrl => _profile.Summary.APIKeyURL;
	public ChatCompletionServiceDriverFlags Flags => _profile.Summary.Flags;

	/// <summary>
	/// Each call builds a new client around the same profile instance.
	/// </summary>
	public IChatCompletionClient CreateClient(ChatClientContext ide, ChatCompletionServiceParameters _params)
	{
		return new AIServiceChatClient(ide, _params, _profile);
	}
}
