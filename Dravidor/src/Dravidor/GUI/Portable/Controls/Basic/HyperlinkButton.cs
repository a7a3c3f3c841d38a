/*
 * Same-named subclass of Avalonia's HyperlinkButton that reports the base type as its style key,
 * so the built-in hyperlink theme applies.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class HyperlinkButton : Avalonia.Controls.HyperlinkButton
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.HyperlinkButton);
    }
}
