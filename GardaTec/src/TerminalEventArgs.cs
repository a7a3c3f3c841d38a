/*
 * Argument types for terminal events, one nested subclass per kind: text output, a named command
 * result, process exit with timing, command start, and reset. A handler can fill in the start
 * arguments' Info, and TerminalSession later hands that same CommandInfo back in the matching exit
 * arguments.
 */
using System;

public class TerminalEventArgs : EventArgs
{
    public class OutputEventArgs : TerminalEventArgs
    {
        public readonly string Text;

        public OutputEventArgs(string data)
        {
            Text = data;
        }
    }

    public class ProcessResultEventArgs : TerminalEventArgs
    {
        public readonly string Name;
        public readonly CommandResult Result;

        public ProcessResultEventArgs(string name, CommandResult result)
        {
            Name = name;
            Result = result;
        }
    }

    public class ExitEventArgs : TerminalEventArgs
    {
        public readonly int? ExitCode;
        public readonly TimeSpan Duration;
        public readonly CommandInfo Command;
        /// <summary>
        /// Settable after construction; the session sets it when a command is replaced before it
        /// exited.
        /// </summary>
        public bool Cancelled;

        public ExitEventArgs(int? exitCode, TimeSpan executionTime, CommandInfo pcl)
        {
            ExitCode = exitCode;
            Duration = executionTime;
            Command = pcl;
        }

        /// <summary>
        /// Picks the unit by size: 0.25 s gives "250.0 milliseconds", 3.2 s gives "3.2 seconds",
        /// 12.6 s gives "13 seconds"; exactly 1 s still shows as milliseconds.
        /// </summary>
        public string DurationText
        {
            get
            {
                if (this.Duration.TotalSeconds <= 1)
                    return $"{Duration.TotalMilliseconds:f1} milliseconds";

                if (this.Duration.TotalSeconds <= 5)
                    return $"{Duration.TotalSeconds:f1} seconds";

                return $"{Duration.TotalSeconds:f0} seconds";
            }
        }
    }

    public class StartEventArgs : TerminalEventArgs
    {
        public StartEventArgs(CommandLine2 command)
        {
            Command = command;
        }

        public readonly CommandLine2 Command;
        /// <summary>
        /// Left null by the constructor; a start handler may set it for the session to read back.
        /// </summary>
        public CommandInfo Info;
    }

    public class ResetEventArgs : TerminalEventArgs
    {
        public bool Reset;
    }
}
