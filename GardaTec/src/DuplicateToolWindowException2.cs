/*
 * Exception that signals a tool window for the given key already exists, and exposes that key to
 * handlers through a public field.
 */
using Dravidor.IDE.GUI.Root;
using System;

public class DuplicateToolWindowException2 : Exception
{
    public readonly ToolWindowKey.WithoutInstancePath Key;
    public DuplicateToolWindowException2(ToolWindowKey.WithoutInstancePath toolKey) : base($"Tool window for {toolKey} is already created")
    {
        Key = toolKey;
    }
}
