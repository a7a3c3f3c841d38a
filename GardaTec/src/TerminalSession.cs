/*
 * Runs one stream-backed command at a time and turns its output and exit into TerminalEventArgs
 * raised through HandleTerminalEvent. StartCommand flushes and cancels any previous runner, then
 * dispatches a start event so handlers can attach CommandInfo. It then starts a CommandRunner with
 * two background threads: one decodes output into a locked pending string, the other polls for an
 * exit code. Pending output is drained by a throttle that the reader triggers and, after exit, by
 * a 50 ms timer. Once exit is seen and either the reader has finished or 500 ms have passed, the
 * exit event goes out and the runner is disposed.
 */
using Dravidor.Core.Tools;
using System;
using System.IO;
using System.Threading;
using System.Windows;

public class TerminalSession : NotifyPropertyChangedImpl, ITerminalHost, IDisposable
{
    /// <summary>
    /// Triggered by the reader thread after each decoded chunk; its action is
    /// TickTransientOutputTimer.
    /// </summary>
    ActionThrottle _OutputThrottle;

    readonly UiDispatcher _WindowJobQueue;
    /// <summary>
    /// Started only in OnProcessExited, so after exit the session keeps polling until the delayed
    /// exit event has been dispatched.
    /// </summary>
    readonly ITimerControl _DispatcherTimer;

    TerminalDimensions _TerminalSize;
    /// <summary>
    /// The current runner, or null when none; reader threads compare against it to drop output from
    /// a replaced runner.
    /// </summary>
    CommandRunner _RunningCommand;

    public event EventHandler<TerminalEventArgs> HandleTerminalEvent;

    public TerminalSession(UiDispatcher windowJobQueue)
    {
        _OutputThrottle = new ActionThrottle(windowJobQueue, 300, 10, TickTransientOutputTimer);
        _WindowJobQueue = windowJobQueue;
        _DispatcherTimer = windowJobQueue.CreateTimer(50, TransientOutputTimerTick, false);
    }

    private void TransientOutputTimerTick(object sender, EventArgs e)
        => TickTransientOutputTimer();

    /// <summary>
    /// Pending output is dispatched before the exit event so handlers see all text first; after the
    /// exit event, polling stops and the runner is disposed and cleared, so later calls return at
    /// once.
    /// </summary>
    private void TickTransientOutputTimer()
    {
        var command = _RunningCommand;
        if (command == null)
            return;

        string output = command.TakeOutput(out var exitEvent);
        if (output != null)
            Dispatch(new TerminalEventArgs.OutputEventArgs(output));

        if (exitEvent != null)
        {
            Dispatch(exitEvent);
            _DispatcherTimer.Stop();
            DisposeHelper.Dispose(ref _RunningCommand);
        }
    }

    private void Dispatch(TerminalEventArgs e)
    {
        HandleTerminalEvent?.Invoke(this, e);
    }

    public TerminalDimensions TerminalSize
    {
        get => _TerminalSize;
        set
        {
            _TerminalSize = value;
            // Resizes a live stream immediately; a runner created later picks up the size in its
            // constructor instead.
            _RunningCommand?.process?.Initialize(TerminalSize);
        }
    }

    string _SearchString;
    public string SearchString
    {
        get => _SearchString;
        set
        {
            _SearchString = value;
            OnPropertyChanged(nameof(SearchString));
        }
    }

    /// <summary>
    /// Turns false on the exit-poll thread, before OnProcessExited raises the change notification.
    /// </summary>
    public bool IsRunningCommand => _RunningCommand?.IsRunning ?? false;

    public void StartCommand(IStreamPair shell)
    {
        // Starting the stream that is already running does nothing.
        if (shell == _RunningCommand?.process)
            return;

        // Flushes output still pending from the old runner before it is cancelled.
        TickTransientOutputTimer();

        if (_RunningCommand != null)
        {
            // The replaced command gets an exit event with code -1, zero duration and Cancelled
            // set, instead of its real exit.
            Dispatch(new TerminalEventArgs.ExitEventArgs(-1, TimeSpan.Zero, _RunningCommand.commandInfo)
            {
                Cancelled = true
            });

            _DispatcherTimer.Stop();
            DisposeHelper.Dispose(ref _RunningCommand);
        }

        CommandInfo pcl = null;

        // Whatever a handler leaves in Info, possibly null, becomes the new runner's CommandInfo.
        var preroll = new TerminalEventArgs.StartEventArgs(shell.Data);
        Dispatch(preroll);
        pcl = preroll.Info;

        _RunningCommand = new CommandRunner(this, shell, pcl);
        _RunningCommand.Start2();

        OnPropertyChanged(nameof(IsRunningCommand));
    }

    /// <summary>
    /// Returns true even when no command is running and the input is dropped.
    /// </summary>
    public bool SendTerminalInput(byte[] str, InputSource key)
    {
        _RunningCommand?.WriteInput(str, key);
        return true;
    }

    /// <summary>
    /// Stops polling and disposes any runner without dispatching an exit event for it.
    /// </summary>
    public void Dispose()
    {
        _DispatcherTimer.Stop();
        DisposeHelper.Dispose(ref _RunningCommand);
    }

    public void SignalReset()
    {
        HandleTerminalEvent?.Invoke(this, new TerminalEventArgs.ResetEventArgs());
    }

    /// <summary>
    /// Owns one stream and two background threads. Exit state is written only in callbacks posted
    /// through the UI dispatcher, while decoded output crosses from the reader thread under _Lock.
    /// </summary>
    private class CommandRunner : IDisposable
    {
        readonly TerminalSession _Session;
        /// <summary>
        /// Volatile because the exit-poll thread checks it after a failed read to decide whether to
        /// stop.
        /// </summary>
        volatile bool _Disposed;
        public readonly IStreamPair process;
        readonly Thread _ReadThread;
        readonly WorkQueue _Queue;
        bool _IsRunning = true;
        readonly object _Lock = new object();
        string _PendingOutput;
        readonly DateTime _StartTime;
        DateTime _ExitTime;
        int? _ExitCode;
        bool _ReaderFinished;
        public readonly CommandInfo commandInfo;

        public bool IsRunning
        {
            get => _IsRunning;
            private set => _IsRunning = value;
        }

        public CommandRunner(TerminalSession session, IStreamPair stream, CommandInfo info)
        {
            _Session = session;
            process = stream;
            _ReadThread = new Thread(ReadOutputThread);
            _Queue = new WorkQueue();
            _StartTime = DateTime.Now;
            commandInfo = info;

            // A known size is queued as the runner's first job; a width of zero or less skips it.
            var size = session.TerminalSize;
            if (size.Width > 0)
                _Queue.Enqueue(() => process.Initialize(size));
        }

        public void Start2()
        {
            _ReadThread.Start();
            new Thread(WaitForExitThread).Start();
        }

        private void WaitForExitThread()
        {
            // Waits in 500 ms slices until an exit code is returned; exceptions are swallowed and
            // the wait goes on until the runner is disposed.
            while (true)
            {
                try
                {
                    // Null means no exit code yet, so the loop tries again.
                    int? exitCode = process.ReadLength(500);
                    if (exitCode.HasValue)
                    {
                        int code = exitCode.Value;
                        // Set on this background thread; the rest of the exit bookkeeping is
                        // marshalled to the dispatcher.
                        IsRunning = false;
                        _Session._WindowJobQueue.Async(() => OnProcessExited(code), DispatchPriority.Normal);
                        break;
                    }
                }
                catch
                {
                    if (_Disposed)
                        break;
                }
            }
        }

        private void OnProcessExited(int exitCode)
        {
            // A non-default _ExitTime is what lets TakeOutput start producing the exit event.
            _ExitTime = DateTime.Now;
            _ExitCode = exitCode;
            // Keeps polling so the exit event goes out once the reader finishes or 500 ms pass.
            _Session._DispatcherTimer.Start();
            _Session.TickTransientOutputTimer();
            _Session.OnPropertyChanged(nameof(IsRunningCommand));
        }

        private void ReadOutputThread()
        {
            try
            {
                Stream stream = process.Input;
                byte[] buffer = new byte[65536];
                // One decoder is reused for every read of the stream.
                var decoder = new ChunkDecoder();
                while (true)
                {
                    int done = stream.Read(buffer, 0, buffer.Length);
                    // A read of zero or less ends the loop.
                    if (done <= 0)
                        break;

                    string text = decoder.Decode(buffer, 0, done);
                    if (!string.IsNullOrEmpty(text))
                    {
                        lock (_Lock)
                        {
                            // Output is dropped once this runner is no longer the session's
                            // current one.
                            if (_Session._RunningCommand == this)
                                _PendingOutput += text;
                        }

                        _Session._OutputThrottle.Trigger(false);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Posted however the loop ends, errors included, so the exit event need not wait
                // for the 500 ms fallback.
                _Session._WindowJobQueue.Async(OnReaderFinished, DispatchPriority.Normal);
            }
        }

        public void Dispose()
        {
            // Set first so the exit-poll thread stops on its next failed read.
            _Disposed = true;
            _Queue.Dispose();
            process.Dispose();
        }

        public void WriteInput(byte[] data, InputSource source)
        {
            _Queue.Enqueue(() =>
            {
                process.Output.Write(data, 0, data.Length);
                process.Output.Flush();
            });
        }

        public string TakeOutput(out TerminalEventArgs.ExitEventArgs exitEvent)
        {
            // Exit at t with the reader still busy: a tick at t+300 ms yields no event, one at
            // t+550 ms yields it. The duration is measured up to this call, not to the exit.
            if (_ExitTime != default(DateTime) && (_ReaderFinished || (DateTime.Now - _ExitTime).TotalMilliseconds > 500))
                exitEvent = new TerminalEventArgs.ExitEventArgs(_ExitCode, DateTime.Now - _StartTime, commandInfo);
            else
                exitEvent = null;

            lock (_Lock)
                return Interlocked.Exchange(ref _PendingOutput, null);
        }

        private void OnReaderFinished()
        {
            // Ticks at once so the exit event can go out without waiting for the timer.
            _ReaderFinished = true;
            _Session.TickTransientOutputTimer();
        }
    }
}
