using System;

namespace DravidorDevTools.GUI
{
	[Flags]
	public enum ActivationReasonFlags
	{
		None = 0,
		ExecutingDebuggerCommand = 1,
		SeparatorBefore = 2,
	}

	/// <summary>
	/// Describes why a window was activated: the title shown for the reason and how it is
	/// presented among the other reasons.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
	public class ActivationDescriptionAttribute : Attribute
	{
		public ActivationDescriptionAttribute(string title, ActivationReasonFlags flags)
		{
			Title = title;
			Flags = flags;
		}

		public string Title { get; }
		public ActivationReasonFlags Flags { get; }
	}
}
