/*
 * Registers a Tools command target, plus a virtual-document factory that opens the common IDE
 * pages by name. Handlers open global settings, workspace configurations and several modal
 * dialogs. The commands ask the main controller for a document, passing the nested factory's ID
 * and a page name, and the factory maps that name to a document class. NamedItem only holds one
 * name.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using System;
using DravidorDevTools.Abstractions;

public class NamedItem
{
	public NamedItem(string engineName)
	{
		this.Name = engineName;
	}

	public string Name { get; }
}

namespace Dravidor.IDE.GUI.DialogWindows
{
	[CommandGroup("Tools", DisplayName = "_Tools")]
	public class CommonDialogWindows : DocumentHostBase, ISystematicCommandTargetWithNewCommands
	{
		MainController _Root;

		public CommonDialogWindows(MainController root, SystematicScope parentSystematicNode) : base(parentSystematicNode)
		{
			_Root = root;
			// This object is registered as a command target under its own node before the
			// theme-editor factory and the common factory are registered with the controller.
			ErrorReporter.RegisterCommandTarget(SystematicNode, this, CommandFlags.None);

			root.RegisterVirtualFactory(new ThemeEditorWindowContent.VirtualDocumentFactory(root));
			_Root.RegisterVirtualFactory(new VirtualDocumentFactory(_Root));
		}

		class VirtualDocumentFactory : DocumentHostBase, DocumentFactoryBase, IDocumentFactory
		{
			MainController _Root;

			public VirtualDocumentFactory(MainController root) : base(root.core.SystematicNode.AddChild("VirtualDocumentFactory", null))
			{
				_Root = root;
			}

			/// <summary>
			/// The command methods below request documents with this same ID.
			/// </summary>
			public string FactoryID => "internal:CommonGUI";

			public IDocument OpenDocument(DocumentHost systematicName, string name)
			{
				// Each known name gets a child node of the given host with that name.
				// WorkspaceConfigurations receives the workspace and the owner instead of the
				// controller. Unknown names return null.
				if(name == "GlobalSettings")
					return new GlobalSettingsDocument(systematicName.AddChild(name, null), _Root);
				else if (name == "FallbackLocation")
					return new MissingLocationDocument(systematicName.AddChild(name, null), _Root);
				else if (name == "DebugSessionSummary")
					return new DebugSessionSummaryDocument(systematicName.AddChild(name, null), _Root);
				else if (name == "Disassembly")
					return new DisassemblyDocument2(systematicName.AddChild(name, null), _Root);
				else if (name == "WorkspaceConfigurations")
					return new WorkspaceConfigurationsDocument(systematicName.AddChild(name, null), _Root.core.workspace, _Root.Owner);
				else
					return null;
			}
		}


		public void ShowGlobalSettings(CommandContext2 systematicNode, GlobalSettingsShortcut globalSettingsShortcut)
		{
			var document = _Root.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "GlobalSettings"));
			var content = document?.VirtualDocument as GlobalSettingsDocument;
			// A page is selected only when the created document is a GlobalSettingsDocument and
			// the shortcut asks for debug expression settings. The selected page path is Debugger,
			// then Expressions.
			if (content != null && globalSettingsShortcut == GlobalSettingsShortcut.DebugExpressionSetings)
				content.Register(new[] { "Debugger", "Expressions" });
		}

		[VisibleCommand("/_Project/Workspace Configurations...", GlobalConditionMask = CommandConditionMask.OpenSolution)]
		public void ShowWorkspaceConfigurationManager(CommandContext2 systematicNode)
		{
			_Root.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "WorkspaceConfigurations"));
		}


		public void ShowCommonDialog(CommandContext2 systematicNode, MenuCommands dialogType)
		{
			switch(dialogType)
			{
				case MenuCommands.ConfigureAppearance:
					// The theme selector yields a theme or null. A chosen theme is opened in the
					// theme editor, keyed by the theme's name; null opens nothing.
					var theme = _Root.Owner.ShowModel<ThemeManager.ITheme>(new ThemeSelectorWindowContent.ModelImpl(_Root));
					if (theme != null)
						_Root.CreateVirtualDocument(new VirtualDocumentRequest.Global(ThemeEditorWindowContent.VirtualDocumentFactory.ThemeEditorFactoryID, theme.Name));
					break;
				case MenuCommands.KeyBindings:
					_Root.Owner.ShowModel<bool>(new KeyboardBindingEditorWindowContent.ModelImpl(_Root));
					break;
				case MenuCommands.HelpAbout:
					_Root.Owner.ShowModel<bool>(new AboutWindowContent.ModelImpl(_Root));
					break;
				default:
					// Any other menu command throws ArgumentException.
					throw new ArgumentException("Unsupported dialog type: " + dialogType);
			}
		}
	}
}
