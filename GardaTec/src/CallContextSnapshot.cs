/*
 * Holds debugger data captured for one call context as a value whose fields are all readonly, so a
 * snapshot cannot be altered after its constructor runs.
 */
using ObroVex.Debugger;

[ExtraTag]
public struct CallContextSnapshot
{
    public readonly ContextScopeViewModel Frame;
    public readonly TaskContext Thread;
    public readonly ITaskList Assembly;
    public readonly CodeEdit[] Locals;
    public readonly CodeEdit[] Arguments;
    public readonly IDebugCallContext<IDEControlCallContext>[] Contexts;
    public readonly int Depth;
    public readonly string Caption;
    public readonly DocumentRegistry Variables;
    public readonly LockedIntSetCache Options;

    /// <summary>
    /// Stores each argument without checks, so nulls are kept as given; the arrays are shared with
    /// the caller rather than copied, so their elements can still change.
    /// </summary>
    public CallContextSnapshot(ContextScopeViewModel frame,
        TaskContext thread,
        ITaskList assembly,
        CodeEdit[] locals,
        CodeEdit[] arguments,
        IDebugCallContext<IDEControlCallContext>[] contexts,
        int depth,
        string caption,
        DocumentRegistry variables,
        LockedIntSetCache options)
    {
        Frame = frame;
        Thread = thread;
        Assembly = assembly;
        Locals = locals;
        Arguments = arguments;
        Contexts = contexts;
        Depth = depth;
        Caption = caption;
        Variables = variables;
        Options = options;
    }
}
