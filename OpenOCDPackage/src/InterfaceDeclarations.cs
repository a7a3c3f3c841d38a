/*
 * Declares contracts for an adapter speed command and for classifying scripts by path, possibly
 * returning null.
 */
using DravidorDevTools;
using BSPEngine;
using Dravidor;

namespace OpenOCDPackage
{
	public interface IOpenOCDDebugController
	{
		string AdapterSpeedCommand { get; }
	}

	public interface IOpenOCDScriptClassifier
	{
		public ScriptType? ClassifyScript(string scriptPath);
	}
}
