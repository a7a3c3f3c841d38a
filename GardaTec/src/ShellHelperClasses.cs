/*
 * Defines event data and an exception that carry a tool window id, and a value type that pairs a
 * workspace context with an optional instance path. The struct compares and hashes both fields
 * with default equality, so two requests are equal when they share the same context and the same
 * path, nulls included. ToString prints both fields as "PortableToolWindowRequest { IDE = ...,
 * InstancePath = ... }", and Deconstruct allows tuple-style unpacking.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class ToolWindowEventArgs : EventArgs
{
    public readonly string ToolWindowId;
    public ToolWindowEventArgs(string v) { ToolWindowId = v; }
}

public class DuplicateToolWindowException : Exception
{
    /// <summary>
    /// The message names the clashing id: for example, id "log" gives "Another tool window with
    /// id=log is active".
    /// </summary>
    public DuplicateToolWindowException(string id) : base("Another tool window with id=" + id + " is active")
    {
    }
}

public struct PortableToolWindowRequest : IEquatable<PortableToolWindowRequest>
{
    private IWorkspaceContext _ide;
    private string _instancePath;

    public PortableToolWindowRequest(IWorkspaceContext ide, string instancePath = null)
    {
        _ide = ide;
        _instancePath = instancePath;
    }

    public IWorkspaceContext Ide
    {
        get => _ide;
        set => _ide = value;
    }

    public string InstancePath
    {
        get => _instancePath;
        set => _instancePath = value;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(PortableToolWindowRequest));
        sb.Append(" { ");
        // PrintMembers always returns true, so a space is always added before the closing brace.
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("IDE = ");
        builder.Append(Ide);
        builder.Append(", InstancePath = ");
        builder.Append(InstancePath);
        return true;
    }

    public static bool operator !=(PortableToolWindowRequest left, PortableToolWindowRequest right)
    {
        return !(left == right);
    }

    public static bool operator ==(PortableToolWindowRequest left, PortableToolWindowRequest right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // The context hash is multiplied by a fixed factor before the path hash is added, so the
        // order of the fields affects the result; a null path adds 0.
        return EqualityComparer<IWorkspaceContext>.Default.GetHashCode(_ide) * -1521134295
            + EqualityComparer<string>.Default.GetHashCode(_instancePath);
    }

    public override bool Equals(object obj)
    {
        // Null, or an object of any other type, is never equal to a request.
        return obj is PortableToolWindowRequest && Equals((PortableToolWindowRequest)obj);
    }

    public bool Equals(PortableToolWindowRequest other)
    {
        return EqualityComparer<IWorkspaceContext>.Default.Equals(_ide, other._ide)
            && EqualityComparer<string>.Default.Equals(_instancePath, other._instancePath);
    }

    public void Deconstruct(out IWorkspaceContext ide, out string instancePath)
    {
        ide = Ide;
        instancePath = InstancePath;
    }
}
