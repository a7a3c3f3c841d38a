using System;
using System.IO;
using MelriLor.Shared;
using Xunit;

namespace MelriLor.Tests;

/// <summary>
/// Each test gets a temporary HOME and symlink folder, so nothing outside it is touched.
/// </summary>
public class DirectCommandTests : IDisposable
{
    readonly string _Root = Directory.CreateTempSubdirectory("melrilor").FullName;
    readonly string _Home, _SavedHome = Environment.GetEnvironmentVariable("HOME");
    readonly string _SavedSymlinkFolder = LinuxShortcuts.SymlinkFolder;

    public DirectCommandTests()
    {
        _Home = Path.Combine(_Root, "home");
        Directory.CreateDirectory(Path.Combine(_Home, ".local/share/applications"));
        Directory.CreateDirectory(Path.Combine(_Home, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", _Home);
        LinuxShortcuts.SymlinkFolder = Directory.CreateDirectory(Path.Combine(_Root, "bin")).FullName;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _SavedHome);
        LinuxShortcuts.SymlinkFolder = _SavedSymlinkFolder;
        Directory.Delete(_Root, true);
    }

    string UserLauncher => Path.Combine(_Home, ".local/share/applications/CodeVROOM.desktop");
    string DesktopLauncher => Path.Combine(_Home, "Desktop/CodeVROOM.desktop");

    [Fact]
    public void NoDirectCommandLeavesTheStartToTheDesktop()
    {
        Assert.Null(App.RunDirectCommand(new string[0]));
        Assert.Null(App.RunDirectCommand(new[] { CommandLineBuilder.RegisterArg }));
    }

    [Fact]
    public void RegisterCreatesWhatTheInstallationJobAsksFor()
    {
        var installDir = Path.Combine(_Root, "CodeVROOM");
        var exe = Path.Combine(installDir, "0.7.0.1", "MelriLor");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "");
        new InstallationJob { CreateShortSymlink = true }.SaveTo(Path.Combine(installDir, InstallJobManager.JobFileName));
        var log = Path.Combine(_Root, "register.log");

        Assert.Equal(0, App.RunDirectCommand(new[] { CommandLineBuilder.RegisterArg, exe, log }));

        Assert.Contains("Exec=" + exe + "\n", File.ReadAllText(UserLauncher));
        Assert.True(File.Exists(DesktopLauncher));
        Assert.NotNull(new FileInfo(Path.Combine(LinuxShortcuts.SymlinkFolder, "codevroom")).LinkTarget);
        Assert.Contains("--closeall || exit 1", File.ReadAllText(Path.Combine(installDir, "uninstall.sh")));
        Assert.Equal("0.7.0.1", new AppVersionStore(installDir).MainVersionName);
        Assert.Contains("Creating " + UserLauncher, File.ReadAllText(log));
    }

    [Fact]
    public void RegisterQuotesAnExecutablePathWithASpaceInTheLauncher()
    {
        var exe = Path.Combine(_Root, "Code VROOM", "0.7.0.1", "MelriLor");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "");

        Assert.Equal(0, App.RunDirectCommand(new[] { CommandLineBuilder.RegisterArg, exe, Path.Combine(_Root, "register.log") }));

        Assert.Contains("Exec=\"" + exe + "\"\n", File.ReadAllText(UserLauncher));
    }

    [Fact]
    public void RegisterOfAMissingExecutableFailsWithTheReasonInTheLog()
    {
        var log = Path.Combine(_Root, "register.log");

        Assert.Equal(1, App.RunDirectCommand(new[] { CommandLineBuilder.RegisterArg, Path.Combine(_Root, "1.0", "MelriLor"), log }));

        Assert.Contains("FileNotFoundException", File.ReadAllText(log));
        Assert.False(File.Exists(UserLauncher));
    }

    [Fact]
    public void UnregisterCurrentRemovesTheCurrentUsersLaunchers()
    {
        File.WriteAllText(UserLauncher, "");
        File.WriteAllText(DesktopLauncher, "");

        Assert.Equal(0, App.RunDirectCommand(new[] { CommandLineArguments.UnregisterCurrentArgument }));

        Assert.False(File.Exists(UserLauncher));
        Assert.False(File.Exists(DesktopLauncher));
    }

    [Fact]
    public void InstallCopiesTheProgramIntoItsVersionFolder()
    {
        var installDir = Path.Combine(_Root, "CodeVROOM");
        var log = Path.Combine(_Root, "install.log");

        Assert.Equal(0, App.RunDirectCommand(new[] { CommandLineBuilder.InstallArg, Path.Combine(installDir, "0.7.0.0"), CommandLineBuilder.LogArg, log }));

        var version = new AppVersionStore(installDir).GetVersion("0.7.0.1", true);
        Assert.True(File.Exists(Path.Combine(version.directory, "MelriLor.dll")));
        Assert.Equal(Path.Combine(version.directory, "MelriLor"), version.ExecutablePath);
        Assert.Contains("Copying", File.ReadAllText(log));
        Assert.False(File.Exists(UserLauncher));
    }

    [Fact]
    public void CloseAllAsksEachRunningInstanceToShutDown()
    {
        string received = null;
        using (PipeUtilities.CreateListener(App.IdePipeName, stream =>
        {
            var reader = new StreamReader(stream);
            received = reader.ReadLine();
            new StreamWriter(stream) { AutoFlush = true }.WriteLine("+OK");
        }))
        {
            Assert.Equal(0, App.RunDirectCommand(new[] { CommandLineArguments.CloseAllArgument }));
        }
        Assert.Equal("shutdown", received);
    }

    [Fact]
    public void RpcSendsItsCommandLineAndFailsOnAnErrorReply()
    {
        string received = null;
        using (PipeUtilities.CreateListener(App.IdePipeName, stream =>
        {
            received = new StreamReader(stream).ReadLine();
            new StreamWriter(stream) { AutoFlush = true }.WriteLine("-Unsupported command");
        }))
        {
            Assert.Equal(1, App.RunDirectCommand(new[] { CommandLineArguments.RpcArgument, "opendoc", "/tmp/a.c" }));
        }
        Assert.Equal("opendoc /tmp/a.c", received);
    }
}
