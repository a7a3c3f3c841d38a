using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DravidorDevTools.Debugging;

/// <summary>
/// A group of registers as the debug engine read them for a frame (general, floating point, a
/// peripheral's registers).
/// </summary>
public class RegisterGroupData
{
	public RegisterGroupData(string name, RegisterEntryData[] registers)
	{
		Name = name;
		Registers = registers ?? Array.Empty<RegisterEntryData>();
	}

	public string Name { get; }
	public RegisterEntryData[] Registers { get; }
}

/// <summary>
/// One register: its name, its value as the engine formatted it ("0x20001000"), and the handle
/// that writes it, or null when it cannot be changed.
/// </summary>
public class RegisterEntryData
{
	public RegisterEntryData(string name, string value, RegisterRef? handle)
	{
		Name = name;
		Value = value;
		Handle = handle;
	}

	public string Name { get; }
	public string Value { get; }
	public RegisterRef? Handle { get; }
}

/// <summary>
/// What a register analyzer read from the registers: lines of name and value (the fault
/// status, the mode the core is in).
/// </summary>
public class ExecutionSnapshot2
{
	readonly ExecutionDetailLine[] _Lines;

	public ExecutionSnapshot2(IEnumerable<ExecutionDetailLine> lines)
	{
		_Lines = lines?.ToArray() ?? Array.Empty<ExecutionDetailLine>();
	}

	public IEnumerable<GardaTec.Debugging.ExecutionDetail> GetDetailLines() => _Lines;

	public class ExecutionDetailLine : GardaTec.Debugging.ExecutionDetail
	{
		readonly string _Name;
		readonly string _Value;

		public ExecutionDetailLine(string name, string value)
		{
			_Name = name;
			_Value = value;
		}

		public string GetName() => _Name;
		public string GetValueString() => _Value;
	}
}

/// <summary>
/// A debugger service that explains the registers of a frame.
/// </summary>
public interface IRegisterAnalyzer
{
	/// <summary>The snapshot of the registers, or null when the analyzer has nothing to say about them.</summary>
	ExecutionSnapshot2 GetSnapshot(IFrameDetails registers);
}

/// <summary>
/// Collects the lines of an export as text, each line indented by the scopes it is in.
/// </summary>
public class ExpressionNodeExporter
{
	readonly StringBuilder _Text = new StringBuilder();
	int _Indent;

	public string IndentText { get; set; } = "    ";

	public void AddLine(string line)
	{
		for (int i = 0; i < _Indent; i++)
			_Text.Append(IndentText);
		_Text.AppendLine(line);
	}

	/// <summary>Lines added until the scope is disposed are indented one more level.</summary>
	public IDisposable StartIndentedScope()
	{
		_Indent++;
		return new Scope(this);
	}

	public string GetResult() => _Text.ToString();

	sealed class Scope : IDisposable
	{
		ExpressionNodeExporter _Owner;

		public Scope(ExpressionNodeExporter owner) => _Owner = owner;

		public void Dispose()
		{
			if (_Owner != null)
				_Owner._Indent--;
			_Owner = null;
		}
	}
}

/// <summary>
/// The registers of a frame as a list of groups (read from the engine or from recorded data).
/// </summary>
public class FrameRegisterValues : IFrameDetails
{
	public FrameRegisterValues(RegisterGroupData[] groups, StackExtent extent = null)
	{
		Groups = groups ?? Array.Empty<RegisterGroupData>();
		Extent = extent;
	}

	public RegisterGroupData[] Groups { get; }
	public StackExtent Extent { get; }
	public IEnumerable<RegisterGroupData> RegisterSets => Groups;

	/// <summary>The register with the name, in any group, or null.</summary>
	public RegisterEntryData Find(string name) => Groups.SelectMany(g => g.Registers).FirstOrDefault(r => r.Name == name);
}
