using System.Collections.Generic;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Tools.CallableTools;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A tool call as the model sends it in a chat reply (an element of "tool_calls": its "id" and a
	/// "function" with the tool's "name" and the JSON text of its "arguments").
	/// </summary>
	public class IDebugCallObject : ToolCallBase
	{
		/// <summary>
		/// The call object as the model sent it.
		/// </summary>
		public readonly JSONObject.Dictionary RawCall;

		public IDebugCallObject(JSONObject.Dictionary call)
			: base(call?.TryGetString("id"), (call?.TryLookupValue("function") as JSONObject.Dictionary)?.TryGetString("name"), ParseArguments(call))
		{
			RawCall = call;
		}

		public string ID => CallID;

		public string Result => ReplyText;

		static IDictionary<string, string> ParseArguments(JSONObject.Dictionary call)
		{
			var result = new Dictionary<string, string>();
			var text = ((call?.TryLookupValue("function") as JSONObject.Dictionary)?.TryLookupValue("arguments") as JSONObject.String)?.Value;
			if (string.IsNullOrWhiteSpace(text))
				return result;
			if (JsonParser.Parse(text) is JSONObject.Dictionary args)
				foreach (var kv in args.Contents)
					result[kv.Key] = kv.Value is JSONObject.String s ? s.Value : kv.Value?.ToString();
			return result;
		}
	}
}
