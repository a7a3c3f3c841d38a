using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MelriLor.Tests;

/// <summary>
/// The helper commands end the process, so they run in the built program.
/// </summary>
public class HelperCommandTests
{
    static readonly string AppHost = Path.Combine(AppContext.BaseDirectory, "MelriLor");

    [Fact]
    public void PtyexecRunsTheJobOnThePseudoTerminalAndExitsWithItsCode()
    {
        var dir = Directory.CreateTempSubdirectory("ptyexec").FullName;
        var job = Path.Combine(dir, "job.txt");
        File.WriteAllLines(job, new[] { "=/bin/sh", "@" + dir, "+-c", "+\"tty>out.txt;echo $GREETING>>out.txt;exit 4\"", "%GREETING=hello" });

        // script hands the helper a pseudo-terminal as descriptor 0 and exits with the helper's code.
        using var script = Process.Start(new ProcessStartInfo("script", new[] { "-qec", $"\"{AppHost}\" --ptyexec 0 \"{job}\"", "/dev/null" }) { RedirectStandardInput = true, RedirectStandardOutput = true });
        Assert.True(script.WaitForExit(60000));

        Assert.Equal(4, script.ExitCode);
        Assert.False(File.Exists(job));
        var output = File.ReadAllLines(Path.Combine(dir, "out.txt"));
        Assert.StartsWith("/dev/pts/", output[0]);
        Assert.Equal("hello", output[1]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PkexecRunsTheCommandUntilTheMonitorSendsTheKillSignal()
    {
        using var helper = Process.Start(new ProcessStartInfo(AppHost, new[] { "--pkexec", "-", "sleep", "60" }) { RedirectStandardInput = true });
        helper.StandardInput.BaseStream.WriteByte(0x55);
        helper.StandardInput.BaseStream.Flush();

        Assert.True(helper.WaitForExit(30000));
        Assert.Equal(137, helper.ExitCode);   // sleep's code after SIGKILL
    }
}
