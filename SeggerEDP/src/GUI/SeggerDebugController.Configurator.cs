using BSPEngine;

namespace SeggerEDP
{
	partial class SeggerDebugController
	{
		/// <summary>
		/// The settings panel of the debug method, for the IDE's debug settings page.
		/// </summary>
		public ICustomDebugMethodConfigurator CreateConfigurator(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host) => new GUI.PortableJLinkSettingsControl(this, method, host);
	}
}
