using Avalonia;

namespace Dravidor.GUI.Portable
{
    /// <summary>Reads and writes styled properties through the property system, for the CLR accessors of controls.</summary>
    public static class PropertyAccessor
    {
        public static T GetPropertyValue<T>(StyledProperty<T> property, AvaloniaObject target) => target.GetValue(property);

        public static void SetPropertyValue<T>(StyledProperty<T> property, AvaloniaObject target, T value) => target.SetValue(property, value);
    }
}
