/*
 * Exception that only carries a message, which it passes straight to the base Exception.
 */
using System;

public class AdvancedEditorException : Exception
{
    public AdvancedEditorException(string message) : base(message)
    {
    }
}
