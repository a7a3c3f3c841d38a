/*
 * Holds the types used with chat-completion model services: a snapshot of a model setup with its
 * configuration as a dictionary, a named tool set, and service endpoint parameters.
 * ChatToolSettings writes "tools" and "tool_choice" into a JSON request dictionary.
 * ModelRunSummary adds up usage across runs and formats time and cost for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ObroVex.Engine;
using ObroVex.Interfaces;

using DravidorDevTools.FileFormats;

public struct ModelSetupSnapshot
{
	public string ModelId, Description, DriverContext, PendingError;
	public Dictionary<string, string> Configuration;

	public ModelSetupSnapshot(LanguageModelSetup x)
	{
		PendingError = null;
		ModelId = x.Key.ModelID;
		Description = x.ToString();
		DriverContext = x.DriverSpecificModelContext;
		Configuration = new Dictionary<string, string>();
		// A null configuration counts as empty; a null key is stored under "", and a repeated key
		// keeps its last value.
		foreach (var i in x.Configuration ?? new LanguageModelSetup.ConfigurationEntry[0]) Configuration[i.Key ?? ""] = i.Value;
	}

	public ModelSetupSnapshot(string modelName, string configName, string driverModelContext)
	{
		PendingError = null;
		ModelId = modelName;
		// Falls back to the model name when no config name is given.
		Description = configName ?? modelName;
		DriverContext = driverModelContext;
		Configuration = new Dictionary<string, string>();
	}
}

public struct ToolInvocationSet
{
	public IModelProviderInfo[] Tools;
	public string Label;

	public ToolInvocationSet(IModelProviderInfo[] x, string label = null)
	{
		Tools = x;
		Label = label;
	}
}

namespace ObroVex.Interfaces
{
	public struct ChatCompletionServiceParameters
	{
		public string URL,
			APIKey;
		public bool UseStreamingMode;

		public string MakeURL(string relativePath)
		{
			// Joins with exactly one slash, so "base/v1/" and "/chat" give "base/v1/chat".
			return URL.TrimEnd('/') + "/" + relativePath.TrimStart('/');
		}
	}
}

public class ChatToolSettings
{
	public enum ToolChoice2
	{
		Auto,
		None,
		Required,
	}

	public ChatToolSettings(ToolChoice2 toolChoiceMode = ToolChoice2.Auto) { ToolChoice = toolChoiceMode; }

	public JSONObject.Dictionary[] Tools = new JSONObject.Dictionary[0];

	public ToolChoice2 ToolChoice;

	public ChatToolSettings(JSONObject.Dictionary[] tools, ToolChoice2 mode = ToolChoice2.Auto)
	{
		// A null array becomes an empty one, whereas Create returns null for null input.
		Tools = tools ?? new JSONObject.Dictionary[0];
		ToolChoice = mode;
	}

	public static ChatToolSettings Create(JSONObject.Dictionary[] tools)
	{
		if (tools != null) return new ChatToolSettings(tools);
		return null;
	}

	public void ApplyTo(JSONObject.Dictionary dict)
	{
		// "tools" is written only when there is at least one tool, but "tool_choice" is always
		// written, with any unlisted mode sent as "auto".
		if (Tools != null && Tools.Length > 0)
		{
			var arr = new List<JSONObject>();
			foreach (var t in Tools) arr.Add(t);
			dict["tools"] = new JSONObject.List(arr);
		}
		switch (ToolChoice)
		{
			case ToolChoice2.None: dict["tool_choice"] = new JSONObject.String { Value = "none" }; break;
			case ToolChoice2.Required: dict["tool_choice"] = new JSONObject.String { Value = "required" }; break;
			default: dict["tool_choice"] = new JSONObject.String { Value = "auto" }; break;
		}
	}

	public override string ToString() => String.Format("{0} tools (Choice: {1})", Tools?.Length ?? 0, ToolChoice);
}

namespace ObroVex.Interfaces
{
	public struct ModelRunSummary
	{
		public string ModelName;
		public int TotalMilliseconds;
		public int PromptTokens, ResponseTokens;
		public int PromptBytes, ResponseBytes;
		public string UsageSummary;
		public double TotalCost;
		public int TokensReadFromCache;
		public int TokensWrittenToCache;

		/// <summary>
		/// Numeric fields add up and UsageSummary comes from the right side only. Differing model
		/// names are joined, so "A" + "B" gives "A, B", and adding "A" again gives "A, B, A".
		/// </summary>
		public static ModelRunSummary operator +(ModelRunSummary left, ModelRunSummary right)
		{
			return new ModelRunSummary
			{
				ModelName = (left.ModelName == right.ModelName) ? left.ModelName : left.ModelName + ", " + right.ModelName,
				TotalMilliseconds = left.TotalMilliseconds + right.TotalMilliseconds,
				PromptTokens = left.PromptTokens + right.PromptTokens,
				ResponseTokens = left.ResponseTokens + right.ResponseTokens,
				PromptBytes = left.PromptBytes + right.PromptBytes,
				ResponseBytes = left.ResponseBytes + right.ResponseBytes,
				UsageSummary = right.UsageSummary,
				TotalCost = left.TotalCost + right.TotalCost,
				TokensReadFromCache = left.TokensReadFromCache + right.TokensReadFromCache,
				TokensWrittenToCache = left.TokensWrittenToCache + right.TokensWrittenToCache,
			};
		}

		public string FormattedSeconds
		{
			get
			{
				// Under three seconds one decimal is shown (1500 gives "1.5"); otherwise integer
				// division drops the fraction (4900 gives "4").
				if (TotalMilliseconds < 3000)
				{
					return String.Format("{0:f1}", TotalMilliseconds / 1000.0);
				}
				return String.Format("{0}", TotalMilliseconds / 1000);
			}
		}

		public AccumulatedTokenCounts Counts { get { return new AccumulatedTokenCounts { PromptTokens = PromptTokens, ResponseTokens = ResponseTokens }; } }

		public int TotalTokens { get { return PromptTokens + ResponseTokens; } }

		/// <summary>
		/// Zero gives an empty string, a positive cost under a cent gives "&lt;$0.01", and anything
		/// else gets two decimals, so 1.234 gives "$1.23".
		/// </summary>
		public string FormattedCost { get { if (TotalCost == 0) return ""; if (TotalCost > 0 && TotalCost < 0.01) return "<$0.01"; return string.Format("${0:f2}", TotalCost); } }
	}
}
