using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

internal class PrivilegeHelper
{
    /// <summary>If <paramref name="argv"/> corresponds to a direct-command
    /// invocation (ptyexec / pkexec), runs it and returns true.
    /// Caller should exit immediately when this returns true.</summary>
    public static bool TryRunHelperCommand(string[] argv)
    {
        // Helper modes are never entered on Windows, so the flags fall through to normal startup
        // there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;

        // Both helper flags need at least two values after them; with fewer the argument list is
        // treated as a normal app launch.
        if (argv.Length > 2 && argv[0] == "--ptyexec")
        {
            // A non-numeric descriptor makes int.Parse throw, which reaches the catch in Main and
            // then the desktop UI starts.
            PtyLauncher.RunInPty(int.Parse(argv[1]), argv[2]);
            return true;
        }
        if (argv.Length > 2 && argv[0] == "--pkexec")
        {
            // Arg 1 is the monitor-file path or "-" for stdin mode.
            // Remaining args are the command + its arguments.
            try { PkexecRunner.RunPkexec(argv[1], argv.Skip(2).ToArray()); }
            catch { }
            // Returns true even when the runner throws, so the caller exits instead of starting
            // the UI.
            return true;
        }
        return false;
    }

    // ---- PtyLauncher -----------------------------------------------
    /// <summary>
    /// Reads a job file, attaches the current process to the given pseudo-terminal
    /// with login_tty, then starts the job's process and exits with its exit code.
    /// </summary>
    static class PtyLauncher
    {
        public static void RunInPty(int ptfd, string jobFile)
        {
            var job = JobSpec.Parse(jobFile);
            // The job file is removed as soon as it is parsed, before the terminal is attached, so
            // it is gone even if the start fails.
            File.Delete(jobFile);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                LinuxTty.login_tty(ptfd);
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                MacTty.login_tty(ptfd);
            else
                throw new NotSupportedException();
            // Runs after login_tty, so the child inherits the pseudo-terminal as its standard
            // streams.
            var process = Process.Start(job.CreateStartInfo());
            process.WaitForExit();
            // Exits the helper with the child's code; the method never returns normally.
            Environment.Exit(process.ExitCode);
        }

        /// <summary>
        /// The job file passed to the pty launcher, telling it:
        /// 1. The command to launch (with arguments and working directory)
        /// 2. Any environment variables to pass to the child process.
        /// </summary>
        public struct JobSpec
        {
            public readonly string FileName;
            public readonly string WorkingDirectory;
            public readonly string[] Arguments;
            public readonly EnvironmentVariable[] Variables;

            public JobSpec(string fn, string wd, string[] args, IDictionary<string, string> env)
            {
                FileName = fn;
                WorkingDirectory = wd;
                Arguments = args;
                Variables = env.Select(kvp => new EnvironmentVariable(kvp.Key, kvp.Value)).ToArray();
            }

            public static JobSpec Parse(string file)
            {
                var args = new List<string>();
                var vars = new List<EnvironmentVariable>();

                string fn = null, wd = null;
                foreach (var line in File.ReadLines(file))
                {
                    // Later lines of the same kind overwrite earlier ones for the file name and
                    // working directory; argument lines accumulate in order.
                    if (line.StartsWith("=")) fn = line.Substring(1);
                    else if (line.StartsWith("@")) wd = line.Substring(1);
                    else if (line.StartsWith("+")) args.Add(line.Substring(1));
                    else if (line.StartsWith("%"))
                    {
                        // For "%PATH=/bin" the name is "PATH" and the value "/bin"; the first '='
                        // splits, so values may contain further '='.
                        var i = line.IndexOf('=');
                        // Variable lines without '=' are skipped.
                        if (i == -1) continue;
                        var k = line.Substring(1, i - 1);
                        var v = line.Substring(i + 1);
                        vars.Add(new EnvironmentVariable(k, v));
                    }
                }
                if (string.IsNullOrEmpty(fn) || string.IsNullOrEmpty(wd)) throw new FormatException("Invalid job file");
                // A repeated variable name makes ToDictionary throw, failing the whole parse.
                return new JobSpec(fn, wd, args.ToArray(), vars.ToDictionary(e => e.Name, e => e.Value));
            }

            public ProcessStartInfo CreateStartInfo()
            {
                var ret = new ProcessStartInfo
                {
                    FileName = FileName,
                    WorkingDirectory = WorkingDirectory,
                    Arguments = string.Join(" ", Arguments)
                };
                if (Variables.Length > 0)
                    foreach (var v in Variables)
                        ret.Environment[v.Name] = v.Value;
                return ret;
            }

            public struct EnvironmentVariable
            {
                public readonly string Name;
                public readonly string Value;

                public EnvironmentVariable(string k, string v) { Name = k; Value = v; }

                public override string ToString() { return $"{Name}={Value}"; }
            }
        }
        static class LinuxTty
        {
            [DllImport("libutil.so.1", SetLastError = true)]
            internal static extern int login_tty(int fd);
        }
        static class MacTty
        {
            [DllImport("libSystem.dylib", SetLastError = true)]
            internal static extern int login_tty(int fd);
        }
    }

    // ---- PkexecRunner ----------------------------------------------

    /// <summary>
    /// Runs the given command with its arguments. The monitor stream (a file, or
    /// our own stdin when "-" is passed) is watched on a background thread; a kill
    /// signal byte on it terminates the child. Exits with the child's exit code.
    /// </summary>
    static class PkexecRunner
    {
        const int ExitMonitorSignal = 0x55;  // 85/U. Goes over the pkexec monitor stream
                                             // to have the child process killed.

        static Thread CreateMonitorThread(Stream parentStdin, Process proc, string name)
        {
            return new Thread(() =>
            {
                try
                {
                    int b;
                    // Reads until end of stream; any byte other than the signal is ignored, and
                    // the signal may arrive more than once.
                    while ((b = parentStdin.ReadByte()) != -1)
                    {
                        if (b == ExitMonitorSignal)
                        {
                            // Kill failures, such as the child having already exited, are ignored.
                            try { proc.Kill(); } catch { }
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true, Name = name };
        }

        public static void RunPkexec(string monitorOrStdin, string[] command)
        {
            if (command.Length == 0)
                throw new ArgumentException("No command line specified for pkexec");

            var psi = new ProcessStartInfo
            {
                FileName = command[0],
            };
            // ArgumentList passes each argument unchanged, with no quoting or splitting.
            foreach (var arg in command.Skip(1)) psi.ArgumentList.Add(arg);

            bool stdinMode = monitorOrStdin == "-";
            // In stdin mode the child gets a redirected input that is never written, so it does
            // not share the helper's stdin, which is the monitor stream.
            if (stdinMode) psi.RedirectStandardInput = true;

            var process = Process.Start(psi);

            Stream parentStdin = stdinMode
                ? Console.OpenStandardInput()
                : new FileStream(monitorOrStdin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // The thread is a background thread, so a read still blocking does not keep the
            // process alive after Environment.Exit.
            var monitorThread = CreateMonitorThread(parentStdin, process, "PkexecServiceMonitor");
            monitorThread.Start();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            try { parentStdin.Close(); } catch { }
            Environment.Exit(exitCode);
        }
    }
}
