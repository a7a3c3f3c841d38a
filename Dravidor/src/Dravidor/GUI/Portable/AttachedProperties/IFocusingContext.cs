using System;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    /// <summary>
    /// The helper that the focus manager keeps on an element for its focus role or mode; disposing
    /// it removes its event hooks.
    /// </summary>
    interface IFocusingContext : IDisposable
    {
    }
}
