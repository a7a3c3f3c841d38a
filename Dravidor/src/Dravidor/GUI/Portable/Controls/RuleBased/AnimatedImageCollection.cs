using System.Collections.Generic;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// The frames of an animated icon, shown one after another every <see cref="Interval"/> ms.
    /// </summary>
    public class AnimatedImageCollection
    {
        public List<IImage> Images { get; } = new List<IImage>();
        public int Interval { get; set; }
    }
}
