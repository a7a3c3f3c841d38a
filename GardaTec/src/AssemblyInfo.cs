using System;

#pragma warning disable

// Type declarations

[Marker]
internal sealed class MarkerAttribute : System.Attribute
{
}

[Marker]
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class ModuleRevisionAttribute : System.Attribute
{
    public readonly int Revision;

    public ModuleRevisionAttribute(int revision)
    {
        Revision = revision;
    }
}
