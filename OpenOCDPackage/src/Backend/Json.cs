using System.IO;
using System.Linq;
using System.Text.Json;
using BSPEngine;

namespace OpenOCDPackage.Backend
{
	/// <summary>
	/// A node of a parsed JSON document (launch.json and the like).
	/// </summary>
	public class JsonNode
	{
		public readonly JsonElement Element;

		protected JsonNode(JsonElement element)
		{
			Element = element;
		}

		public static JsonNode FromElement(JsonElement element)
		{
			if (element.ValueKind == JsonValueKind.Array)
				return new JsonArrayNode(element);
			return new JsonNode(element);
		}

		/// <summary>
		/// The value of an object's member with this key, or null when there is none or, with
		/// kind given, when it holds another kind of value.
		/// </summary>
		public JsonNode GetNodeByKeyAndType(string key, JsonValueKind? kind = null)
		{
			if (Element.ValueKind != JsonValueKind.Object || !Element.TryGetProperty(key, out var value))
				return null;
			if (kind != null && value.ValueKind != kind)
				return null;
			return FromElement(value);
		}

		public class JsonArrayNode : JsonNode
		{
			public readonly JsonNode[] values;

			public JsonArrayNode(JsonElement element) : base(element)
			{
				values = element.EnumerateArray().Select(FromElement).ToArray();
			}
		}
	}

	public static class JsonDeserializer
	{
		/// <summary>
		/// Fills the public fields and properties of T from a JSON object. Members that T does not
		/// have are skipped, unless throwOnUnknownMembers is set.
		/// </summary>
		public static T Deserialize<T>(JsonNode node, bool throwOnUnknownMembers)
		{
			var options = new JsonSerializerOptions
			{
				IncludeFields = true,
				UnmappedMemberHandling = throwOnUnknownMembers ? System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow : System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
			};
			return node.Element.Deserialize<T>(options);
		}
	}

	/// <summary>
	/// A VS Code workspace as an interop context: its .vscode/launch.json, with ${workspaceFolder}
	/// in paths and commands replaced by the workspace's folder.
	/// </summary>
	public class JsonDocumentHost : IInteropContext
	{
		readonly string _WorkspaceDirectory;

		public JsonDocumentHost(string workspaceDirectory)
		{
			_WorkspaceDirectory = workspaceDirectory;
		}

		public string LaunchJsonPath => Path.Combine(_WorkspaceDirectory, ".vscode", "launch.json");

		/// <summary>
		/// Null when the workspace has no launch.json. Comments and trailing commas, which VS Code
		/// allows there, are accepted.
		/// </summary>
		public JsonNode GetDeserializedLaunchJson()
		{
			if (!File.Exists(LaunchJsonPath))
				return null;
			var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
			using var document = JsonDocument.Parse(File.ReadAllText(LaunchJsonPath), options);
			return JsonNode.FromElement(document.RootElement.Clone());
		}

		public string ConvertToDestinationIfNeeded(string text)
		{
			return text?.Replace("${workspaceFolder}", _WorkspaceDirectory).Replace("${workspaceRoot}", _WorkspaceDirectory);
		}
	}
}
