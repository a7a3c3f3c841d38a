/*
 * Saves AI edit sessions as ".ais" files in per-day folders under the app data directory, lists
 * them newest first, and keeps the latest session summary that carried errors. A SessionWriter is
 * made per session and fixes its file path from its creation time. Each save builds a saved
 * snapshot, may update the store's last summary, and queues the disk write on the store's shared
 * RecordingTask. ListSessions reads the files back. FindPendingPrompt hands the remembered prompt
 * to a later error-fixing request in the same workspace.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.Session;
using DravidorDevTools.Parsing.SemanticOutline;

class AISessionHistoryStore
{
	readonly string rootDir;
	readonly IWorkspaceContext workspace;
	/// <summary>
	/// Shared by every writer of this store; all disk writes are enqueued here rather than run on
	/// the caller.
	/// </summary>
	RecordingTask saveQueue;
	/// <summary>
	/// Set by writers only when a saved session has attached errors, and read by FindPendingPrompt.
	/// </summary>
	SessionSummary lastSummary;

	public AISessionHistoryStore(IWorkspaceContext workspace)
	{
		rootDir = Path.Combine(workspace.Cache.AppDataFolder, "AISessionHistory");
		saveQueue = new RecordingTask(null);
		this.workspace = workspace;
	}

	public SessionWriter CreateWriter(AiEditSession2 session)
	{
		return new SessionWriter(this, session, workspace.Cache.Workspace.WorkspacePath);
	}

	/// <summary>
	/// Returns null unless the options are an error-fixing context and the remembered summary
	/// belongs to the current workspace path.
	/// </summary>
	public string FindPendingPrompt(StructuredEditingContext context)
	{
		if (context.Options is ConfigurationState.ErrorFixingContext)
		{
			var summary = lastSummary;
			if (summary != null && summary.Workspace == workspace.Cache.Workspace.WorkspacePath)
				return summary.Prompt;
		}
		return null;
	}

	public struct SessionListEntry { public DateTime Timestamp; public string FilePath; public string Prompt; public int StepCount; public int TokenCount; public int ErrorCount; }

	public List<SessionListEntry> ListSessions(int maxCount)
	{
		var result = new List<SessionListEntry>();
		if (!Directory.Exists(rootDir))
			return result;

		// Folder names are yyyy-MM-dd and file names HH-mm-ss, so a descending string sort yields
		// newest first.
		foreach (var dir in Directory.GetDirectories(rootDir).OrderByDescending(x => x))
		{
			foreach (var file in Directory.GetFiles(dir, "*.ais").OrderByDescending(x => x))
			{
				// A file that throws while loading or summarizing is skipped silently, as is one
				// that loads as null.
				try
				{
					var ai = ConfigSerializer.Load<SavedAISession>(file, new Type[0]);
					if (ai == null)
						continue;
					// Timestamp starts as the saved context time and is replaced by the summary's;
					// tokens come from the last step's summary, or 0 with no steps.
					SessionListEntry e = new SessionListEntry { FilePath = file, StepCount = ai.Steps?.Length ?? 0, Timestamp = ai.Context.Timestamp, TokenCount = (ai.Steps?.LastOrDefault()?.Summary.TotalTokens) ?? 0 };
					var rs = SessionSummary.FromSession(ai);
					if (rs != null)
					{
						e.Prompt = rs.Prompt;
						e.Timestamp = rs.Timestamp;
						e.ErrorCount = rs.Errors?.Length ?? 0;
					}
					result.Add(e);
					// This break leaves only the file loop; the check after it stops the folder
					// loop too.
					if (result.Count >= maxCount)
						break;
				}
				catch { }
			}
			if (result.Count >= maxCount)
				break;
		}
		return result;
	}

	class SessionSummary
	{
		public readonly string Workspace;
		public readonly string Prompt;
		public readonly DateTime Timestamp;
		public readonly ActionableReference[] Errors;

		public SessionSummary(string workspace, string prompt, DateTime timestamp, ActionableReference[] errors) { Workspace = workspace; Prompt = prompt; Timestamp = timestamp; Errors = errors; }
		/// <summary>
		/// Takes the prompt and errors from the first step when steps exist, otherwise from the
		/// pending request and errors stored in the context.
		/// </summary>
		public static SessionSummary FromSession(SavedAISession s)
		{
			ActionableReference[] errors = null;
			string request = null;
			if (!s.Steps.IsNullOrEmpty())
			{
				var x = s.Steps[0];
				request = x.OriginalRequest?.OriginalUserPrompt;
				errors = x.AttachedErrors;
			}
			else
			{
				errors = s.Context.PendingErrors;
				request = s.Context.PendingRequest?.OriginalUserPrompt;
			}
			return new SessionSummary(s.Context.RelatedWorkspace, request, s.Context.Timestamp, errors);
		}
	}

	public class SessionWriter
	{
		readonly AISessionHistoryStore owner;
		readonly AiEditSession2 session;
		readonly string workspaceID;
		readonly DateTime timestamp;
		readonly string savePath;

		public SessionWriter(AISessionHistoryStore owner, AiEditSession2 session, string workspaceID)
		{
			this.owner = owner;
			this.session = session;
			this.workspaceID = workspaceID;
			timestamp = DateTime.Now;
			// The path is fixed here, so every later save of this writer overwrites the same file.
			string dirForToday = Path.Combine(owner.rootDir, timestamp.ToString("yyyy-MM-dd"));
			savePath = Path.Combine(dirForToday, timestamp.ToString("HH-mm-ss") + ".ais");
		}

		public void SaveAsIncomplete()
		{
			SaveWithState(SavedAISession.SavedAISessionState.Incomplete, default(PendingSessionInput));
		}

		void SaveWithState(SavedAISession.SavedAISessionState state = SavedAISession.SavedAISessionState.Incomplete, PendingSessionInput pending = default(PendingSessionInput))
		{
			var ai = session.ToSavedSession();
			// Nothing is written when there are no steps and no pending request.
			if (ai.Steps.Length == 0 && pending.Request == null)
				return;
			ai.Context = new SavedAISession.SavedAISessionContext
			{
				RelatedWorkspace = workspaceID,
				State = state,
				PendingRequest = pending.Request,
				PendingErrors = pending.Errors,
				Timestamp = timestamp,
			};
			var r = SessionSummary.FromSession(ai);
			// Summaries without errors leave the previous one in place.
			if (r != null && !r.Errors.IsNullOrEmpty())
				owner.lastSummary = r;
			owner.saveQueue.Enqueue(delegate
			{
				try
				{
					// Paths are rebased against the workspace's directory; if rebasing throws, the
					// session is saved with its paths unchanged.
					if (workspaceID != null)
					{
						try
						{
							string workspaceDir = Path.GetDirectoryName(workspaceID);
							ai = ai.WithPathTransformation(new AiEditSession2.PathRebaser(workspaceDir).Rebase);
						}
						catch
						{
						}
					}
					// Creates the day folder first; any failure in the queued write is swallowed.
					Directory.CreateDirectory(Path.GetDirectoryName(savePath));
					ConfigSerializer.Save(ai, savePath, new Type[0]);
				}
				catch
				{
				}
			});
		}

		public void SaveWithRequest(ScopedAIEditingRequest req, ActionableReference[] errors)
		{
			SaveWithState(SavedAISession.SavedAISessionState.Incomplete, new PendingSessionInput(req, errors));
		}

		public void SaveWithResult(bool success)
		{
			SaveWithState(success ? SavedAISession.SavedAISessionState.Applied : SavedAISession.SavedAISessionState.Cancelled, default(PendingSessionInput));
		}

		public readonly struct PendingSessionInput
		{
			public readonly ScopedAIEditingRequest Request;
			public readonly ActionableReference[] Errors;

			public PendingSessionInput(ScopedAIEditingRequest request, ActionableReference[] errors)
			{
				Request = request;
				Errors = errors;
			}
		}
	}
}
