using DravidorDevTools.Parsing.SemanticOutline;

namespace GardaTec.SemanticOutline
{
	// The fields of the outline view that its code-behind uses.
	public partial class SemanticOutlinePresenter
	{
		public static readonly DependencyPropertyBuilder<string> FilterTipProperty;
		public static readonly DependencyPropertyBuilder<SemanticOutline2> OutlineProperty;
		readonly ErrorReporter3 _Service;

		public partial class ModelImpl
		{
			SemanticOutline2 _Outline;
			readonly ChangedItemsFilter _ChangedItemsFilter;

			partial class ChangedItemsFilter
			{
				PreferenceStore<SemanticOutlinePreferences> _Preferences;
			}
		}
	}
}

/// <summary>A view that gives the error reporter of its window.</summary>
public interface IHostServiceProvider
{
	ErrorReporter2 GetErrorReporter();
}
