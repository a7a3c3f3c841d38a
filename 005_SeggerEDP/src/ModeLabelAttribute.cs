using System;

namespace SeggerEDP;

/// <summary>
/// The text that the settings panel shows for a value of ConnectionMode.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class ModeLabelAttribute : Attribute
{
    public readonly string Label;

    public ModeLabelAttribute(string label)
    {
        Label = label;
    }

    public override string ToString() => Label;
}
