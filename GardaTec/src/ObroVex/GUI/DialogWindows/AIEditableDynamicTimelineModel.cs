/*
 * Titled configuration entries holding int, string or optional bool values; string entries may be
 * null and may be read-only.
 */
using ObroVex.Session;
using ObroVex.Engine;
using ObroVex.Interfaces;

#nullable enable

namespace ObroVex.GUI.DialogWindows
{
	public interface IIntConfigurationEntry : ITitled
	{
		int Value { get; set; }
	}

	public interface IStringConfigurationEntry : ITitled
	{
		string? Value { get; set; }
		bool IsReadOnly { get; }
	}

	public interface IOptionalBoolConfigurationEntry : ITitled
	{
		bool? IsChecked { get; set; }
	}
}
