using System;

/// <summary>Marks a property accessor that only hands out a stored value.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class ExtraTagAttribute : Attribute
{
}

/// <summary>A message that a build step reported itself, which the build log windows can point at.</summary>
public interface BuildMessage3
{
}
