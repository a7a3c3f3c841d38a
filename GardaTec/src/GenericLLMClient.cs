/*
 * Adapts a pooled model-server connection to IChatCompletionClient. SendMessages returns a reader
 * that streams a chat over the connection's session when Read is called. CreateSessionFor lists
 * the server's models as IModelProviderInfo entries. The client owns the connection and disposes
 * it in Dispose, and its readers use that same connection.
 */
using System;
using System.Text;
using Dravidor.Core.Tools;
using ObroVex.Interfaces;

internal class GenericLLMClient : IChatCompletionClient, IDisposable
{
	ChatClientContext _context;
	ChatCompletionServiceParameters _defaultParameters;
	readonly EvaluationModelServiceDriver.PooledConnection _connection;
	public GenericLLMClient(EvaluationModelServiceDriver owner, ChatClientContext context, ChatCompletionServiceParameters defaultParameters, EvaluationModelServiceDriver.PooledConnection connection)
	{
		_context = context;
		_defaultParameters = defaultParameters;
		_connection = connection;
	}
	public IExchangeReader SendMessages(ModelSetupSnapshot model, ChatMessageBase[] history, ChatToolSettings tools)
	{
		// Nothing is sent here; the request starts only when the returned reader's Read runs.
		return new BasicSendMessageTask(this, model, history);
	}
	public void Dispose()
	{
		_connection.Dispose();
	}
	public ToolInvocationSet CreateSessionFor(IDocumentSource source)
	{
		// Problems from ListModels come back through errorMessage, which travels with the
		// converted entries instead of being thrown.
		IModelProviderInfo[] models = _connection.Session.ListModels(out string errorMessage).ArraySelect(ConvertModel);
		return new ToolInvocationSet(models, errorMessage);
	}
	GenericModelConfigurationEntry ConvertModel(ModelServerConnection.ModelEntry m) => new(this, m);

	class BasicSendMessageTask : IExchangeReader
	{
		private GenericLLMClient _client;
		private ModelSetupSnapshot _model;
		private readonly ChatMessageBase[] history;

		public BasicSendMessageTask(GenericLLMClient owner, ModelSetupSnapshot model, ChatMessageBase[] history)
		{
			this._client = owner;
			this._model = model;
			this.history = history;
		}

		public ChatExchange Read(IDocumentSource source)
		{
			source.Owner.ReportProgress(new StatusReport("Connecting to language model server...", -1));

			var sb = new StringBuilder();

			DateTime lastTime = DateTime.Now;
			int total = 0;

			// The callback runs once per streamed chunk. Each text chunk is buffered for the final
			// message and also written to source at m.Index as it arrives.
			var request = _client._connection.Session.SendChat(_model.ModelId, history, source.Owner,
			m =>
			{
				if (m.Text == null)
					return;
				sb.Append(m.Text);
				source.Write(m.Text, m.Index);
				total += m.Index;
				// lastTime is reset only when a report is sent, so a chunk arriving within 500 of
				// the last report (TimeHelper's unit) adds no progress update.
				if (TimeHelper.WasTimeoutExceeded(lastTime, 500))
				{
					source.Owner?.ReportProgress(new StatusReport(string.Format("{0} is running ({1} tokens received)...", _model.Description, total), -1));
					lastTime = DateTime.Now;
				}
			});
			request.Usage.ModelName = _model.Description;
			// The reply is one AI text message holding every buffered chunk, with the token count
			// and summary taken from the request's usage.
			var result = new ChatExchange()
			{
				Messages = new ChatMessageBase[]
				{
					  new TextChatMessage() { Origin = ChatMessageOrigin.AI, Text = sb.ToString(), TokenCountIfKnown = request.Usage.ResponseTokens}
				},
				Summary = request.Usage,
			};
			return result;
		}
	}

	class GenericModelConfigurationEntry : IModelProviderInfo
	{
		private GenericLLMClient _owner;
		private ModelServerConnection.ModelEntry info;

		public GenericModelConfigurationEntry(GenericLLMClient owner, ModelServerConnection.ModelEntry info)
		{
			this._owner = owner;
			this.info = info;
		}

		/// <summary>
		/// The server entry's Id and Name become ProviderName and BaseUrl, and neither a default
		/// model nor a model list is given.
		/// </summary>
		public string ProviderName { get { return info.Id; } }

		public string BaseUrl { get { return info.Name; } }

		public string DefaultModel { get { return null; } }

		public ModelConfigurationEntry[] Models { get { return null; } }
	}
}
