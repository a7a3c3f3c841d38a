using System.Windows;

/// <summary>
/// Typed handle on a registered WPF dependency property. DependencyPropertyBuilder (which is such a
/// handle) registers the property; the owning control reads and writes the value through it, and
/// compares it with the property named in a change notification.
/// </summary>
public class DependencyPropertyHandle<T>
{
    public readonly DependencyProperty Property;

    public DependencyPropertyHandle(DependencyProperty property)
    {
        Property = property;
    }

    public T GetValue(DependencyObject target) => (T)target.GetValue(Property);

    public void SetValue(DependencyObject target, T value) => target.SetValue(Property, value);

    public T Get(DependencyObject target) => GetValue(target);

    public void Set(DependencyObject target, T value) => SetValue(target, value);

    public static implicit operator DependencyProperty(DependencyPropertyHandle<T> handle) => handle?.Property;

    /// <summary>A filter that picks the changes of this property out of OnPropertyChanged.</summary>
    public static explicit operator PropertyChangeFilter(DependencyPropertyHandle<T> handle) => new PropertyChangeFilter(handle?.Property);

    public static bool operator ==(DependencyProperty property, DependencyPropertyHandle<T> handle) => property == handle?.Property;

    public static bool operator !=(DependencyProperty property, DependencyPropertyHandle<T> handle) => !(property == handle);

    public override bool Equals(object obj) => obj is DependencyPropertyHandle<T> other ? other.Property == Property : obj is DependencyProperty p && p == Property;

    public override int GetHashCode() => Property?.GetHashCode() ?? 0;

    public override string ToString() => Property?.Name;
}
