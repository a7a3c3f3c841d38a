using System;
using System.Collections.Generic;
using System.Linq;

namespace DravidorDevTools.Commands
{
	/// <summary>
	/// Changes to the environment a command runs with: each record sets one variable. Values may
	/// refer to the old value ("%PATH%;C:\tools" or "$PATH:/opt/tools").
	/// </summary>
	public class ModifiedEnvirionment
	{
		public class Record
		{
			public string VariableName;
			public string Value;

			/// <summary>Parses "NAME=value"; a line without '=' gives a record with an empty value.</summary>
			public static Record FromString(string line)
			{
				line = (line ?? "").TrimEnd('\r');
				int idx = line.IndexOf('=');
				if (idx < 0)
					return new Record { VariableName = line.Trim(), Value = "" };
				return new Record { VariableName = line.Substring(0, idx).Trim(), Value = line.Substring(idx + 1) };
			}

			public override string ToString() => VariableName + "=" + Value;
		}

		public List<Record> Records = new List<Record>();
		/// <summary>Scripts run before the command to set up further variables (e.g. a toolchain's setup script).</summary>
		public List<string> EnvironmentSetupFiles;

		/// <summary>One "NAME=value" line per record.</summary>
		public string ToMultiLineString() => string.Join("\n", Records.Select(r => r.ToString()));

		/// <summary>Returns null for text with no variables in it.</summary>
		public static ModifiedEnvirionment FromMultiLineString(string text)
		{
			var records = (text ?? "").Split('\n').Select(Record.FromString).Where(r => !string.IsNullOrEmpty(r.VariableName)).ToList();
			if (records.Count == 0)
				return null;
			return new ModifiedEnvirionment { Records = records };
		}
	}
}
