using Dravidor;
using Dravidor.DockingFramework;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;

internal static class ContentKinds
{
	public const string VirtualDocumentKind = "VirtualDocument";
	public const string DocumentKind = "Document";
	public const string ToolWindowKind = "ToolWindow";
}
