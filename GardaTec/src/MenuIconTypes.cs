/// <summary>
/// The icons of commands, by name, as the menu and toolbar builders show them; an icon is loaded
/// once and then shared (MainController's image resolver provides them).
/// </summary>
public interface IconStore
{
	/// <summary>The icon of that name, or null when there is none.</summary>
	IconBitmap GetOrLoadBitmap(string name);
}

/// <summary>
/// A loaded icon, for both toolkits: Frozen is the WPF image (frozen so that it can be shared
/// across threads) of the WPF menus, Image the Avalonia image of the toolbars.
/// </summary>
public sealed class IconBitmap
{
	public IconBitmap(System.Windows.Media.ImageSource image, Avalonia.Media.IImage avaloniaImage)
	{
		if (image != null && image.CanFreeze && !image.IsFrozen)
			image = (System.Windows.Media.ImageSource)image.GetAsFrozen();
		Frozen = image;
		Image = avaloniaImage;
	}

	public System.Windows.Media.ImageSource Frozen { get; }
	public Avalonia.Media.IImage Image { get; }
}

/// <summary>A toolbar item that shows a control of its own (a combo box of configurations...) instead of a button.</summary>
public interface ICommandItem
{
	bool HasCustomControl();
	object CreateCustomControl();
}

/// <summary>A control a toolbar item created for itself, which knows the menu element it stands for.</summary>
public interface ICommandResult
{
	IMenuElement AssociatedNode { get; }
}
