using System;

namespace Dravidor.Core.Tools
{
    /// <summary>Marks a member that is part of the library's interface for other programs.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }

    /// <summary>Marks a method whose exceptions are expected by its callers and not reported as faults.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DoNotReportExceptionsInDebuggerAttribute : Attribute
    {
    }
}
