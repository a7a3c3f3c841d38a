/// <summary>
/// A kind of code entity (e.g. a function or a class) that a quick-edit template can apply to.
/// </summary>
public class EntityTypeInfo
{
	public readonly string Key;
	public readonly string Name;
	public readonly object Icon;

	public EntityTypeInfo(string key, string name, object icon)
	{
		Key = key;
		Name = name;
		Icon = icon;
	}
}
