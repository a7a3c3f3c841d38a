using System;
using System.Globalization;
using System.Linq;
using Dravidor.Core.BinaryFiles;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A numeric value read from the target (a register, a point of a graph): its bits, its size,
	/// and whether it is signed or a floating-point number. It formats itself and does the
	/// arithmetic that the graph views need.
	/// </summary>
	public class ExpressionValue : IEquatable<ExpressionValue>
	{
		public enum ValueFormatKind
		{
			Default,
		}

		ExpressionValue(ulong bits, int sizeInBits, bool isSigned, bool isFloat)
		{
			Bits = bits;
			SizeInBits = sizeInBits;
			IsSigned = isSigned;
			IsFloat = isFloat;
		}

		public ulong Bits { get; }
		public int SizeInBits { get; }
		public bool IsSigned { get; }
		public bool IsFloat { get; }

		/// <summary>
		/// A value from its raw bits; bits above the size are dropped. Floating-point values are
		/// 32 or 64 bits wide.
		/// </summary>
		public static ExpressionValue Create(ulong bits, int sizeInBits, bool isSigned, bool isFloat)
		{
			if (sizeInBits > 0 && sizeInBits < 64)
				bits &= (1UL << sizeInBits) - 1;
			return new ExpressionValue(bits, sizeInBits, isSigned, isFloat);
		}

		/// <summary>
		/// A 64-bit floating-point value.
		/// </summary>
		public static ExpressionValue Wrap(double value) => new ExpressionValue((ulong)BitConverter.DoubleToInt64Bits(value), 64, true, true);

		public double ToDouble()
		{
			if (IsFloat)
				return SizeInBits == 32 ? BitConverter.Int32BitsToSingle((int)Bits) : BitConverter.Int64BitsToDouble((long)Bits);
			return IsSigned ? ToSigned() : Bits;
		}

		/// <summary>The bits of an integer value (a condition is true when they are not zero); null for a floating-point value.</summary>
		public ulong? GetUnsignedInt64() => IsFloat ? null : Bits;

		public double GetDouble() => ToDouble();

		long ToSigned()
		{
			if (SizeInBits <= 0 || SizeInBits >= 64)
				return (long)Bits;
			ulong signBit = 1UL << (SizeInBits - 1);
			return (Bits & signBit) != 0 ? (long)(Bits | ~((signBit << 1) - 1)) : (long)Bits;
		}

		/// <summary>
		/// The difference of two values: an integer of the wider size when both are integers, a
		/// floating-point value otherwise.
		/// </summary>
		public ExpressionValue Subtract(ExpressionValue other, ValueFormatKind kind)
		{
			if (other == null)
				return null;
			if (IsFloat || other.IsFloat)
				return Wrap(ToDouble() - other.ToDouble());
			int size = Math.Max(SizeInBits, other.SizeInBits);
			long difference = (IsSigned ? ToSigned() : (long)Bits) - (other.IsSigned ? other.ToSigned() : (long)other.Bits);
			return Create((ulong)difference, size, true, false);
		}

		/// <summary>
		/// The value as text: the options' number format when it has one (such as "x8"), otherwise
		/// in decimal.
		/// </summary>
		public string Format(PortableValueFormattingOptions options)
		{
			if (IsFloat)
				return ToDouble().ToString("G", CultureInfo.InvariantCulture);
			if (!string.IsNullOrEmpty(options.NumberFormat))
				return Bits.ToString(options.NumberFormat, CultureInfo.InvariantCulture);
			return IsSigned ? ToSigned().ToString(CultureInfo.InvariantCulture) : Bits.ToString(CultureInfo.InvariantCulture);
		}

		public bool Equals(ExpressionValue other) => other != null && Bits == other.Bits && SizeInBits == other.SizeInBits && IsSigned == other.IsSigned && IsFloat == other.IsFloat;
		public override bool Equals(object obj) => Equals(obj as ExpressionValue);
		public override int GetHashCode() => HashCode.Combine(Bits, SizeInBits, IsSigned, IsFloat);
		public override string ToString() => Format(default(PortableValueFormattingOptions));

		/// <summary>
		/// A function of the values of a selected range of a graph (its minimum, average...).
		/// </summary>
		public abstract class RangeFunctionDefinition
		{
			readonly string _ID;

			protected RangeFunctionDefinition(string id) => _ID = id;

			public string GetID() => _ID;
			public abstract double Compute(ExpressionValue[] values);
		}

		public static class BuiltInRangeFunctions
		{
			public static readonly RangeFunctionDefinition[] All =
			{
				new Function("min", v => v.Min()),
				new Function("max", v => v.Max()),
				new Function("avg", v => v.Average()),
				new Function("sum", v => v.Sum()),
			};

			class Function : RangeFunctionDefinition
			{
				readonly Func<double[], double> _Compute;

				public Function(string id, Func<double[], double> compute) : base(id) => _Compute = compute;

				public override double Compute(ExpressionValue[] values) => _Compute(values.Select(v => v.ToDouble()).ToArray());
			}
		}
	}
}
