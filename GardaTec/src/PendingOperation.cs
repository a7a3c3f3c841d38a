/*
 * Models tool-call work that finishes asynchronously and lets callers block until it is done. Each
 * operation sets a shared ManualResetEvent when its result is ready, and WaitCompletion waits on
 * that event while honouring cancellation. Subclasses wrap a deferred result, combine several
 * operations, evaluate expressions or load an expression's children. The last two create a
 * deferred watch on each value, re-check their state whenever a watch reports in through Handle,
 * and complete the tool call once the check passes.
 */
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using ObroVex.Debugger;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Tools.CallableTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal abstract class PendingOperation
{
    protected PortableValueFormattingOptions formattingOptions = AIEditingEngine.DebugValueFormatting;
    protected ManualResetEvent completedSignal = new ManualResetEvent(false);
    private void Set()
    {
        completedSignal.Set();
    }
    protected PendingOperation()
    {

    }

    public abstract string DisplayName { get; }
    internal abstract AIToolCallSummary CreateSummary();

	internal virtual void WaitCompletion(TaskContext context)
	{
		// The cancel callback sets the same event, so cancelling wakes the wait. A null context
		// waits with no cancellation.
		using (context?.RegisterCancelCallback(new Action(Set), false))
			completedSignal.WaitOne();

		// Tells a cancelled wake-up apart from a real completion.
		if (context?.WasCancelled() == true)
            throw new OperationCanceledException();
	}

	public static PendingOperation Wrap<T1>(IDeferredResult<T1> source, string displayName)
    {
        return new AwaitedOperation<T1>(source, displayName);
    }

    internal static PendingOperation Combine(IEnumerable<PendingOperation> operations, string displayName, string summaryText)
    {
        return new CompositeOperation(operations, displayName, summaryText);
    }
    private class CompositeOperation : PendingOperation
    {
        readonly PendingOperation[] _Operations;
		readonly string _SummaryText;
		readonly string _DisplayName;
		public CompositeOperation(IEnumerable<PendingOperation> operations, string displayName, string summaryText)
        {
            _Operations = operations.ToArray();
            _DisplayName = displayName;
            _SummaryText = summaryText;
        }
        public override string DisplayName => _DisplayName;
		internal override void WaitCompletion(TaskContext context)
		{
			// Waits on each inner operation in turn, so the composite finishes only when all of
			// them have. A cancellation throws from the first wait it reaches.
			foreach (var item in _Operations)
				item.WaitCompletion(context);
		}
		internal override AIToolCallSummary CreateSummary()
		{
			return new AIToolCallSummary(_SummaryText, null);
		}
	}

    private class AwaitedOperation<T1> : PendingOperation
    {
        private readonly string _DisplayName;
		public AwaitedOperation(IDeferredResult<T1> source, string displayName)
		{
			_DisplayName = displayName;
			// The deferred value is ignored, and completion alone sets the signal.
			AsyncExtensions.Then(source, OnCompleted);
		}

		private void OnCompleted(T1 obj)
		{
			completedSignal.Set();
		}

		public override string DisplayName => _DisplayName;
		internal override AIToolCallSummary CreateSummary()
		{
			return new AIToolCallSummary("Loading " + DisplayName, null);
		}
	}
    public class ExpressionEvaluation : PendingOperation, IMessageHandler
    {
		IDeferredResult<DebugValue[]> _Values;
        private readonly ToolCallBase _ToolCall;
        readonly List<IOptionHolder> _Watches = new List<IOptionHolder>();
        readonly List<ExpressionValue2> _Results = new List<ExpressionValue2>();
        private readonly string _Expression;

        public override string DisplayName => _Expression;
        public ExpressionEvaluation(string expression, IDeferredResult<DebugValue[]> values, DebugSessionHandler context, DebugThread thread, ToolCallBase toolCall, int frameIndex)
        {
            _Values = values;
			_ToolCall = toolCall;
			_Expression = expression;
            AsyncExtensions.Then(_Values, receivedValues =>
            {
                // With no values the tool call fails at once and the signal is set, since no watch
                // would ever report.
                if (receivedValues.IsNullOrEmpty())
                {
                    toolCall.CompleteWithError("The value is not available");
                    completedSignal.Set();
                    return;
                }
                foreach (var v in receivedValues)
                {
                    // Every value is resolved against thread index 0 at the requested frame.
                    int threadIndex = 0;
                    DebugLog.Trace("Figure out threads");
                    var result = context.ResolveExpression(v, new FrameLocator(threadIndex, frameIndex));
                    // Only values that resolve get a result and a watch. If none resolve,
                    // UpdateStatus finds no watches and completes with the not-available error.
                    if (result != null)
                    {
                        _Results.Add(result);
                        _Watches.Add(RecordingSession.CreateDeferredWatch(v, this));
                        v.RequestedFields |= FieldFlags.Value | FieldFlags.TextualRepresentation;
                    }
                }
                UpdateStatus();
            });
        }

        public void Handle(IOptionHolder _)
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Returns while any watch still has HasErrors false. With no watches it goes straight
            // on to completing the tool call.
            if (_Watches.Any(t => !t.HasErrors))
                return;
            try
            {
                if (_Results.Count == 0)
                    throw new Exception("The value is not available");
                var ret = new ResultWriterBase.ValueListWriter();
                ret.WriteValues(_Results.ToArray(), formattingOptions, -1);
                // The writer's session key is what goes back to the tool call as its text.
                _ToolCall.CompleteWithText(ret.GetSessionKey(), ToolCompletionStatus.Success);
            }
            catch (Exception ex)
            {
                _ToolCall.CompleteWithError(ex.Message);
            }
            completedSignal.Set();
        }
        internal override AIToolCallSummary CreateSummary()
        {
            return new AIToolCallSummary("Evaluating expression '" + DisplayName + "'", null);
        }

        internal bool? TryGetBoolValue()
        {
            // Only a single result can yield a boolean, and zero or several results give null.
            if (_Results.Count != 1)
                return null;

            var etr = _Results[0].GetPropertyValue().Value as ScalarValue;
            if (etr == null)
                return null;
            var scalar = etr.GetScalarValue(out string _);
            if (scalar == null)
                return null;
			// Integral values are tested against zero first, so 0 gives false and 5 gives true.
			// Other scalars fall back to a double, where NaN gives null and -1.5 gives true.
			if (scalar.GetUnsignedInt64() is ulong unsignedValue)
				return unsignedValue != 0;
            var d = scalar.GetDouble();
            if (double.IsNaN(d))
                return null;
            return d != 0;
        }
        internal ValueInfo GetResultValue()
        {
            if (_Results.Count != 1)
                return null;
            return _Results[0].GetPropertyValue().Value;
        }
    }

	internal class ChildrenLoadOperation : PendingOperation, IMessageHandler
    {
        ExpressionValue2 _Parent;
        DebugToolCatalog.GetExpressionChildren _ToolCall;
        private readonly ChildrenCollection _Children;
        bool _Started;

        public override string DisplayName => _Parent.GetPropertyValue()?.Name ?? "expression";
        private readonly List<IOptionHolder> _Watches = new List<IOptionHolder>();
        private readonly List<ExpressionValue2> _Results = new List<ExpressionValue2>();
        public ChildrenLoadOperation(ExpressionValue2 target, DebugToolCatalog.GetExpressionChildren ctx)
        {
            _Parent = target;
            _ToolCall = ctx;
            // Adds Children to the requested fields before reading the current collection.
            target.GetPropertyValue().RequestedFields |= FieldFlags.Children;
            _Children = target.GetPropertyValue().Children;
            var children = _Children;

			// A null collection, or a HasLoaded of true or null, counts as ready and starts at
			// once. Only a HasLoaded of false waits for ChildrenUpdated.
			bool done = children == null || children.HasLoaded != false;
            if (done)
            {
                Start();
                return;
            }
			_Children.ChildrenUpdated += new EventHandler<ChildrenChangedArgs>(CompletionHandler);
        }

        private void Start()
        {
	        // Start can be reached from the constructor and from repeated ChildrenUpdated events,
	        // and this flag makes it run only once.
	        if (_Started)
                return;
            _Started = true;
			// Each child becomes a result derived from the parent and gets its own watch with this
			// object as handler, with its value and text requested.
			foreach (var v in _Parent.GetPropertyValue()?.Children?.Items ?? Array.Empty<DebugValue>())
            {
                var seed = _Parent.WithChildValue(v);
                _Results.Add(seed);
                _Watches.Add(RecordingSession.CreateDeferredWatch(v, this));
                v.RequestedFields |= FieldFlags.Value | FieldFlags.TextualRepresentation;
            }
            UpdateStatus();
        }

        private void CompletionHandler(object _, ChildrenChangedArgs event_)
        {
            // Starts when the collection reports loaded or the event says nothing more may be
            // pending.
            if (_Children.HasLoaded.GetValueOrDefault() || !event_.MayHavePending)
                Start();
        }

        public void Handle(IOptionHolder _)
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Uses the same check as the expression evaluation, so with no children it completes
            // straight away.
            if (_Watches.Any(t => !t.HasErrors))
                return;
            try
            {
				var ret = new ResultWriterBase.ValueListWriter();
                ret.WriteChildren(_Results.ToArray(), formattingOptions);
                ret.CompleteWithResult<IDEControlCallContext>(_ToolCall);
            }
            catch (Exception ex)
            {
                _ToolCall.CompleteWithText("error: " + ex.Message, ToolCompletionStatus.Failure);
            }
            completedSignal.Set();
        }
        internal override AIToolCallSummary CreateSummary()
        {
            // The second text reports how many children were added, for example "4 children
            // loaded".
            return new AIToolCallSummary("Loading children for '" + DisplayName + "'", $"{_Results.Count} children loaded");
        }
    }
}
