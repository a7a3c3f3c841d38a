using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObroVex.Interfaces;

/// <summary>
/// The chat client of the evaluation models: it lists the models of the evaluation server and
/// sends chats to them over a connection of the driver's pool (ModelServerConnection), which goes
/// back to the pool when the client is disposed.
/// </summary>
internal class EvaluationModelClient : IChatCompletionClient
{
	readonly EvaluationModelServiceDriver _Driver;
	readonly ChatClientContext _Context;
	readonly ChatCompletionServiceParameters _Parameters;
	readonly EvaluationModelServiceDriver.PooledConnection _Connection;

	public EvaluationModelClient(EvaluationModelServiceDriver driver, ChatClientContext context, ChatCompletionServiceParameters parameters, EvaluationModelServiceDriver.PooledConnection connection)
	{
		_Driver = driver;
		_Context = context;
		_Parameters = parameters;
		_Connection = connection;
	}

	public ToolInvocationSet CreateSessionFor(IDocumentSource source)
	{
		var models = _Connection.Session.ListModels(out var usage);
		return new ToolInvocationSet(models.Select(m => (IModelProviderInfo)new ModelInfo(m)).ToArray(), usage);
	}

	public IExchangeReader SendMessages(ModelSetupSnapshot setup, ChatMessageBase[] messages, ChatToolSettings toolSettings = null) => new ChatRun(this, setup, messages);

	public void Dispose() => _Connection.Dispose();

	class ModelInfo : IModelProviderInfo
	{
		readonly ModelServerConnection.ModelEntry _Entry;

		public ModelInfo(ModelServerConnection.ModelEntry entry)
		{
			_Entry = entry;
		}

		public string ProviderName => _Entry.Id;
		public string BaseUrl => _Entry.Name;
		public string DefaultModel => null;
		public ModelConfigurationEntry[] Models => null;
		public override string ToString() => _Entry.Name;
	}

	class ChatRun : IExchangeReader
	{
		readonly EvaluationModelClient _Client;
		readonly ModelSetupSnapshot _Setup;
		readonly ChatMessageBase[] _Messages;

		public ChatRun(EvaluationModelClient client, ModelSetupSnapshot setup, ChatMessageBase[] messages)
		{
			_Client = client;
			_Setup = setup;
			_Messages = messages;
		}

		/// <summary>
		/// The reply is streamed to the source as it arrives and returned as one message.
		/// </summary>
		public ChatExchange Read(IDocumentSource source)
		{
			var reply = new StringBuilder();
			var started = DateTime.Now;
			var result = _Client._Connection.Session.SendChat(_Setup.ModelId, _Messages, source?.Owner, chunk =>
			{
				reply.Append(chunk.Text);
				source?.Write(chunk.Text, 0);
			});

			var summary = result.Usage;
			summary.ModelName = summary.ModelName ?? _Setup.ModelId;
			if (summary.TotalMilliseconds == 0)
				summary.TotalMilliseconds = (int)(DateTime.Now - started).TotalMilliseconds;
			summary.PromptBytes = _Messages.OfType<TextChatMessage>().Sum(m => m.Text?.Length ?? 0);
			summary.ResponseBytes = reply.Length;
			return new ChatExchange
			{
				Summary = summary,
				Messages = new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.AI, Text = reply.ToString() } },
			};
		}
	}
}

/// <summary>
/// Identifies the user of this computer to the evaluation server.
/// </summary>
internal class ClientInformation
{
	/// <param name="log">Told of problems found while identifying the client; may be null.</param>
	public ClientInformation(Action<string> log)
	{
	}

	/// <summary>
	/// 16 bytes that stay the same for the same user on the same computer.
	/// </summary>
	public byte[] GetIdentifierPixels()
	{
		var id = Environment.MachineName + "\n" + Environment.UserName;
		using (var md5 = MD5.Create())
			return md5.ComputeHash(Encoding.UTF8.GetBytes(id));
	}
}

/// <summary>
/// The key pair this computer uses for the encrypted channel to a server.
/// </summary>
internal static class ClientAuthentication
{
	/// <summary>
	/// Loads the key saved under the name, or makes a new one (and saves it when asked to).
	/// </summary>
	public static RSACryptoServiceProvider GetOrCreatePrivateKey(string name, int keySize, bool storeToPermanentStorage)
	{
		var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeVROOM", "Keys", name + ".xml");
		var key = new RSACryptoServiceProvider(keySize);
		if (File.Exists(path))
		{
			key.FromXmlString(File.ReadAllText(path));
			return key;
		}
		if (storeToPermanentStorage)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, key.ToXmlString(true));
		}
		return key;
	}
}
