using System;
using System.Collections.Generic;
using System.IO;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// Options that shape how recorded expressions are evaluated and indexed.
	/// </summary>
	public interface IEvaluationOptions
	{
	}

	/// <summary>
	/// Numbers the expressions recorded during a debug session and the types they have, so that a
	/// recorded event can refer to them by index. The index is saved next to the trace
	/// (WriteTo) and lets a reader of the trace name each recorded value.
	/// </summary>
	public class ExpressionRegistry : IEvaluationOptions
	{
		readonly List<(string Name, int Parent, int Type)> _Expressions = new List<(string, int, int)>();
		readonly List<string> _TypeNames = new List<string>();
		readonly Dictionary<string, int> _TypeIndices = new Dictionary<string, int>();

		/// <summary>
		/// Adds the value under its parent (-1 for a root) and returns its index.
		/// </summary>
		public int RegisterValue(DebugValue value, int parentIndex)
		{
			_Expressions.Add((value.Name, parentIndex, GetTypeIndex(value.Type)));
			return _Expressions.Count - 1;
		}

		/// <summary>
		/// The index of a type name, added on first use; -1 for a value without a type.
		/// </summary>
		public int GetTypeIndex(string typeName)
		{
			if (typeName == null)
				return -1;
			if (!_TypeIndices.TryGetValue(typeName, out int index))
			{
				_TypeIndices[typeName] = index = _TypeNames.Count;
				_TypeNames.Add(typeName);
			}
			return index;
		}

		public TypeInfo MakeTypeInfo(int expressionIndex, int typeIndex)
		{
			return new TypeInfo(expressionIndex, typeIndex, typeIndex >= 0 && typeIndex < _TypeNames.Count ? _TypeNames[typeIndex] : null);
		}

		public TypeMap CreateTypeMap(IEnumerable<KeyValuePair<DebugValue, TypeInfo>> values)
		{
			return new TypeMap(values);
		}

		/// <summary>
		/// Writes the type names, then each expression as its name, parent index and type index.
		/// </summary>
		public void WriteTo(Stream stream)
		{
			using (var writer = new DebugInfoWriter(stream, false))
			{
				writer.Write(_TypeNames.Count);
				foreach (var name in _TypeNames)
					writer.WriteByteLengthPrefixString(name);
				writer.Write(_Expressions.Count);
				foreach (var (name, parent, type) in _Expressions)
				{
					writer.WriteByteLengthPrefixString(name);
					writer.WriteVariableSizeLong(parent, true);
					writer.WriteVariableSizeLong(type, true);
				}
			}
		}

		/// <summary>Reads what WriteTo wrote.</summary>
		public static ExpressionRegistry ReadFrom(Stream stream)
		{
			var data = new MemoryStream();
			stream.CopyTo(data);
			var reader = new TraceStream(data.ToArray());
			var registry = new ExpressionRegistry();
			for (int count = reader.ReadInt32(); count > 0; count--)
				registry.GetTypeIndex(reader.ReadByteLengthPrefixString(null));
			for (int count = reader.ReadInt32(); count > 0; count--)
				registry._Expressions.Add((reader.ReadByteLengthPrefixString(null), (int)reader.ReadVariableSizeLong(true), (int)reader.ReadVariableSizeLong(true)));
			return registry;
		}
	}

	/// <summary>
	/// The registry keys of the values written with one recorded event. Once the event is stored,
	/// SetSequenceID tells which event they belong to.
	/// </summary>
	public class TypeMap
	{
		readonly Dictionary<DebugValue, TypeInfo> _Types = new Dictionary<DebugValue, TypeInfo>();

		public TypeMap(IEnumerable<KeyValuePair<DebugValue, TypeInfo>> values)
		{
			foreach (var kv in values)
				_Types[kv.Key] = kv.Value;
		}

		/// <summary>
		/// The number of the recorded event; -1 while the event is not stored.
		/// </summary>
		public int SequenceID { get; private set; } = -1;

		public void SetSequenceID(int id) => SequenceID = id;

		public bool TryGetType(DebugValue value, out TypeInfo type) => _Types.TryGetValue(value, out type);
	}
}
