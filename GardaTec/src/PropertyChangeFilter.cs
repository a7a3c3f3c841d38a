using System.Windows;

/// <summary>Tells whether a property change notification is about a given dependency property.</summary>
public class PropertyChangeFilter
{
	public PropertyChangeFilter(DependencyProperty property)
	{
		Property = property;
	}

	public DependencyProperty Property { get; }

	public bool Matches(DependencyProperty changed) => changed != null && changed == Property;

	public static explicit operator PropertyChangeFilter(DependencyProperty property) => new PropertyChangeFilter(property);
}
