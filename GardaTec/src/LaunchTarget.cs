/// <summary>
/// One of the targets a project can be debugged on (a board or device of a series), as the
/// startup target menu lists them.
/// </summary>
public class LaunchTarget
{
	readonly string _Title, _VendorName, _DeviceSeries;

	public LaunchTarget(string title, string vendorName, string deviceSeries)
	{
		_Title = title;
		_VendorName = vendorName;
		_DeviceSeries = deviceSeries;
	}

	public string GetShortTargetTitle() => _Title;

	public string GetVendorName() => _VendorName;

	/// <summary>
	/// The device series the target belongs to, or null; the menu groups targets by it.
	/// </summary>
	public string GetDeviceSeries() => _DeviceSeries;

	public override string ToString() => _Title;
}
