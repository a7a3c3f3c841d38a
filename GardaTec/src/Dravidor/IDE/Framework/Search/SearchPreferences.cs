using Dravidor.Core.Settings;

namespace Dravidor.IDE.Framework.Search
{
	/// <summary>The options of the find and replace bar of source documents, kept between sessions.</summary>
	[PreferencePage("Editor/Search")]
	public class SearchPreferences
	{
		public bool CaseSensitive;

		/// <summary>Only whole words match.</summary>
		public bool WordBoundary;

		public bool UseRegex;

		/// <summary>Where Find Next goes on after the current document.</summary>
		public TextSearchScope Scope;

		/// <summary>The width of the find bar, in pixels (at least 300).</summary>
		public int OverlayWidth = 300;
	}
}
