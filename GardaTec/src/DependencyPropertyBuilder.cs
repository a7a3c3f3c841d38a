using System.Windows;

/// <summary>
/// Registers a WPF dependency property of type T on the owner class and is the typed handle on it
/// (Register gives this handle, Create the DependencyPropertyEx form of it).
/// </summary>
public class DependencyPropertyBuilder<T> : DependencyPropertyHandle<T>
{
    public DependencyPropertyBuilder(DependencyProperty property) : base(property)
    {
    }

    static DependencyProperty DoRegister<TOwner>(string name, T defaultValue, PropertyFlags flags)
        => DependencyProperty.Register(name, typeof(T), typeof(TOwner), new FrameworkPropertyMetadata(defaultValue, (FrameworkPropertyMetadataOptions)flags));

    public static DependencyPropertyBuilder<T> Register<TOwner>(string name, T defaultValue, PropertyFlags flags) => new DependencyPropertyBuilder<T>(DoRegister<TOwner>(name, defaultValue, flags));

    public static DependencyPropertyEx<T> Create<TOwner>(string name, T defaultValue, PropertyFlags flags) => new DependencyPropertyEx<T>(DoRegister<TOwner>(name, defaultValue, flags));

    /// <summary>
    /// True when a change notification names this property.
    /// </summary>
    public bool Matches(DependencyProperty changed) => changed != null && changed == Property;
}

/// <summary>
/// The handle that DependencyPropertyBuilder.Create gives.
/// </summary>
public class DependencyPropertyEx<T> : DependencyPropertyBuilder<T>
{
    public DependencyPropertyEx(DependencyProperty property) : base(property)
    {
    }
}
