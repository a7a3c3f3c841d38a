/*
 * Adds three editor commands: one starts an AI editing session for the current document, one adds
 * the document to the active session's context, and a test command applies edits loaded from a
 * file. Each command gets its context provider from the command context via GetObject.
 */
using Dravidor.GUI.Portable.Services;
using Dravidor.ObjectSystem;
using Dravidor.IDE.Framework.Languages;
using System;
using System.IO;
using DravidorDevTools.Parsing.SemanticOutline;

namespace MelriLor.Commands
{
	public class DocumentLevelCommandTarget : StructuredEditingTargetBase<IStructuredEditingSessionContextProvider>, ISystematicCommandTargetWithNewCommands
    {
        private readonly AIEditingEngine _Engine;
        /// <summary>
        /// Disabled by default. The constructor enables it only when the /showtestcommands option
        /// is set, and that shows the Apply Edits From File command.
        /// </summary>
        public CommandAvailability TestEditCommandStatus { get; } = CommandAvailability.Disabled;
        public DocumentLevelCommandTarget(AIEditingEngine engine)
        {
            _Engine = engine;
            
            if (engine.CommandLineOptions.HasSetting("/showtestcommands"))
				TestEditCommandStatus = CommandAvailability.Enabled;
        }
		public AiEditSession BeginAIEditingSession(IStructuredEditingSessionContextProvider provider)
        {
			var ctx = provider.CreateStructuredEditingContext();
            return _Engine.BeginEditingSession(ctx, false /* forced */);
        }
		[VisibleCommand("Edit with AI", ContextMenuPath = "Editor/Begin editing with AI")]
		public void BeginAIEditingSession(CommandContext2 appular)
        {
			var provider = GetObject(appular);
			BeginAIEditingSession(provider);
        }

		[VisibleCommand("/_AI/Add Current Document to Context Window")]
		public void AddCurrentDocumentToContext(CommandContext2 appular)
        {
			var provider = GetObject(appular);
			var path = provider.CurrentDocument;
            // With no active session the command does nothing. Otherwise the whole document is
            // added as a fully quoted context item.
            var session = _Engine.ActiveSessionContext;
            if (session != null)
                session.RequestContext.AddScopeFromReference(new DocumentContextItem(path, null), new ReferencedNodeQuotingMode.Full());
        }

		[VisibleCommand("_Apply Edits From File", CommandStatusPropertyName = nameof(TestEditCommandStatus))]
		public void ApplyEditsFromFile(CommandContext2 appular)
        {
			var provider = GetObject(appular);
			var path = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Open, "Open file", null));
            if (path == null)
                return;

            var ctx = provider.CreateStructuredEditingContext();

            var root = ctx.BeginStructuralEdit(ctx.Path, null, EditorMode.Default);

            // The default edit replaces the whole document with the selected file's lines.
            var edits = new[] { CoarseTextEdit.ReplaceEntireFile(ctx.Path, File.ReadAllLines(path)) };

            try
            {
                // If the file deserializes as an array of edits, those replace the default. Any
                // load failure keeps the whole-file replacement.
                edits = ConfigSerializer.Load<CoarseTextEdit[]>(path, Array.Empty<Type>());
            }
            catch { }

            root.ApplyStructuralEdit(new TextEditCollection(edits), null);
        }
    }
}
