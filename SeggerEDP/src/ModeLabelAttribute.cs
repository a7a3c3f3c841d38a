using System;
using System.ComponentModel;

namespace SeggerEDP;

/// <summary>
/// The text that the settings panel shows for a value of ConnectionMode; as a description, it is
/// what the shared enum value presenter shows.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class ModeLabelAttribute : DescriptionAttribute
{
    public ModeLabelAttribute(string label) : base(label)
    {
    }
}
