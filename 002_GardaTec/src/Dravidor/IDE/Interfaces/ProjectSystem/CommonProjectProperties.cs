using DravidorDevTools.RegularExpressions;
using DravidorDevTools.PropertyGridHelpers;
using DravidorWpfGUI.InterfaceControls;
using DravidorWpfGUI.Collections;

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	public class CommonProjectProperties
	{
		/// <summary>
		/// Patterns that recognise messages in build output; null until something assigns them.
		/// </summary>
		public RegularExpressionSheet BuildMessageRegexes;
	}
}
