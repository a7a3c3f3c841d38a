using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Tools.CallableTools;

namespace ObroVex.Debugger
{
	/// <summary>A tool call of the model, read into the arguments of its tool (a ReflectedToolCallArgs of the context).</summary>
	public interface IDebugCallContext<TContext>
	{
		ToolCallBase CallObject { get; }
	}

	/// <summary>
	/// The tools an AI step may call, each a class (its name is the tool's name) whose public
	/// fields are its arguments: it describes them to the model (GetToolDefinitions) and makes the
	/// tool of a call the model made (ToolCallDispatcher).
	/// </summary>
	public class ToolRouter<TContext>
	{
		readonly Dictionary<string, Tool> _Tools = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);

		internal sealed class Tool
		{
			public Tool(Type type, Func<ToolCallBase, IDebugCallContext<TContext>> create)
			{
				Type = type;
				Create = create;
			}

			public readonly Type Type;
			public readonly Func<ToolCallBase, IDebugCallContext<TContext>> Create;
			public string Name => Type.Name;
		}

		internal void Add(Tool tool) => _Tools[tool.Name] = tool;

		internal Tool Find(string name) => name != null && _Tools.TryGetValue(name, out var tool) ? tool : null;

		public bool IsEmpty => _Tools.Count == 0;

		/// <summary>
		/// The tools as the chat completion API takes them: {"type": "function", "function": {"name",
		/// "description", "parameters": a JSON schema of the public fields}}. Fields of value types
		/// that are not nullable are required.
		/// </summary>
		public JSONObject.Dictionary[] GetToolDefinitions()
		{
			return _Tools.Values.Select(tool =>
			{
				var properties = new JSONObject.Dictionary();
				var required = new JSONObject.List();
				foreach (var field in tool.Type.GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					var property = new JSONObject.Dictionary();
					var type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
					property.TrySetByPath("type", SchemaType(type));
					if (type.IsEnum)
						property.TrySetByPath("enum", new JSONObject.List(Enum.GetNames(type).Select(n => (JSONObject)new JSONObject.String { Value = n })));
					var description = field.GetCustomAttribute<ToolDescriptionAttribute>()?.Description;
					if (description != null)
						property.TrySetByPath("description", description);
					properties.Contents[field.Name] = property;
					if (field.FieldType.IsValueType && Nullable.GetUnderlyingType(field.FieldType) == null)
						required.AddSlow(new JSONObject.String { Value = field.Name });
				}

				var parameters = new JSONObject.Dictionary();
				parameters.TrySetByPath("type", "object");
				parameters.TrySetByPath("properties", properties);
				if (required.Contents.Length > 0)
					parameters.TrySetByPath("required", required);

				var definition = new JSONObject.Dictionary();
				definition.TrySetByPath("type", "function");
				definition.TrySetByPath("function.name", tool.Name);
				var toolDescription = tool.Type.GetCustomAttribute<ToolDescriptionAttribute>()?.Description;
				if (toolDescription != null)
					definition.TrySetByPath("function.description", toolDescription);
				definition.TrySetByPath("function.parameters", parameters);
				return definition;
			}).ToArray();
		}

		static string SchemaType(Type type)
		{
			if (type == typeof(bool))
				return "boolean";
			if (type == typeof(int) || type == typeof(long) || type == typeof(uint) || type == typeof(ulong) || type == typeof(short))
				return "integer";
			if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
				return "number";
			return "string";
		}
	}

	/// <summary>Collects the tools of a ToolRouter: AddTool adds a tool class with the way to make it from a call, Build gives the router.</summary>
	public class ToolRouterBuilder<TContext>
	{
		readonly ToolRouter<TContext> _Router = new ToolRouter<TContext>();

		public ToolRouterBuilder<TContext> AddTool<TTool>(Func<ToolCallBase, TTool> create) where TTool : class
		{
			_Router.Add(new ToolRouter<TContext>.Tool(typeof(TTool), call => create(call) as IDebugCallContext<TContext>
				?? throw new InvalidOperationException(typeof(TTool).Name + " is not a tool call of " + typeof(TContext).Name)));
			return this;
		}

		public ToolRouter<TContext> Build() => _Router;
	}

	/// <summary>Makes the builders of tool routers.</summary>
	public class ToolRouterFactory
	{
		public ToolRouterBuilder<TContext> CreateBuilder<TContext>() => new ToolRouterBuilder<TContext>();
	}

	public static class ToolCallDispatcher
	{
		/// <summary>
		/// The tools of the calls, in order. A call of a tool the router does not have, or whose
		/// arguments its tool cannot take, is answered at once with an error (the model reads why)
		/// and left out.
		/// </summary>
		public static IDebugCallContext<TContext>[] Dispatch<TContext>(ToolRouter<TContext> router, IEnumerable<ToolCallBase> calls)
		{
			var result = new List<IDebugCallContext<TContext>>();
			foreach (var call in calls ?? Enumerable.Empty<ToolCallBase>())
			{
				if (call == null)
					continue;
				var tool = router?.Find(call.Name);
				if (tool == null)
				{
					call.CompleteWithError("Unknown tool: " + call.Name);
					continue;
				}
				try
				{
					result.Add(tool.Create(call));
				}
				catch (Exception ex)
				{
					var inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
					call.CompleteWithError("Invalid arguments for " + call.Name + ": " + inner.Message);
				}
			}
			return result.ToArray();
		}
	}
}
