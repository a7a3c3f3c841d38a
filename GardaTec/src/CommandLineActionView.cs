/*
 * Defines annotation elements that hold either text or a glyph object, and a family of tool event
 * argument types. Each element sets its value through its property setter, so OnPropertyChanged is
 * called on every assignment, including the one in the constructor. ToolEventArgs has a protected
 * constructor, so instances come from its nested subclasses. Each subclass carries one read-only
 * payload: a command action with a mode, a build message, or a source location.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GardaTec;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.Core.Tools;
using DravidorDevTools.Commands;

public class TextAnnotationElement : NotifyPropertyChangedImpl, ITextBasedCodeAnnotationElement, IUniversalCodeAnnotationElement
{
    string _Text;
    public TextAnnotationElement(string text) { Text = text; }

    public string Text { get => _Text; set { _Text = value; OnPropertyChanged(nameof(Text)); } }

}
public class GlyphAnnotationElement : NotifyPropertyChangedImpl, IGlyphAnnotationElement, IUniversalCodeAnnotationElement
{
    object _Glyph;
    public GlyphAnnotationElement(object glyph)
    {
        Glyph = glyph;
    }

    public object Glyph { get => _Glyph; set { _Glyph = value; OnPropertyChanged(nameof(Glyph)); } }
}

public abstract class ToolEventArgs : EventArgs
{
    protected ToolEventArgs()
    {
    }

    public class CommandEventArgs : ToolEventArgs
    {
        public readonly CommandLineAction CommandAction;
        public readonly CommandMode Mode;

        public CommandEventArgs(CommandLineAction action, CommandMode mode)
        {
            CommandAction = action;
            Mode = mode;
        }
    }

    public class ValueEventArgs : ToolEventArgs
    {
        public readonly BuildMessage3 Payload;

        public ValueEventArgs(BuildMessage3 payload)
        {
            Payload = payload;
        }
    }

    public class ItemEventArgs : ToolEventArgs
    {
        public readonly SourceLocation Item;

        public ItemEventArgs(SourceLocation item)
        {
            Item = item;
        }
    }

    public enum CommandMode
    {
        /// <summary>
        /// Default is 0, so an uninitialized CommandMode field reads as Default.
        /// </summary>
        Default = 0,
        Alternate = 1,
    }
}
