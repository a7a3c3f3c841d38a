/*
 * Carries a single public field, a regular expression sheet for build messages.
 */
using DravidorDevTools.RegularExpressions;

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	public class CommonProjectProperties
	{
		public RegularExpressionSheet BuildMessageRegexes;
	}
}
