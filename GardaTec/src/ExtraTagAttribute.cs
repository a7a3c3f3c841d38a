using System;

/// <summary>Marks a property accessor that only hands out a stored value, or a plain value type that only carries values.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Struct)]
public class ExtraTagAttribute : Attribute
{
}

/// <summary>A message that a build step reported itself, which the build log windows can point at.</summary>
public interface BuildMessage3
{
}
