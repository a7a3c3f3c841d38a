using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravidorDevTools.Tools.CallableTools
{
	/// <summary>
	/// A call of a tool that the AI model made: its ID, the tool's name and its arguments, and the
	/// reply that goes back to the model once the tool completes it.
	/// </summary>
	public class ToolCallBase
	{
		public ToolCallBase()
		{
		}

		public ToolCallBase(string callID, string name, IDictionary<string, string> arguments)
		{
			CallID = callID;
			Name = name;
			Arguments = arguments ?? new Dictionary<string, string>();
		}

		public string CallID { get; }
		public string Name { get; }
		/// <summary>The arguments as the model gave them, by name.</summary>
		public IDictionary<string, string> Arguments { get; } = new Dictionary<string, string>();

		public string ReplyText { get; private set; }
		/// <summary>How the call ended; 0 while it has not.</summary>
		public ToolCompletionStatus CompletionStatus { get; private set; }

		/// <summary>Raised once the call is completed.</summary>
		public event EventHandler Completed;

		public virtual void CompleteWithText(string text, ToolCompletionStatus status)
		{
			ReplyText = text;
			CompletionStatus = status;
			Completed?.Invoke(this, EventArgs.Empty);
		}

		public void CompleteWithText(string text) => CompleteWithText(text, ToolCompletionStatus.Success);

		public void CompleteWithError(string message) => CompleteWithText(message, ToolCompletionStatus.Error);

		/// <summary>The call as the model wrote it: name(argument=value, ...).</summary>
		public string FormatSignature() => Name == null ? null : Name + "(" + string.Join(", ", Arguments.Select(kv => kv.Key + "=" + kv.Value)) + ")";

		/// <summary>The call and its reply, as a log of the session shows them.</summary>
		public string FormatForDisplay() => FormatSignature() + (ReplyText == null ? "" : " -> " + ReplyText);
	}

	/// <summary>
	/// The arguments of a tool call, read into the public fields of the derived class by name.
	/// The class names the tool; ToolGroup and ToolDescription describe it to the model.
	/// </summary>
	public abstract class ReflectedToolCallArgs<TContext> : ObroVex.Debugger.IDebugCallContext<TContext>
	{
		protected ReflectedToolCallArgs(ToolCallBase callObject)
		{
			CallObject = callObject;
			if (callObject == null)
				return;
			foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!callObject.Arguments.TryGetValue(field.Name, out var text) && !callObject.Arguments.TryGetValue(char.ToLowerInvariant(field.Name[0]) + field.Name.Substring(1), out text))
					continue;
				var type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
				object value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
				field.SetValue(this, value);
			}
		}

		public ToolCallBase CallObject { get; }

		public void CompleteWithText(string text, ToolCompletionStatus status) => CallObject?.CompleteWithText(text, status);
	}

	/// <summary>The group of tools a tool belongs to; the model is offered a group's tools together.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ToolGroupAttribute : Attribute
	{
		public readonly string Group;

		public ToolGroupAttribute(string group) => Group = group;
	}

	/// <summary>The description of a tool or of one of its arguments, as the model reads it.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
	public class ToolDescriptionAttribute : Attribute
	{
		public readonly string Description;

		public ToolDescriptionAttribute(string description) => Description = description;
	}
}
