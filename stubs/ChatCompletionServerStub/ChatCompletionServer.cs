// Stand-in for a language-model server: a small HTTP server on loopback that speaks the
// chat-completions protocol of the IDE's "Chat completions server" profile
// (GardaTec/AI/ServiceProfiles/OpenAICompatible.aiservice). GET <endpoint>/models lists the
// models it was started with; POST <endpoint>/chat/completions answers a chat request, as one JSON
// reply or, when the request asks for streaming, as "data: " lines ending with "data: [DONE]". It
// runs no model: each answer is built from the request it answers. A request that offers tools gets
// a plain final answer (no tool calls); one whose last user message quotes files ("#FILE:" headers
// over fenced code) gets each file's code back unchanged, under the file's name; any other gets
// the message's first line back. An unknown model or path gets an error status with an error
// message, as such servers send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ChatCompletionServerStub
{
	public class ChatCompletionServer : IDisposable
	{
		readonly TcpListener _Listener;
		readonly string[] _Models;
		readonly long _Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		/// <summary>The chat requests received, as sent (JSON), oldest first.</summary>
		public readonly List<string> Requests = new List<string>();

		public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

		/// <summary>What the IDE's endpoint setting names: the base URL of the protocol's paths.</summary>
		public string Endpoint => $"http://127.0.0.1:{Port}/v1/";

		/// <summary>
		/// Listens on 127.0.0.1:port (0 picks a free port); each connection is served as a task of its own.
		/// </summary>
		public ChatCompletionServer(int port, string[] models)
		{
			_Models = models;
			_Listener = new TcpListener(IPAddress.Loopback, port);
			_Listener.Start();
			_ = AcceptAsync();
		}

		public void Dispose() => _Listener.Stop();

		async Task AcceptAsync()
		{
			try
			{
				for (; ; )
				{
					var client = await _Listener.AcceptTcpClientAsync();
					_ = Task.Run(() => Serve(client));
				}
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
		}

		/// <summary>One request per connection (each reply says Connection: close).</summary>
		void Serve(TcpClient client)
		{
			using (client)
			{
				var stream = client.GetStream();
				try
				{
					var reader = new StreamReader(stream, Encoding.UTF8);
					var head = new List<string>();
					for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
						head.Add(line);
					if (head.Count == 0)
						return;
					var requestLine = head[0].Split(' ');
					int length = head.Skip(1).Select(h => h.Split(new[] { ':' }, 2))
						.Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
						.Select(h => int.Parse(h[1].Trim())).FirstOrDefault();
					var body = new StringBuilder();
					var buffer = new char[4096];
					while (Encoding.UTF8.GetByteCount(body.ToString()) < length)
					{
						int n = reader.Read(buffer, 0, buffer.Length);
						if (n <= 0)
							return;
						body.Append(buffer, 0, n);
					}

					string path = requestLine.Length > 1 ? requestLine[1] : "";
					if (requestLine[0] == "GET" && path.EndsWith("/models"))
						Send(stream, 200, "application/json", ListModels());
					else if (requestLine[0] == "POST" && path.EndsWith("/chat/completions"))
						Chat(stream, body.ToString());
					else
						SendError(stream, 404, "Unknown path: " + path);
				}
				catch (IOException) { }
			}
		}

		string ListModels()
		{
			var data = new JsonArray();
			foreach (var m in _Models)
				data.Add(new JsonObject { ["id"] = m, ["object"] = "model", ["created"] = _Created, ["owned_by"] = "stub" });
			return new JsonObject { ["object"] = "list", ["data"] = data }.ToJsonString();
		}

		void Chat(Stream stream, string body)
		{
			JsonNode request;
			try
			{
				request = JsonNode.Parse(body);
			}
			catch (JsonException ex)
			{
				SendError(stream, 400, "The request is not JSON: " + ex.Message);
				return;
			}
			lock (Requests)
				Requests.Add(body);

			string model = (string)request?["model"];
			if (!_Models.Contains(model))
			{
				SendError(stream, 404, $"The model '{model}' does not exist");
				return;
			}

			var messages = request["messages"]?.AsArray() ?? new JsonArray();
			string prompt = messages.LastOrDefault(m => (string)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
			string answer = Answer(prompt, (request["tools"] as JsonArray)?.Count > 0);
			var usage = new JsonObject
			{
				["prompt_tokens"] = messages.Sum(m => CountWords((string)m?["content"])),
				["completion_tokens"] = CountWords(answer),
			};

			if ((bool?)request["stream"] != true)
			{
				var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
				Send(stream, 200, "application/json", Completion("chat.completion", model, new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }, usage).ToJsonString());
				return;
			}

			// Streamed: the role first, then the answer line by line, then the usage, then the end marker.
			var chunks = new List<JsonObject> { Delta(model, new JsonObject { ["role"] = "assistant", ["content"] = "" }) };
			var lines = answer.Split('\n');
			for (int i = 0; i < lines.Length; i++)
				chunks.Add(Delta(model, new JsonObject { ["content"] = lines[i] + (i < lines.Length - 1 ? "\n" : "") }));
			chunks.Add(Completion("chat.completion.chunk", model, null, usage));
			var text = new StringBuilder();
			foreach (var chunk in chunks)
				text.Append("data: ").Append(chunk.ToJsonString()).Append("\n\n");
			text.Append("data: [DONE]\n\n");
			Send(stream, 200, "text/event-stream", text.ToString());
		}

		/// <summary>
		/// The answer to the last user message: a plain final answer where tools are offered; else the
		/// quoted files' code unchanged, each under its name; else the message's first line.
		/// </summary>
		static string Answer(string prompt, bool toolsOffered)
		{
			string firstLine = prompt.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l != "") ?? "";
			if (toolsOffered)
				return "No tool calls are needed. Final answer to: " + firstLine;

			var answer = new StringBuilder();
			var lines = prompt.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
			for (int i = 0; i < lines.Length; i++)
			{
				if (!lines[i].StartsWith("#FILE:") && !lines[i].StartsWith("#FILE_EXCERPT:"))
					continue;
				var header = JsonNode.Parse(lines[i].Substring(lines[i].IndexOf(':') + 1));
				int fence = i + 1;
				if (fence >= lines.Length || !lines[fence].StartsWith("```"))
					continue;
				int end = Array.FindIndex(lines, fence + 1, l => l.StartsWith("```"));
				if (end < 0)
					break;
				answer.Append((string)(header["name"] ?? header["fileName"])).Append('\n');
				foreach (var line in lines.Skip(fence).Take(end - fence + 1))
					answer.Append(line).Append('\n');
				i = end;
			}
			return answer.Length > 0 ? answer.ToString().TrimEnd('\n') : "You asked: " + firstLine;
		}

		static int CountWords(string text) => text?.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

		JsonObject Completion(string kind, string model, JsonObject choice, JsonObject usage)
		{
			var result = new JsonObject
			{
				["id"] = "stub-" + Guid.NewGuid().ToString("N"),
				["object"] = kind,
				["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
				["model"] = model,
				["choices"] = choice == null ? new JsonArray() : new JsonArray(choice),
			};
			if (usage != null)
				result["usage"] = usage;
			return result;
		}

		JsonObject Delta(string model, JsonObject delta) => Completion("chat.completion.chunk", model, new JsonObject { ["index"] = 0, ["delta"] = delta }, null);

		static void SendError(Stream stream, int status, string message)
			=> Send(stream, status, "application/json", new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } }.ToJsonString());

		static void Send(Stream stream, int status, string contentType, string body)
		{
			var data = Encoding.UTF8.GetBytes(body);
			var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found")}\r\nContent-Type: {contentType}\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n";
			var headBytes = Encoding.ASCII.GetBytes(head);
			stream.Write(headBytes, 0, headBytes.Length);
			stream.Write(data, 0, data.Length);
		}
	}
}
