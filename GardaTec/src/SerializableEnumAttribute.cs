using System;

/// <summary>
/// Marks an enum whose values are stored in files, so its existing numbers must not change.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public class SerializableEnumAttribute : Attribute
{
}
