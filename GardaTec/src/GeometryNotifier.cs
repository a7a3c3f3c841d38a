using System;
using DravidorDevTools.Documents;

/// <summary>Something whose geometry (size, scale) can change; Invalidated tells the views that draw it.</summary>
public interface GeometryNotifier
{
	event EventHandler Invalidated;
}

/// <summary>
/// The kind of editing a structured editing context is opened for. The kinds are nested classes
/// (ErrorFixingContext...).
/// </summary>
public abstract partial class ConfigurationState
{
	/// <summary>An AI session opened to fix the errors of a build or parse: the errors it works on.</summary>
	public class ErrorFixingContext : ConfigurationState
	{
		public ActionableErrorSet SelectedErrorSet { get; set; }

		/// <summary>The user picks the errors (ErrorSourceFilterDialog) before the session starts.</summary>
		public bool AskToFilterErrors { get; set; } = true;
	}
}
