using Dravidor.Core.Gui;
using Dravidor.Core.Helpers;
using Dravidor.Core.Trees;
using Dravidor.Core.Trees.Presentable;
using Dravidor.Core.XmlSerialization;
using Dravidor.Core.Xsd2;
using Dravidor.DataSerialization;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.Launcher;
using ObroVex.Session;
using ObroVex.Templates;
using GardaTec.Launcher;
using GardaTec.Properties.Model;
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
