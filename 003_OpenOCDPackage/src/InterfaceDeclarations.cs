using VisualGDBCommon;
using VisualGDBCommon.Infrastructure;
using DravidorDevTools;
using BSPEngine;
using DevToolsBackend;
using OpenOCDCommandLine;
using SVDSupport;
using Dravidor;
using Dravidor.Expressions;

namespace OpenOCDPackage
{
	public interface IOpenOCDDebugController
	{
		/// <summary>
		/// Command text the controller uses to set adapter speed.
		/// </summary>
		string AdapterSpeedCommand { get; }
	}

	public interface IOpenOCDScriptClassifier
	{
		/// <summary>
		/// The nullable result lets a script stay unclassified.
		/// </summary>
		public ScriptType? ClassifyScript(string scriptPath);
	}
}
