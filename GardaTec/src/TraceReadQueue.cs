/*
 * Decodes file snapshots in the background one at a time and hands each caller a result object at
 * once, which is filled in when its decode finishes. Requests wait in a first-in, first-out queue,
 * and each completion starts the next one. A single QueueStatus serves every decode as both its
 * cancel flag and its position tracker.
 */
using System.Collections.Generic;
using Dravidor.Core.Tasks;

public class TraceReadQueue
{
    private class QueueStatus : IPositionTracker, CancelFlag
    {
        private readonly TraceReadQueue _owner;

        private bool _cancelled;

        public bool IsCancelled
        {
            get
            {
                return _cancelled;
            }
            private set
            {
                _cancelled = value;
            }
        }

        /// <summary>
        /// Counts waiting requests plus one if a task is running. For example, 2 queued and 1
        /// running gives 3.
        /// </summary>
        public int Position => _owner._queue.Count + ((_owner._currentTask != null) ? 1 : 0);

        public QueueStatus(TraceReadQueue owner)
        {
            _owner = owner;
        }

        /// <summary>Whether the decode should stop (CancelFlag's name for IsCancelled).</summary>
        public bool WasCancelled() => IsCancelled;

        /// <summary>
        /// Reset sets the flag that WasCancelled reports.
        /// </summary>
        public void Reset()
        {
            IsCancelled = true;
        }
    }

    private struct PendingRequest
    {
        public readonly TraceReadResult Result;

        public readonly IDecoder Decoder;

        public PendingRequest(TraceReadResult result, IDecoder decoder)
        {
            Result = result;
            Decoder = decoder;
        }
    }

    private class TraceReadResult : ITraceReadResult
    {
        private byte[] _data;

        public readonly ITraceSource Source;

        public TraceReadResult(ITraceSource source)
        {
            Source = source;
        }

        public byte[] GetData()
        {
            return _data;
        }

        internal void SetData(byte[] data)
        {
            _data = data;
        }
    }

    private Queue<PendingRequest> _queue = new Queue<PendingRequest>();

    private UiDispatcher _dispatcher;

    private readonly IParserSink _sink;

    private readonly QueueStatus _status;

    private IRunningTask _currentTask;

    public TraceReadQueue(UiDispatcher dispatcher, IParserSink sink)
    {
        _dispatcher = dispatcher;
        _sink = sink;
        _status = new QueueStatus(this);
    }

    /// <summary>
    /// Acts only while a task is running, and does so by registering the shared status with the
    /// sink.
    /// </summary>
    internal void CancelCurrent()
    {
        if (_currentTask != null)
        {
            _sink?.Register(_status);
        }
    }

    private void TryStartNextTask()
    {
        // Only one decode runs at a time, and an empty queue ends the chain.
        if (_currentTask != null || _queue.Count == 0)
        {
            return;
        }
        PendingRequest request = _queue.Dequeue();
        _currentTask = _dispatcher.RunBackgroundTaskWithInvokedCompleter<byte[]>(context => request.Decoder.TokenizeSnapshot(request.Result.Source, _status).GetBytes(), (context, data, exception) =>
        {
            // Completions from a task that is no longer current are ignored. When data is null,
            // the result keeps no data, and the next request starts either way.
            if (_currentTask == context)
            {
                _currentTask = null;
                if (data != null)
                {
                    request.Result.SetData(data);
                }
                TryStartNextTask();
            }
        }, null);
    }

    /// <summary>
    /// Returns before any decoding happens. GetData on the result returns null until its decode
    /// completes with data.
    /// </summary>
    internal ITraceReadResult Enqueue(FileSnapshot snapshot, IDecoder decoder)
    {
        TraceReadResult result = new TraceReadResult(new ITraceSource(snapshot.Text, -1, snapshot.SourceInfo));
        _queue.Enqueue(new PendingRequest(result, decoder));
        TryStartNextTask();
        return result;
    }
}
