/*
 * Collects document paths in two phases: paths can be enqueued only until MarkCompleted is called,
 * and can be dequeued only after that call.
 */
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;

internal class DocumentQueue
{
    private bool _completed;
    private Queue<DocumentPath> _queue = new Queue<DocumentPath>();

    public int Count { get; private set; }

    public void Enqueue(DocumentPath path)
    {
        if (_completed)
            throw new Exception("The queue has marked completed");
        _queue.Enqueue(path);
        Count++;
    }

    public void MarkCompleted()
    {
        _completed = true;
    }

    /// <summary>
    /// Returns false with a default path once the queue is empty; the lock keeps consumers draining
    /// the same queue from interleaving.
    /// </summary>
    public bool TryDequeue(out DocumentPath path)
    {
        if (!_completed)
            throw new Exception("The queue has not been marked completed");

        lock (_queue)
        {
            if (_queue.Count == 0)
            {
                path = default(DocumentPath);
                return false;
            }
            path = _queue.Dequeue();
            return true;
        }
    }
}
