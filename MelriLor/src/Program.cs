/*
 * Helper invocations run first and exit. On Linux, a sibling launcher assembly takes over when
 * present. Otherwise direct commands are handled, then the Avalonia desktop app starts; a failure
 * in the earlier stages is printed and falls through to that startup.
 */
using Avalonia;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

public class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            if (PrivilegeHelper.TryRunHelperCommand(args))
                return;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // For /opt/x/MelriLor.dll, ChangeExtension gives "/opt/x/MelriLor.", trimming
                // leaves "/opt/x/MelriLor", so the path becomes "/opt/x/MelriLorLauncher.dll".
                string launcherPath = Path.ChangeExtension(typeof(Program).Assembly.Location, "").TrimEnd('.') + "Launcher.dll";
                if (File.Exists(launcherPath))
                {
                    Assembly.LoadFrom(launcherPath).GetType("MelriLorLauncher.Program").GetMethod("Main").Invoke(null, new object[] { args });
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Logging instead of rethrowing lets the built-in app start when the launcher is
            // missing or fails.
            Console.WriteLine(ex.ToString());
        }

        if (MelriLor.App.TryHandleDirectCommands())
            return;

        // The launcher ends with the code its lifetime is shut down with (1 when the IDE cannot load).
        Environment.ExitCode = CreateAppBuilder().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder CreateAppBuilder()
        => AppBuilder.Configure<MelriLor.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
