/*
 * Icons for kinds of project reference; None is the zero default, so an unset value shows no icon.
 */
using Dravidor.Core.Trees;
using Dravidor.Core.Trees.Presentable;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using ObroVex.Session;
using ObroVex.Templates;
using DravidorDevTools;
using DravidorDevTools.Documents;

namespace GardaTec.Dialogs
{
	public enum ProjectReferenceIcon
	{
		None,
		BSP,
		StandAloneFramework,
		TestFramework,
		RaspberryPi
	}
}
