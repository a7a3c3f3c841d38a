/*
 * Chains attached control factories and returns the first non-null control, asking them in attach
 * order.
 */
using System.Collections.Generic;

public class WelcomeControlHelpers : IControlFactory, IControlAttacher
{
	public void AttachControl(IControlFactory x) => controlSources.Add(x);

	public Avalonia.Controls.Control CreateControl(ControlQuery query)
	{
		foreach (var s in controlSources)
		{
			Avalonia.Controls.Control ctrl = s.CreateControl(query);
			if (ctrl != null)
				return ctrl;
		}
		// Null when no factory is attached or none handles the query.
		return null;
	}
	List<IControlFactory> controlSources = new List<IControlFactory>();
}
