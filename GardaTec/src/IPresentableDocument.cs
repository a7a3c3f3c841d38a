using System;
using DravidorDevTools.Debugging;
using DravidorDevTools.FileFormats.TraceFiles;

/// <summary>
/// A document that the IDE generates (a session summary, a disassembly, a page shown when source
/// is missing). It is not restored with the layout, and its presenter closes it when its content
/// is invalidated. The Add/Remove forms and the defaults are the presenters' call forms.
/// </summary>
public interface IPresentableDocument
{
	event Action Invalidated;

	void AddClosingHandler(Action handler) => Invalidated += handler;
	void RemoveClosingHandler(Action handler) => Invalidated -= handler;
	/// <summary>Generated documents are not saved with the layout.</summary>
	bool IsPersistent() => false;
	/// <summary>The key under which the presenter keeps the document's place in the layout.</summary>
	string GetLayoutKey() => GetType().Name;
}

/// <summary>
/// A document was renamed or moved.
/// </summary>
public class DocumentRenamedEventArgs : EventArgs
{
	public DocumentRenamedEventArgs(DravidorDevTools.Documents.DocumentPath oldPath, DravidorDevTools.Documents.DocumentPath newPath)
	{
		OldPath = oldPath;
		NewPath = newPath;
	}

	public DravidorDevTools.Documents.DocumentPath OldPath { get; }
	public DravidorDevTools.Documents.DocumentPath NewPath { get; }
}

/// <summary>
/// An element that draws itself (a graph page, a hover guide, a selection).
/// </summary>
public class RenderedControl : System.Windows.FrameworkElement
{
}

/// <summary>
/// The call stack of the current thread, for views that follow it.
/// </summary>
public interface ICallStackSource
{
	DebugFrame[] GetFrames();
	void AddChangedHandler(EventHandler<CallStackChangedEventArgs> handler);
	CallStackNotificationFlags GetNotificationFlags();
	/// <summary>Chooses what the changed handlers are told about.</summary>
	void SetNotificationFlags(CallStackNotificationFlags flags);
}

/// <summary>
/// A debugged process that publishes results (memory, line numbers...) and tells when they are
/// released.
/// </summary>
public interface IResultSink
{
	event TypedEventHandler<IResultSink, IResultPayload> ValueReady;

	void SubscribeResultReleased(TypedEventHandler<IResultSink, IResultPayload> handler) => ValueReady += handler;
}

/// <summary>
/// A tool call of the AI assistant that is queued until the target stops.
/// </summary>
public interface IQueuedCommand
{
}

/// <summary>
/// A request that the views of a recorded session synchronize their selection or view.
/// </summary>
public abstract class SynchronizationEventRequest
{
	protected SynchronizationEventRequest(RequestTarget target, RequestSpecificity specificity)
	{
		Target = target;
		Specificity = specificity;
	}

	public RequestTarget Target { get; }
	public RequestSpecificity Specificity { get; }
}

/// <summary>
/// Handed back to the debug engine when it resumes reading after a stop.
/// </summary>
public readonly struct ContinueToken
{
}

/// <summary>
/// Conditions that a debug session sets up before the target runs.
/// </summary>
public interface SessionOptions
{
	ICondition[] Items { get; }
	void Add(ICondition condition);
}
