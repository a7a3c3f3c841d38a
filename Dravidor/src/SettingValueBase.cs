/// <summary>
/// A settings node that holds one value of type T, read and written through Value.
/// </summary>
public interface SettingValueBase<T>
{
    T Value { get; set; }
}

/// <summary>
/// Marks a settings node that holds a value (a leaf of the settings tree), as opposed to a group.
/// </summary>
public interface ISettingValue
{
}
