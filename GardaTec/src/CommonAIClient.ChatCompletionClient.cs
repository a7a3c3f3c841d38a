/*
 * Talks to a chat-completion HTTP service whose request and reply JSON layouts come from an
 * AIServiceClientProfile of paths and selectors. CreateSessionFor fetches the model list and wraps
 * each usable entry in a ModelInfo, newest first. SendMessages only captures its inputs in a
 * ChatCompletionRun. Nothing is sent until Read is called with a document source. Read builds the
 * request body from the messages, tool settings and per-model configuration entries, reads the
 * reply either as streamed chunks or as one JSON body, and returns one reply message with a usage
 * summary.
 */
using CommonAIClients;
using ObroVex.Interfaces;
using DravidorDevTools.FileFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using static DravidorDevTools.FileFormats.JSONObject;

public class AIServiceChatClient : IChatCompletionClient, IDisposable
{
	protected readonly ChatClientContext Transport;
	protected ChatCompletionServiceParameters Parameters;
	readonly AIServiceClientProfile _profile;

	public AIServiceChatClient(ChatClientContext context, ChatCompletionServiceParameters parameters, AIServiceClientProfile profile)
	{
		Transport = context; Parameters = parameters;
		// Only a null URL is replaced by the profile's default endpoint; an empty string is kept
		// as given.
		if (Parameters.URL == null)
			Parameters.URL = profile.Summary.DefaultEndpoint;
		_profile = profile;
	}

	/// <summary>
	/// Hook for subclasses, called by Read after the model is written but before messages,
	/// streaming flag, tool settings and configuration entries, so those later writes win at the
	/// same paths. Reassigning the ref argument replaces only Read's local copy, not the client's
	/// Parameters field.
	/// </summary>
	protected virtual void ApplyCustomParameters(Dictionary request, ref ChatCompletionServiceParameters parameters)
	{ }
	/// <summary>
	/// Without an API key no headers are sent at all, not even the profile's. Profile header
	/// templates take precedence over the default Bearer header.
	/// </summary>
	HttpRequest.HttpHeader[] StandardHeaders()
	{
		if (string.IsNullOrEmpty( Parameters.APIKey))
			return new HttpRequest.HttpHeader[0];

		if (!_profile.HeaderFields.IsNullOrEmpty())
			return _profile.HeaderFields.ArraySelect(l => ParseHeader(l));

		return new HttpRequest.HttpHeader[]
		{	new HttpRequest.HttpHeader("Authorization", "Bearer " + Parameters.APIKey, true )		};
	}
	public ToolInvocationSet CreateSessionFor(IDocumentSource source)
	{
		List<ModelInfo> list = new List<ModelInfo>();

		// Request for the profile's model-list path, sent with no body and the standard headers.
		var headers = new HttpRequest(Parameters.MakeURL(_profile.ModelList.Path), null, StandardHeaders());
		using (var stream = source.Open(headers))
			using (var str = new StreamReader(stream))
		{
			var root = JsonParser.Parse(str.ReadToEnd());

			// A missing node, or one that is not a JSON list, aborts the whole listing.
			var contents = root.TryLookupByPath(_profile.ModelList.ModelListSelector) as JSONObject.List ?? throw new Exception("Failed to query model list");

			foreach (var item in contents.Contents.OfType<JSONObject.Dictionary>())
			{
				// Entries that are not dictionaries, or whose ID is absent or not a string, are
				// skipped.
				var id = (item.TryLookupValue(_profile.ModelList.ModelIDSelector) as JSONObject.String)?.Value;
				if (id != null)
					list.Add(new ModelInfo(this, id, item));
			};
		}

		// Entries whose timestamp cannot be read report 0, so they sort after every dated model.
		return new ToolInvocationSet(list.OrderByDescending(m => m.Timestamp).ToArray(), null);
	}

	public void Dispose() {}

	public IExchangeReader SendMessages(ModelSetupSnapshot setup, ChatMessageBase[] messages, ChatToolSettings toolSettings)
		=> new ChatCompletionRun(this, setup, messages, toolSettings);

	/// <summary>
	/// Replaces the $$API_KEY$$ placeholder and flags the header when the template contained it;
	/// "Bearer $$API_KEY$$" becomes "Bearer " plus the key with the flag true, while a template
	/// without the placeholder passes unchanged with false.
	/// </summary>
	HttpRequest.HttpHeader ParseHeader(AIServiceClientProfile.HeaderField hdr)
		=> new HttpRequest.HttpHeader(hdr.Name, hdr.Value.Replace("$$API_KEY$$", Parameters.APIKey), hdr.Value.Contains("$$API_KEY$$"));

	/// <summary>
	/// One entry of the model list, keeping its raw JSON so the timestamp can be read on demand;
	/// BaseUrl returns the friendly name or, failing that, the ID.
	/// </summary>
	protected class ModelInfo : IModelProviderInfo
	{
		readonly AIServiceChatClient _client;
		public readonly string ModelId;
		readonly JSONObject.Dictionary _json;
		readonly string _modelName;

		public string BaseUrl => _modelName;

		public ModelInfo(AIServiceChatClient client, string id, JSONObject.Dictionary json)
		{
			_client = client;
			_modelName = (json?.TryLookupValue(client._profile.ModelList.UserFriendlyNameSelector) as JSONObject.String)?.Value ?? id;
			ModelId = id;
			_json = json;
		}
		public override string ToString() => ModelId;
		public long Timestamp
		{
			get
			{
				// Recomputed on each access: an integer is returned as is, a parseable date string
				// becomes a UTC file time, anything else gives 0.
				var v = _json?.TryLookupByPath(_client._profile.ModelList.ModelTimestampSelector);
				if (v is JSONObject.Int i)
					return i.Value;
				if (v is JSONObject.String s && DateTime.TryParse(s.Value, out var d))
					return d.ToFileTimeUtc();
				return 0;
			}
		}

		public string ProviderName => ModelId;
		public string DefaultModel => null;

		/// <summary>
		/// Returns every configuration entry of the profile; the per-model regex filter is applied
		/// only when Read builds a request.
		/// </summary>
		public ModelConfigurationEntry[] Models => _client._profile.ModelConfigurationEntries;
	}

	/// <summary>
	/// Holds one prepared exchange; each call to Read builds and sends a fresh request from the
	/// captured setup, messages and tool settings.
	/// </summary>
	class ChatCompletionRun : IExchangeReader
	{
		AIServiceChatClient _client;
		readonly ModelSetupSnapshot _setup;
		readonly ChatMessageBase[] _messages;
		readonly ChatToolSettings _toolSettings;

		public ChatCompletionRun(AIServiceChatClient client, ModelSetupSnapshot setup, ChatMessageBase[] _messages, ChatToolSettings toolSettings)
		{
			_client = client;
			_setup = setup;
			this._messages = _messages;
			_toolSettings = toolSettings;
		}

		public ChatExchange Read(IDocumentSource source)
		{
			string model = _setup.ModelId;
			ChatCompletionServiceParameters parameters = _client.Parameters;
			AIServiceClientProfile profile = _client._profile;
			// A pending error from the setup replaces the default status text shown in progress
			// reports.
			string initialStatus = _setup.PendingError ?? (model + " is running");
			
			DateTime reqTime = DateTime.Now;			
			int chunkCount = 0;
			ModelRunSummary runSummary = default;

			DateTime lastProgressReported = DateTime.Now;

			var object1 = new Dictionary();
			object1.TrySetByPath(profile.PromptParameters.ModelSelector, model);

			_client.ApplyCustomParameters(object1, ref parameters);

			List object2 = new List();

			foreach (ChatMessageBase message in _messages)
			{
				Dictionary object3 = new Dictionary();
				if (message is TextChatMessage textMessage)
				{
					object3.TrySetByPath(profile.PromptParameters.MessageRoleSelector, GetMessageOrigin(textMessage.Origin));
					object3.TrySetByPath(profile.PromptParameters.MessageContentSelector, textMessage.Text);

					// Metadata stored on earlier messages is copied back into the request, so
					// tool_calls and reasoning_details that Read saved on a reply go back to the
					// service with the history.
					foreach (var kv in textMessage.ParsedMetadata?.Contents ?? new System.Collections.Generic.Dictionary<string, JSONObject>())
						object3.TrySetByPath(kv.Key, kv.Value);
				}
				else if (message is ToolChatMessage toolMessage)
				{
					object3.TrySetByPath(profile.PromptParameters.MessageRoleSelector, GetMessageOrigin(ChatMessageOrigin.Tool));
					// This field name is fixed rather than taken from the profile.
					object3.TrySetByPath("tool_call_id", toolMessage.CallID);
					object3.TrySetByPath(profile.PromptParameters.MessageContentSelector, toolMessage.Text);
				}
				else
					throw new Exception("Unknown message type");

				object2.AddSlow(object3);
			}

			object1.TrySetByPath(profile.PromptParameters.MessagesSelector, object2);
			// The profile may supply separate expressions for streaming on and off; true is
			// written at whichever one applies.
			object1.SetByExpressionIfNotEmpty(parameters.UseStreamingMode ? profile.PromptParameters.StreamingModeOn : profile.PromptParameters.StreamingModeOff, true);

			_toolSettings?.ApplyTo(object1);

			foreach (var entry in profile.ModelConfigurationEntries ?? new ModelConfigurationEntry[0])
			{
				// An entry without a regex applies to every model; entries with no JSON path are
				// ignored.
				if (entry.ModelRegex != null && !entry.ModelRegex.IsMatch(model))
					continue;

				if (string.IsNullOrEmpty(entry.JSONPath))
					continue;

				if (entry is ModelConfigurationEntry.Int iv)
				{
					// A missing or non-numeric configured value falls back to the entry's default.
					if (!int.TryParse(_setup.Configuration?.GetOrDefault(entry.ID), out var value))
						value = iv.DefaultValue;
					object1.TrySetByPath(entry.JSONPath, value);
				}
				else if (entry is ModelConfigurationEntry.String sv)
				{
					var val = _setup.Configuration?.GetOrDefault(entry.ID) ?? sv.DefaultValue;
					if (val != null)
					{
						// A path ending in "[]" wraps the value in a one-item list: path "stop[]"
						// with value "END" writes stop: ["END"].
						if (entry.JSONPath?.EndsWith("[]") == true) //OpenAI 'stop' is an array
							object1.TrySetByPath(entry.JSONPath.TrimEnd('[', ']'), new List(new SingleItemCollection2<JSONObject>(new JSONObject.String { Value = val })));
						else
							object1.TrySetByPath(entry.JSONPath, val);
					}
				}
				else if (entry is ModelConfigurationEntry.OptionalBool bv)
				{
					// Written only when the configured value parses as a bool; otherwise the field
					// is left out of the request.
					var val = _setup.Configuration?.GetOrDefault(entry.ID);
					if (bool.TryParse(val, out var bValue))
					{
						if (bv.Invert)
							bValue = !bValue;

						object1.TrySetByPath(entry.JSONPath, bValue);
					}
				}
			}

			HttpRequest request = new HttpRequest
			(
				parameters.MakeURL(_client._profile.PromptParameters.Path),
				object1.Format(JSONObject.FormatFlags.Compact),
				_client.StandardHeaders()
			);

			StringBuilder sb = new StringBuilder();
			string role = null;
			string replyContents = null;

			var selectors = profile.ReplyParameters.Selectors;
			// In streaming mode the streaming selectors override the regular reply selectors.
			if (parameters.UseStreamingMode)
				selectors.OverrideSelfWith(profile.ReplyParameters.StreamingModeSelectors);

			Dictionary summaryFields = new Dictionary();
			// Fields gathered from the reply into summaryFields; they become the reply's metadata
			// and are sent back on the next request.
			string[] otherFields = new[] { "reasoning_details", "tool_calls" };

			string remoteError = null;

			using (var stream = source.Open(request))
				using (var str = new StreamReader(stream))
			{
				// With an empty prefix every line is treated as a data line.
				string linePrefix = profile.ReplyParameters.StreamingModeLinePrefix ?? "";
				while (true)
				{
					var line = str.ReadLine();
					if (line == null)
						break;


					// Cancellation is checked once per received line, so a stalled stream is
					// noticed only when the next line arrives.
					if (((CancelFlag)source.Owner)?.WasCancelled() == true)
						throw new OperationCanceledException();

					if (parameters.UseStreamingMode)
					{
						if (!line.StartsWith(linePrefix))
							continue;
						line = line.Substring(linePrefix.Length).Trim();
						// The end marker stops reading before any parse attempt.
						if (line == profile.ReplyParameters.StreamingModeEOF)
							break;

						// A chunk that is not a JSON object yields null, and every lookup below
						// tolerates that.
						var reply = JsonParser.Parse(line) as Dictionary;
						if (reply?.TryLookupByPath("error.message") is JSONObject.String se)
							remoteError = se.Value;
						// An empty Message selector means the chunk itself is the message.
						var msg = (string.IsNullOrEmpty(selectors.Message) ? reply : reply?.TryLookupByPath(selectors.Message)) as Dictionary;
						if (LookupField(reply, msg, selectors.MessageContent) is JSONObject.String s)
						{
							chunkCount++;
							sb.Append(s.Value);
							// Each fragment goes to the source right away with 0; the
							// non-streaming path writes the whole reply once with -1.
							source.Write(s.Value, 0);

							// Progress reports are throttled to roughly one every 500 ms.
							if (TimeHelper.WasTimeoutExceeded(lastProgressReported, 500))
							{
								source.Owner?.ReportProgress(new StatusReport(string.Format("{0} ({1} chunks received)...", initialStatus, chunkCount), -1));
								lastProgressReported = DateTime.Now;
							}
						}

						bool reasoningHandled = false;

						if (LookupField(reply, msg, "reasoning_details") is JSONObject.List reasoning)//OpenAI
						{
							foreach (var d in reasoning.Contents.OfType<JSONObject.Dictionary>())
								if ((d.Contents.GetOrDefault("text") ?? d.Contents.GetOrDefault("summary")) is JSONObject.String reasoningText)
								{
									source.Write(reasoningText.Value, 0);
									reasoningHandled = true;
								}
						}

						// The plain reasoning field is used only when no reasoning_details text
						// was written for this chunk.
						if (!reasoningHandled && LookupField(reply, msg, "reasoning") is JSONObject.String rs)//Ollama
							source.Write(rs.Value, 0);

						// Merges this chunk's fields into the running summary, so streamed deltas
						// build up complete values.
						CopySummaryComponents(summaryFields, msg, otherFields);

						string messageRoleSource = selectors.MessageRole;

						// Chunks without a role keep the last role seen.
						role = (LookupField(reply, msg, messageRoleSource) as JSONObject.String)?.Value ?? role;

						// Token counts are overwritten by each chunk that carries them, so the
						// last reported values stay.
						long? pt = (reply?.TryLookupByPath(selectors.PromptTokens) as JSONObject.Int)?.Value;
						long? rt = (reply?.TryLookupByPath(selectors.ReplyTokens) as JSONObject.Int)?.Value;
						if (pt != null)
							runSummary.PromptTokens = (int)pt;
						if (rt != null)
							runSummary.ResponseTokens = (int)rt;
						// Cost and cache counts are added per chunk, so usage sent in several
						// chunks is summed.
						AnnotateUsage(reply?.TryLookupByPath("usage") as JSONObject.Dictionary, ref runSummary);
					}
					else
						sb.AppendLine(line);
				}
			}

			if (parameters.UseStreamingMode)
				replyContents = sb.ToString();
			else
			{
				// The whole body was buffered line by line and is parsed only now.
				var reply = JsonParser.Parse(sb.ToString());
				JSONObject msg = string.IsNullOrEmpty(selectors.Message) ? reply : reply?.TryLookupByPath(selectors.Message) as Dictionary;
				if (msg == null)
					throw new Exception("Failed to parse the completed messsage");


				// Unlike streaming, a missing role is fatal here.
				if (msg.TryLookupByPath(selectors.MessageRole) is JSONObject.String sRole)
					role = sRole.Value;
				else
					throw new Exception("Failed to lookup message role");


				// Missing content becomes empty; that is accepted only when the reply carries tool
				// calls.
				replyContents = (msg.TryLookupByPath(selectors.MessageContent) as JSONObject.String)?.Value ?? "";

				// Fields are copied whole here, without the merging used for chunks.
				foreach (var fieldName in otherFields)
				{
					var value = msg.TryLookupByPath(fieldName);
					if (value != null)
						summaryFields[fieldName] = value;
				}

				if (string.IsNullOrEmpty(replyContents) && !summaryFields.Contents.ContainsKey("tool_calls") )
					throw new Exception("Failed to lookup message content");

				long? pt = (reply?.TryLookupByPath(selectors.PromptTokens) as JSONObject.Int)?.Value;
				long? rt = (reply?.TryLookupByPath(selectors.ReplyTokens) as JSONObject.Int)?.Value;
				// Both counts must be present, otherwise the summary keeps its defaults.
				if (pt != null && rt != null)
					runSummary = new ModelRunSummary { PromptTokens = (int)(pt), ResponseTokens = (int)(rt) };
				AnnotateUsage(reply?.TryLookupByPath("usage") as JSONObject.Dictionary, ref runSummary);
				source?.Write(replyContents, -1);
			}			

			runSummary.ModelName = model;
			TimeSpan ts = DateTime.Now - reqTime;
			runSummary.TotalMilliseconds = (int)ts.TotalMilliseconds;
			// Counts characters of text messages only; tool messages are not included.
			runSummary.PromptBytes = _messages.OfType<TextChatMessage>().Sum(x => (x.Text?.Length ?? 0));
			runSummary.ResponseBytes = (replyContents ?? "").Length;

			ChatMessageOrigin? origin = ParseMessageRole(role);
			if (string.IsNullOrEmpty(replyContents) && !summaryFields.Contents.ContainsKey("tool_calls"))
			{
				// A remote error reported in the stream takes precedence as the explanation for an
				// empty reply.
				if (remoteError != null)
					throw new Exception("Remote error: " + remoteError);

				throw new Exception("The AI model returned an empty reply");
			}

			var messages = new[]
			{
				new TextChatMessage
				{
					// A system role, or any role not recognised, makes this throw.
					Origin = origin ?? throw new Exception("Unexpected message role: " + role),
					Text = replyContents,
					ParsedMetadata = summaryFields
				}
			};

			(source as IJsonSettingsLoader)?.Populate(summaryFields);

			var result = new ChatExchange { Summary = runSummary, Messages = messages };
			return result;
		}

		/// <summary>
		/// Stores each field present in the message, merging into an existing value when types
		/// allow and otherwise storing a shallow clone in place of the old value.
		/// </summary>
		static void CopySummaryComponents(Dictionary r, Dictionary msg, string[] fields)
		{
			foreach (var f in fields)
			{
				var src = (msg?.TryLookupValue(f));
				if (src == null)
					continue;

				if (r.TryLookupValue(f) is { } dst && TryMergeFields(dst, src, false))
					continue;
				r[f] = src.ShallowClone();
			}
		}

		/// <summary>
		/// Merges src into dst and returns false when the kinds differ or are unsupported, leaving
		/// replacement to the caller. Strings append or replace; dictionaries merge key by key,
		/// appending only strings under "text" or "arguments", so streamed tool-call argument
		/// fragments "{\"a\"" and ":1}" become "{\"a\":1}".
		/// </summary>
		static bool TryMergeFields(JSONObject dst, JSONObject src, bool append)
		{
			if (dst is JSONObject.String dss && src is JSONObject.String dsss)
			{
				if (append)
					dss.Value += dsss.Value;
				else
					dss.Value = dsss.Value;
				return true;
			}

			// Keys new to dst are stored as given, without cloning.
			if (dst is Dictionary dsd && src is Dictionary dssd)
			{
				foreach (var v in dssd.Contents)
				{
					var target = dsd.TryLookupValue(v.Key);
					if (target == null)
						dsd[v.Key] = v.Value;
					else if (!TryMergeFields(target, v.Value, v.Key == "text" || v.Key == "arguments"))
						dsd[v.Key] = v.Value;
				}

				return true;
			}

			if (dst is List dsl && src is List dssl)
			{
				foreach (var item in dssl.Contents ?? new JSONObject[0])
				{
					// List items carrying an "index" go to that slot; items without one are
					// appended.
					int? optionalInteger = (item as Dictionary)?.TryGetInt32("index");
					if (optionalInteger.HasValue)
					{
						int i = optionalInteger.Value;

						dsl.Contents ??= new JSONObject[0];

						// With two existing items and index 4, the array grows to five, slot 3
						// becomes Null and slot 4 takes the item.
						if (i >= dsl.Contents.Length)
						{
							var newArray = new JSONObject[i + 1];
							Array.Copy(dsl.Contents, newArray, dsl.Contents.Length);

							// Fill any intermediate with null if needed
							for (int j = dsl.Contents.Length; j < i; j++)
								newArray[j] = new JSONObject.Null();

							dsl.Contents = newArray;
							dsl.Contents[i] = item;
							continue;
						}


						var existing = dsl.Contents[i];
						if (existing is JSONObject.Null)
						{
							dsl.Contents[i] = item;
							continue;
						}

						if (existing is Dictionary dict1 && item is Dictionary dict2)
						{
							if (TryMergeFields(dict1, dict2, false))
								continue;

							dsl.Contents[i] = item;
							continue;
						}

						// Anything other than two dictionaries at an occupied slot aborts the
						// whole Read.
						throw new Exception($"Cannot merge list item at index {i}: type mismatch or incompatible objects.");
					}

					//Fallback = append
					dsl.AddSlow(item);
				}


				return true;
			}

			return false;
		}

		/// <summary>
		/// A leading "/" looks the path up from the chunk root; otherwise it is looked up inside
		/// the message.
		/// </summary>
		static JSONObject LookupField(Dictionary root, Dictionary rootMessage, string name)
		{
			if (name.StartsWith("/"))
				return root?.TryLookupByPath(name.Substring(1));
			return rootMessage?.TryLookupByPath(name);
		}

		private static void AnnotateUsage(Dictionary dictionary, ref ModelRunSummary runSummary)
		{
			if (dictionary == null)
				return;

			// Cost may arrive as a double or an integer; either is added, not assigned.
			if (dictionary.TryLookupByPath("cost") is JSONObject.Double f1 && f1.Value is { } d)
				runSummary.TotalCost += d;
			else if (dictionary.TryLookupByPath("cost") is Int i1 && i1.Value is { } l1)
				runSummary.TotalCost += l1;

			if (dictionary.TryLookupByPath("prompt_tokens_details.cached_tokens") is Int i2 && i2.Value is { } l2)
				runSummary.TokensReadFromCache += (int)l2;

			if (dictionary.TryLookupByPath("prompt_tokens_details.cache_write_tokens") is Int i3 && i3.Value is { } l3)
				runSummary.TokensWrittenToCache += (int)l3;
		}

		/// <summary>
		/// Maps origins to the role strings written into requests; any unlisted origin throws.
		/// </summary>
		string GetMessageOrigin(ChatMessageOrigin origin)
		{
			switch (origin)
			{
				case ChatMessageOrigin.User:
					return "user";
				case ChatMessageOrigin.AI:
					return "assistant";
				case ChatMessageOrigin.System:
					return "system";
				case ChatMessageOrigin.Tool:
					return "tool";
				default:
					throw new ArgumentException("Invalid origin: " + origin);
			}
		}

		/// <summary>
		/// Has no case for "system"; that, any unknown role and null all give null.
		/// </summary>
		ChatMessageOrigin? ParseMessageRole(string role)
		{
			switch (role)
			{
				case "user":
					return ChatMessageOrigin.User;
				case "assistant":
					return ChatMessageOrigin.AI;
				case "tool":
					return ChatMessageOrigin.Tool;
				default:
					return null;
			}
		}
	}
}
