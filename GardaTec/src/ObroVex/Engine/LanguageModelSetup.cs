/*
 * Plain data types for the model catalog: a named client setup tied to a driver, a key pairing a
 * client instance with a model ID, and a model setup carrying alias, flags, driver context,
 * configuration entries and accumulated usage statistics.
 */
using System;
using ObroVex.Interfaces;
using Dravidor.Core.Tools;

namespace ObroVex.Engine
{
	public class ChatCompletionClientSetup
	{
		public string Name;
		public string DriverID;
		public ChatCompletionServiceParameters Parameters;
		public string SelfTestModelID;
	}

	public struct LanguageModelKey
	{
		public string ClientInstance;
		public string ModelID;

		public LanguageModelKey(string clientInstance, string modelID)
		{
			ClientInstance = clientInstance;
			ModelID = modelID;
		}

		/// <summary>
		/// For instance "Local" and model "m1" this gives "Local/m1".
		/// </summary>
		public override string ToString() => ClientInstance + "/" + ModelID;

		public static bool operator ==(LanguageModelKey left, LanguageModelKey right)
		{
			return left.ClientInstance == right.ClientInstance && left.ModelID == right.ModelID;
		}

		public static bool operator !=(LanguageModelKey left, LanguageModelKey right) => !(left == right);
	}

	public class LanguageModelSetup
	{
		public LanguageModelKey Key;
		public LanguageModelStatistics Statistics;
		public bool IsHidden;
		public string Alias;
		public string DriverSpecificModelContext;
		public int ModelKindHint;
		public ConfigurationEntry[] Configuration;

		public override string ToString() => Alias ?? Key.ModelID;

		public LanguageModelSetup Clone()
		{
			// MemberwiseClone is shallow: Key and Statistics are structs and copy by value, while
			// the Configuration array reference would be shared, so it is passed through
			// ArraySelect.
			var clone = (LanguageModelSetup)MemberwiseClone();
			clone.Configuration = clone.Configuration?.ArraySelect(entry => entry);
			return clone;
		}

		public struct LanguageModelStatistics
		{
			public int RequestsProcessed;
			public int TotalPromptTokens;
			public int TotalResponseTokens;
			public long TotalPromptBytes;
			public long TotalResponseBytes;
			public int TimeSpentProcessing;
			public DateTime LastUseTime;

			public long BytesTotal => TotalPromptBytes + TotalResponseBytes;

			public int TokensTotal => TotalPromptTokens + TotalResponseTokens;

			private static long DivideSafe(long dividend, long divisor)
			{
				if (divisor != 0)
					return dividend / divisor;
				return 0;
			}

			/// <summary>
			/// TimeSpentProcessing is in milliseconds, hence the factor 1000, applied after
			/// widening to long. For example, 500 response tokens over 2000 ms gives 500000 / 2000
			/// = 250, and zero time gives 0.
			/// </summary>
			public int TokensPerSecond => (int)DivideSafe((long)TotalResponseTokens * 1000, TimeSpentProcessing);

			/// <summary>
			/// Integer division truncates: 3000 bytes over 750 tokens gives 4, and no tokens gives
			/// 0.
			/// </summary>
			public int BytesPerToken => (int)DivideSafe(BytesTotal, TokensTotal);

			public void Update(ModelRunSummary summary, DateTime timestamp = default)
			{
				RequestsProcessed++;
				TotalPromptTokens += summary.PromptTokens;
				TotalResponseTokens += summary.ResponseTokens;
				TimeSpentProcessing += summary.TotalMilliseconds;
				TotalPromptBytes += summary.PromptBytes;
				TotalResponseBytes += summary.ResponseBytes;
				// A default timestamp falls back to the current local time.
				if (timestamp != default(DateTime))
				{
					LastUseTime = timestamp;
					return;
				}
				LastUseTime = DateTime.Now;
			}
		}

		public struct ConfigurationEntry
		{
			public string Key;
			public string Value;
		}
	}
}
