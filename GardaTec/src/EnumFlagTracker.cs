/*
 * Keeps one integer of bits for each enum type and hands out conditions that test those bits.
 * SetFlag replaces the stored bits for the flag's enum type with the flag's value, and raises
 * Changed only when the bits differ. A ConditionFlag is satisfied while any of its mask bits is
 * set: after SetFlag(A|B) a condition on B holds, and after SetFlag(C) it no longer does.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Dravidor.Core.Tools;

public class EnumFlagTracker
{
	public event EventHandler Changed;
	public void SetFlag<T1>(T1 flag) where T1 : Enum
	{
		flagSets.GetOrInsertNew(typeof(T1)).SetBits(Convert.ToInt32(flag), out var changed);
		if (changed)
			Changed?.Invoke(this, EventArgs.Empty);
	}

	public ICondition CreateCondition(Enum name)
	{
		return new ConditionFlag(flagSets.GetOrInsertNew(name.GetType()), Convert.ToInt32(name));
	}

	private readonly Dictionary<Type, FlagSet> flagSets = new Dictionary<Type, FlagSet>();

	private class FlagSet
	{
		public int Bits { get; private set; }
		public void SetBits(int newBits, out bool changed)
		{
			changed = Bits != newBits;
			if (changed)
				Bits = newBits;
		}
	}

	private class ConditionFlag : ICondition
	{
		private readonly FlagSet flags;
		private readonly int mask;
		public ConditionFlag(FlagSet flagSet, int flagMask)
		{
			flags = flagSet;
			mask = flagMask;
		}
		public bool IsSatisfied => (flags.Bits & mask) != 0;
	}

	public interface ICondition
	{
		bool IsSatisfied { get; }
	}
}
