/*
 * Holds a saved AI session as an XML-serializable tree: an ordered array of editing steps, a kind
 * flag, a total cost and a context struct for pending work. Each step records its edited files,
 * the original request, added chat messages, a polymorphic post-processing result and the pulled
 * scopes. Load deserializes the file and can then rebase every stored DocumentPath. Rebasing runs
 * through WithPathTransformation at each level: each one shallow-clones its object, then reassigns
 * only the members that carry paths with translated results and leaves the rest shared.
 */
using Dravidor;
using Dravidor.Core;
using Dravidor.Core.Tools;
using ObroVex.Interfaces;
using ObroVex.Templates;
using DravidorDevTools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ObroVex.Session;

public class SavedAISession
{
	public LinearAIEditingStep[] Steps; 
	/// <summary>
	/// Because SavedAISessionKind is a Flags enum, one session can be both kinds (Editing |
	/// Debugging = 3).
	/// </summary>
	public SavedAISessionKind Kind;
	public double TotalCost;

	public class EditedFile
	{
		public DocumentPath FullPath;

		public StructurallyEditableDocumentCheckpoint StartingState; //For structurally editable files (semantic document)

		public CoarseTextEdit[] SuggestedEdits;
		public bool IsNewFile, IsWritable;

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to rebuild EditedFile on load.
		/// </summary>
		public EditedFile() { }
		public EditedFile(DocumentPath path, bool documentWritable)
		{
			FullPath = path;
			IsWritable = documentWritable;
		}

		/// <summary>
		/// When SuggestedEdits is null the count interpolates as empty text, e.g. "path =&gt;
		/// edits".
		/// </summary>
		public override string ToString() => $"{FullPath} => {SuggestedEdits?.Length} edits";
		protected EditedFile ShallowClone() => (EditedFile)MemberwiseClone();
		/// <summary>
		/// The clone shares StartingState, IsNewFile and IsWritable with the source. The lambda
		/// assigns File on each edit and returns that same element.
		/// </summary>
		public EditedFile WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			var ret = ShallowClone();
			ret.FullPath = translator(FullPath);
			ret.SuggestedEdits = SuggestedEdits?.ArraySelect(e => { e.File = translator(e.File); return e; });
			return ret;
		}
	}
	public class PulledScopeSummary
	{
		public PersistentScope[] DiscoveredScopes;
		public PulledContextOrigin Origin;

		public enum PulledContextOrigin
		{
			Unknown,
			SymbolByName ,
			ImpactAnalysis,
		}
		/// <summary>
		/// Origin carries over through the clone. Only the scopes are translated.
		/// </summary>
		public PulledScopeSummary WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			var ret = (PulledScopeSummary)MemberwiseClone();
			ret.DiscoveredScopes = DiscoveredScopes?.ArraySelect(e => e.WithPathTransformation(translator));
			return ret;
		}
	}

	/// <summary>
	/// XmlSerializer only handles the derived types listed here. A new subclass stored in a
	/// PostprocessingResults field must be added to this list, or serialization fails.
	/// </summary>
	[XmlInclude(typeof(PostprocessingResults.PulledContext)),
	 XmlInclude(typeof(PostprocessingResults.RegularEdit)),
	 XmlInclude(typeof(PostprocessingResults.ExpandedInstructions)),
	 XmlInclude(typeof(PostprocessingResults.RawReply)),
	 XmlInclude(typeof(PostprocessingResults.IDEControlSummary)),
	 XmlInclude(typeof(PostprocessingResults.StructuredReport)),
	 XmlInclude(typeof(PostprocessingResults.PulledContextWithPlan)),
	 XmlInclude(typeof(PostprocessingResults.EditRequest))
	]
	public abstract class PostprocessingResults
	{
		/// <summary>
		/// Each subclass returns a fixed value. For example, RegularEdit and EditRequest return
		/// Read, PulledContext returns Write, and RawReply returns Delete.
		/// </summary>
		public abstract FilePermissions Classify();

		/// <summary>
		/// The base returns the same instance. Only RegularEdit overrides it, so other results,
		/// such as PulledContext request records, are shared untranslated.
		/// </summary>
		public virtual PostprocessingResults WithPathTransformation(Func<DocumentPath, DocumentPath> translator) => this;
		protected PostprocessingResults ShallowClone() => (PostprocessingResults)MemberwiseClone();
		/// <summary>
		/// Only RegularEdit, StructuredReport and IDEControlSummary override this to return true.
		/// Every other subclass inherits false.
		/// </summary>
		public virtual bool DoesParticipateInRegularHistory() => false;

		protected PostprocessingResults() { }
		public class RegularEdit : PostprocessingResults
		{
			public PersistentScope[] PersistentScopesCreatedByAI; //For statistics/context attachment
			public RejectedEdit[] RejectedEdits;

			public override bool DoesParticipateInRegularHistory() => true;
			public override FilePermissions Classify() => FilePermissions.Read;

			public override PostprocessingResults WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
			{
				var ret = (RegularEdit)ShallowClone();
				// The rejected edits are not translated here; they stay shared with the original.
				ret.PersistentScopesCreatedByAI = PersistentScopesCreatedByAI?.ArraySelect(e => e.WithPathTransformation(translator));
				return ret;
			}
		}
		public abstract class NonEditingStepResults : PostprocessingResults
		{
			protected NonEditingStepResults() { }
		}
		public class EditRequest : NonEditingStepResults
		{
			public string[] Lines;

			public override FilePermissions Classify() => FilePermissions.Read;
		}
		public class PulledContext : NonEditingStepResults
		{
			public record struct AIContextRequestRecord(SymbolLookupCommand.RawSymbolResolutionRequest Request, string ResultsJSON);

			public AIContextRequestRecord[] Requests;
			public string[] ExpandedInstructionsText;
			public bool IsReadyToEdit;

			public override FilePermissions Classify() => FilePermissions.Write;
		}
		/// <summary>
		/// Inherits Classify from PulledContext, so it returns Write.
		/// </summary>
		public class PulledContextWithPlan : PulledContext
		{
			public string[] Plan;
		}

		public class ExpandedInstructions : NonEditingStepResults
		{
			public Option[] Options;

			public override FilePermissions Classify() => FilePermissions.Execute;

			public class Option
			{
				public string Title, Instructions;
				/// <summary>
				/// Order is not written to XML, so after loading it is always 0.
				/// </summary>
				[XmlIgnore]
				public int Order;
			}
		}
		public class RawReply : NonEditingStepResults
		{
			public override FilePermissions Classify() => FilePermissions.Delete;
		}

		public class StructuredReport : NonEditingStepResults
		{
			public override bool DoesParticipateInRegularHistory() => true;
			public override FilePermissions Classify() => FilePermissions.Delete;
		}
		/// <summary>
		/// Derives from PulledContext, so it keeps Requests and IsReadyToEdit. It replaces Classify
		/// with Delete and opts into regular history.
		/// </summary>
		public class IDEControlSummary : PulledContext
		{
			public ModalResponseToUser ModalResponse;
			public string ExtraToolSummary;
			public BatchDebugJobResult[] BatchJobResults;
			public override bool DoesParticipateInRegularHistory() => true;
			public override FilePermissions Classify() => FilePermissions.Delete;

			/// <summary>
			/// Lets the ModalResponse field deserialize as a Basic instance.
			/// </summary>
			[XmlInclude(typeof(Basic))]
			public class ModalResponseToUser
			{
				public class Basic : ModalResponseToUser
				{
					public StatusReportType Type;
					public string Text;

					public StatusReport ToStatusMessage() => new StatusReport(Type, Text);
				}
			}

			public record struct BatchDebugJobResult(string JobID, string Summary);
		}
	}
	public class LinearAIEditingStep
	{
		public EditedFile[] EditedFiles;

		public ScopedAIEditingRequest OriginalRequest;

		public ModelRunSummary Summary;
		public ChatMessageBase[] AddedMessages;
		public string WarningMessage; //Text never passed to the AI

		public PostprocessingResults PostprocessingResult;

		public PulledScopeSummary PulledScopes;
		public bool AutoStartNextStep;
		public AISessionTimelineType Timeline;
		public ActionableReference[] AttachedErrors; //Console errors, build errors, stack traces, etc. referring to any source files from any workspace
		/// <summary>
		/// Neither constructor sets DebuggerStateGeneration or AttachedErrors, so they stay at 0
		/// and null unless assigned later.
		/// </summary>
		public int DebuggerStateGeneration = 0;

		public LinearAIEditingStep() { }

		/// <summary>
		/// The files sequence is enumerated once into an array. A null sequence throws from
		/// ToArray.
		/// </summary>
		public LinearAIEditingStep(ScopedAIEditingRequest request, IEnumerable<EditedFile> files, ModelRunSummary summary,
			ChatMessageBase[] history, string warning, PostprocessingResults postprocessingResult, PulledScopeSummary pulledScopes,
			int toolCallCount, bool isAutoStarted, bool autoStartNextStep, AISessionTimelineType timeline)
		{
			EditedFiles = files.ToArray();
			OriginalRequest = request;
			Summary = summary;
			AddedMessages = history;
			WarningMessage = warning;
			PostprocessingResult = postprocessingResult;
			PulledScopes = pulledScopes;
			ToolCallCount = toolCallCount;
			IsAutoStarted = isAutoStarted;
			AutoStartNextStep = autoStartNextStep;
			Timeline = timeline;
		}

		/// <summary>
		/// Keeps files whose SuggestedEdits fail the IsNullOrEmpty check. Yields null, not an empty
		/// array, when EditedFiles is null.
		/// </summary>
		public EditedFile[] ActuallyChangedFiles => EditedFiles?.ArrayWhere(a => !a.SuggestedEdits.IsNullOrEmpty());
		/// <summary>
		/// The comparison with true turns a null AddedMessages into false.
		/// </summary>
		public bool HadToolCalls => AddedMessages?.Any(a => a is ToolChatMessage) == true;

		/// <summary>
		/// Resets each StartingState to its default. A null EditedFiles falls back to an empty
		/// collection, so nothing throws.
		/// </summary>
		public void ClearFileLevelCheckpoints()
		{
			foreach (var ef in EditedFiles ?? [])
				ef.StartingState = default;
		}

		public int ToolCallCount;
		public bool IsAutoStarted; //In case it was auto-started after the previous step
		protected LinearAIEditingStep ShallowClone() => (LinearAIEditingStep)MemberwiseClone();
		/// <summary>
		/// Summary, AddedMessages and the flags stay shared with the source step. AttachedErrors
		/// elements get their Path assigned by the lambda, which returns the same element.
		/// </summary>
		public LinearAIEditingStep WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			var ret = ShallowClone();
			ret.EditedFiles = EditedFiles?.ArraySelect(e => e.WithPathTransformation(translator));
			ret.OriginalRequest = OriginalRequest?.WithPathTransformation(translator);
			ret.AttachedErrors = AttachedErrors?.ArraySelect(v => { v.Path = translator(v.Path); return v; });
			ret.PostprocessingResult = PostprocessingResult?.WithPathTransformation(translator);
			ret.PulledScopes = PulledScopes?.WithPathTransformation(translator);
			return ret;
		}
	}

	[Flags]
	public enum SavedAISessionKind
	{
		Editing = 1,
		Debugging = 2,
	}
	public enum SavedAISessionState
	{
		Incomplete, //Still in progress, the tool has been forcibly shut down
		Applied, //Can be destroyed
		Cancelled, //Rejected by user
	}

	/// <summary>
	/// Being a struct, assigning this makes a copy. RelatedWorkspace, State and Timestamp pass
	/// through untranslated.
	/// </summary>
	public struct SavedAISessionContext
	{
		public string RelatedWorkspace; //For session loading, to unpack symbol paths
		public SavedAISessionState State;
		public ScopedAIEditingRequest PendingRequest;
		public ActionableReference[] PendingErrors;
		public DateTime Timestamp;

		public SavedAISessionContext WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			var ret = this;
			ret.PendingRequest = PendingRequest?.WithPathTransformation(translator);
			ret.PendingErrors = PendingErrors?.ArraySelect(e => { e.Path = translator(e.Path); return e; });
			return ret;
		}
	}

	public SavedAISessionContext Context;
	/// <summary>
	/// With no base argument, the base falls back to the directory of RelatedWorkspace. For
	/// example, RelatedWorkspace "C:\Work\App.sln" gives "C:\Work", and a stored path "src\a.cs"
	/// becomes "C:\Work\src\a.cs". If both the argument and RelatedWorkspace are null, paths are
	/// returned as stored.
	/// </summary>
	public static SavedAISession Load(string fileName, string effectiveBaseDir = null)
	{
		var loaded = ConfigSerializer.LoadFromXmlFile<SavedAISession>(fileName);

		effectiveBaseDir ??= loaded.Context.RelatedWorkspace != null ? Path.GetDirectoryName(loaded.Context.RelatedWorkspace) : null;

		if (effectiveBaseDir != null)
		{
			loaded = loaded.WithPathTransformation(e =>
			{
				// Invalid paths are kept unchanged instead of being combined with the base.
				if (!e.IsValid)
					return e;

				// Path.Combine returns the second argument as-is when it is already rooted, so
				// absolute stored paths survive rebasing. TargetID carries over.
				return new DocumentPath(Path.Combine(effectiveBaseDir, e.FullPath),
					e.TargetID);
			});
		}

		return loaded;
	}

	protected SavedAISession ShallowClone() => (SavedAISession)MemberwiseClone();
	/// <summary>
	/// Kind and TotalCost are copied by the shallow clone. Context is a struct, so it must be
	/// reassigned with the translated copy.
	/// </summary>
	public SavedAISession WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
	{
		var ret = ShallowClone();
		ret.Steps = Steps?.ArraySelect(e => e.WithPathTransformation(translator));
		ret.Context = Context.WithPathTransformation(translator);
		return ret;
	}

}
