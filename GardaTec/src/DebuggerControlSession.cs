/*
 * Lets an AI tool session take control of the debugger. Installing a ControlProvider as the
 * debugger engine makes the debugger resolve new DebugSessionHandlers. SetControl publishes the
 * granted handler and releases a semaphore so that waiting code can pick it up. A ControlRequest
 * marks the active step: while it exists, handlers record it, and its Replace method waits for a
 * fresh handler. Apply runs a breakpoint-driven loop on a background thread inside such a request,
 * and Finish or Dispose removes the provider again.
 */
using ObroVex.GUI.ToolWindows;
using static ObroVex.Session.SavedAISession.PostprocessingResults;
using DravidorDevTools.Debugging.Tracing.Annotations;
using System;
using System.Threading;

internal class DebuggerControlSession : IAISessionController, IDisposable
{
    readonly MainController _Controller;
    bool _ProviderInstalled;
    ControlProvider _Provider;
    internal BreakpointManager breakpointManager;
    DebugSessionHandler _Handler;
    bool _Disposed;
    ControlRequest _ActiveRequest;
    readonly IControlStatus _Status;

    public DebugSessionManager DebuggerState => _Controller.core.Debugger;

    /// <summary>
    /// Counts grants from SetControl. Replace waits on it with a timeout so that it can also notice
    /// cancellation and a stopped debugger.
    /// </summary>
    Semaphore _HandlerAvailable = new Semaphore(0, int.MaxValue);

    public DebuggerControlSession(MainController controller)
    {
        _Controller = controller;
        _Provider = new ControlProvider(this);
        _Status = new ControlStatusIndicator(controller);
        breakpointManager = new BreakpointManager(this, controller.core.Debugger);
    }

    internal void SetControl(DebugSessionHandler handler, bool granted)
    {
        // A refused grant clears the current handler, and only a granted one signals waiters.
        if (granted)
            _Handler = handler;
        else
            _Handler = null;

        if (_Handler != null)
            _HandlerAvailable.Release();
    }

    DebugSessionHandler AcquireHandler()
    {
        _Controller.core.ProductVersion.VerifyAccess();
        // The provider is installed lazily on the first acquisition and stays in place until
        // ReleaseProvider runs.
        if (!_ProviderInstalled)
        {
            _Controller.core.Debugger.Engine = _Provider;
            _ProviderInstalled = true;
        }

        // Copied to a local so the check and the RecordStep call see the same request. The
        // returned handler may still be null if no control was granted.
        var request = _ActiveRequest;
        if (request != null)
            _Handler?.RecordStep(request);
        return _Handler;
    }

    void ReleaseProvider()
    {
        _Controller.core.ProductVersion.VerifyAccess();
        if (!_ProviderInstalled)
            return;
        // The engine is cleared only if it is still this provider, so an engine set by other code
        // is left in place.
        if (_Controller.core.Debugger.Engine == _Provider)
            _Controller.core.Debugger.Engine = null;
        _ProviderInstalled = false;
    }

	public IDEControlSummary GetControlSummary(CallContextSnapshot snapshot)
	{
		return new DebugCommandRunner(_Controller.core, this, snapshot).RunDebuggerCommands();
	}

    public AnnotationCollection Execute(DocumentRegistryBase registry, ResolveOptions options)
    {
        return _Controller.core.Debugger.SessionController.CreateAnnotations(null);
    }

    public ExecutionSnapshot GetStatus(DocumentRegistryBase registry, int index)
    {
        return _Controller.core.Debugger.CreateDisassemblyView(registry, index);
    }

    public void Finish()
    {
        ReleaseProvider();
    }

	public void Apply(ExpressionParser parser, DocumentRegistry registry)
	{
		// Every known document's full path is registered before the background work starts.
		foreach (DocumentInfo2 doc in _Controller.core.documents.AllDocuments)
			registry.Register(doc.FullPath);

		_Controller.core.ProductVersion.InvokeBackground(ctx =>
		{
			try
			{
				// Disposing the request clears the active request whether the run ends normally or
				// throws.
				using (var request = BeginControl(0, null))
				{
					if (request == null)
						return;
					new BreakpointManager2(parser, _Controller.core.ProductVersion, this, request, ctx, registry).RunUntilStopped();
				}
			}
			catch (Exception ex)
			{
				// Exceptions are caught on the background thread and posted back through Async to
				// the owner's exception report.
				_Controller.core.ProductVersion.Async(() => _Controller.Owner.ReportException(ex), DispatcherPriorityValue.Normal);
			}
		}, null);
	}

	public void Dispose()
	{
		_Disposed = true;
		ReleaseProvider();
	}

    public IControlStatus Status => _Status;

	internal ISnapshotSwapper BeginControl(int frameIndex, string description)
	{
		// The constructor makes this request the active one, and it stays active until disposed.
		var request = new ControlRequest(this, description, frameIndex);
		_Handler?.RecordStep(request);
		return request;
	}

	internal ExpressionValue2 CreateValue(DebugValue value, FrameLocator frame)
	{
		return _Controller.core.Debugger.GetValueDetails(value, frame);
	}

    internal void NotifyEvent(DebugEventArgs args, DebugEventData data)
    {
        _Controller.core.Debugger.SessionController.Annotations?.OnEvent(args, data);
    }

	internal ExpressionValue2 CreateValueFrom(TypeInfo type)
	{
		return _Controller.core.Debugger.GetTypeDetails(type);
	}

    private class ControlStatusIndicator : IToolWindowItem, AnnotationContent, IControlStatus
    {
        MainController _Controller;

        public ControlStatusIndicator(MainController controller)
        {
            _Controller = controller;
        }

        public Enum Icon => AIToolWindowType.AdvancedLinearSession;

        public string Summary => "AI is controlling the debugger";

        /// <summary>
        /// Always reports that control is held. Show opens the AI tool window in visible mode.
        /// </summary>
        public bool IsControlling => true;

        public void Show()
        {
            _Controller.toolWindows.GetToolWindow<AIToolWindowType, object>(AIToolWindowType.AdvancedLinearSession, VisibilityMode.Visible, null);
        }
    }

    private class ControlProvider : IResolverHost
    {
        DebuggerControlSession _Owner;

        public ControlProvider(DebuggerControlSession owner)
        {
            _Owner = owner;
        }

        public ICommandHandler Resolve(ISessionManager manager)
        {
            // Each resolve builds a new handler bound to this session.
            return new DebugSessionHandler(_Owner, manager, _Owner._Controller.core.ProductVersion);
        }

        public void Release()
        {
            _Owner.ReleaseProvider();
        }
    }

    private class ControlRequest : ISnapshotSwapper, IDisposable, IControlStepper
    {
        DebuggerControlSession _Owner;
        readonly string _Description;
        readonly int _FrameIndex;
        int _CompletionCount;

        public AIControlStepSummary GetControlStep()
        {
            return new AIControlStepSummary(_Description, _FrameIndex);
        }

        public bool IsDone()
        {
            // Only the first call returns true, and every later call, from any thread, gets false.
            return Interlocked.Increment(ref _CompletionCount) == 1;
        }

        public ControlRequest(DebuggerControlSession owner, string description, int frameIndex)
        {
            _Owner = owner;
            _Owner._ActiveRequest = this;
            _Description = description;
            _FrameIndex = frameIndex;
        }

        public void Dispose()
        {
            _Owner._ActiveRequest = null;
        }

        public DebugSessionHandler Current()
        {
            // Runs AcquireOrThrow through ProductVersion.Invoke and throws if no handler has been
            // granted.
            return _Owner._Controller.core.ProductVersion.Invoke<DebugSessionHandler>(new Func<DebugSessionHandler>(AcquireOrThrow));
        }

        public DebugSessionHandler Replace(TaskContext context, DebugSessionHandler previous)
        {
            // Loops until a handler other than previous is granted, waking at least every 100 ms.
            // It returns null once the debugger is inactive. On cancellation it returns whatever
            // handler is current, which may be null or previous.
            while (_Owner._Handler == null || _Owner._Handler == previous)
            {
                if (context.WasCancelled())
                    break;
                _Owner._HandlerAvailable.WaitOne(100);
                if (!_Owner.DebuggerState.IsActive)
                    return null;
            }
            return _Owner._Handler;
        }

        DebugSessionHandler AcquireOrThrow()
        {
            return _Owner.AcquireHandler() ?? throw new Exception("Failed to take control of the debugger");
        }
    }
}
