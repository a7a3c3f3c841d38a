/*
 * Creates and removes Linux launchers for an installed product. CreateShortcuts checks the
 * installed executable, writes .desktop entries into the folders the job selects, and can add a
 * symlink in SymlinkFolder. RemoveShortcuts and the script from WriteUninstallScript undo this,
 * using the folder list from GetShortcutFolders. Creating shortcuts and writing the script only
 * happen when running on Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using MelriLor.Shared;

static class LinuxShortcuts
{
    // A field rather than a constant so that tests can point it at a folder of their own.
    internal static string SymlinkFolder = "/usr/bin";

    // The Desktop Entry spec splits Exec at spaces, so a path holding a reserved character is
    // quoted, with '"', '`', '$' and '\' escaped inside the quotes and each backslash doubled
    // again for the string escaping that the spec applies first.
    static string QuoteExecArgument(string path)
    {
        // A space, quote, shell metacharacter or backslash forces quoting; a plain path such as
        // /opt/app/run is returned unchanged.
        if(path.IndexOfAny(" \t\n\"'\\><~|&;$*?#()`".ToCharArray())<0)
            return path;
        // Example: in /opt/My App/a$b the space forces quoting, $ becomes \$, that backslash is
        // then doubled, and the result is "/opt/My App/a\\$b" with the quotes.
        return "\""+System.Text.RegularExpressions.Regex.Replace(path,"[\"`$\\\\]","\\$0").Replace("\\","\\\\")+"\"";
    }

    /// <summary>
    /// Builds the entry text, then writes it as &lt;ProductName&gt;.desktop only if the folder
    /// already exists. A missing folder is reported on the console and is not created. An existing
    /// file is overwritten.
    /// </summary>
    static void CreateLinuxDesktop(InstallableProductSummary product,string executableFullPath,string folder)
    {
        var base_exe=Path.GetFileNameWithoutExtension(executableFullPath);
        var buf=new System.Text.StringBuilder();
        buf.AppendLine("[Desktop Entry]");
        buf.AppendLine($"Name={product.ProductName}");
        buf.AppendLine($"Exec={QuoteExecArgument(executableFullPath)}");
        // The icon is expected beside the executable, with .png appended to its full name, e.g.
        // /opt/app/run.png.
        buf.AppendLine($"Icon={executableFullPath}.png");
        buf.AppendLine("Terminal=false");
        buf.AppendLine("Type=Application");
        // Uses the file name without its extension, the same base name the program's windows are
        // matched against.
        buf.AppendLine($"StartupWMClass={base_exe}");
        
        if(Directory.Exists(folder))
        {
            var desktopPath=folder + "/" + product.ProductName + ".desktop";
            Console.WriteLine("Creating "+desktopPath+"...");
            File.WriteAllText(desktopPath,buf.ToString());
        }
        else
            Console.WriteLine(folder + " does not exist");
    }

    /// <summary>
    /// Each argument is added to ArgumentList and passed as is, with no shell parsing. The caller
    /// must wait on the returned process.
    /// </summary>
    static Process RunTool(string fileName,params string[] args)
    {
        var info=new ProcessStartInfo(fileName);
        foreach(var arg in args)
            info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    public static void CreateShortcuts(InstallableProductSummary product,InstallationJob job,string targetPath)
    {
        // The installed path goes into the launcher files, so a relative target is rejected before
        // anything is written.
        if(!Path.IsPathRooted(targetPath))
            throw new Exception("Final directory ("+targetPath+") is not rooted");
        
        string app_installed_path=Path.Combine(targetPath,product.MainExeName);
        if(!File.Exists(app_installed_path))
            throw new FileNotFoundException("Missing " + app_installed_path);
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if(job.CreateStartMenuShortcut)
            {
                // For all users the menu launcher goes to the system folder, otherwise to the
                // user's own applications folder. The desktop launcher below always goes to the
                // user's Desktop.
                if(job.InstallForAllUsers)
                    CreateLinuxDesktop(product, app_installed_path, LinuxShortcutPaths.SystemApplicationsDirectory);
                else
                    CreateLinuxDesktop(product, app_installed_path, LinuxShortcutPaths.UserApplicationsDirectory);
            }
            if(job.CreateDesktopShortcut)
            {
                CreateLinuxDesktop(product,app_installed_path,LinuxShortcutPaths.DesktopDirectory);
            }
            if(job.CreateShortSymlink)
            {
                // The link target is the running program's first command-line argument with its
                // extension removed: /opt/x/Setup.exe becomes /opt/x/Setup. and TrimEnd leaves
                // /opt/x/Setup.
                var app_exe_path = Path.ChangeExtension(Environment.GetCommandLineArgs()[0],"").TrimEnd('.');
                string symlinkPath = Path.Combine(SymlinkFolder,product.ExeSymlinkName);

                // ln -sf replaces an existing link. It runs first as the current user; only a
                // non-zero exit repeats it through pkexec, and a second failure throws.
                var res = RunTool("ln","-sf",app_exe_path,symlinkPath);
                res.WaitForExit();

                if (res.ExitCode!=0)
                {
                    res = RunTool("pkexec","ln","-sf",app_exe_path,symlinkPath);
                    res.WaitForExit();
                    if (res.ExitCode!=0)
                        throw new Exception($"Failed to symlink \"{app_exe_path}\" => \"{symlinkPath}\""); 
                }
            }
        }
    }

    public static void UpdateShortcutState(InstallableProductSummary product,bool install_for_all_users)
    {
    }

    /// <summary>
    /// For all users only the system applications folder is returned; per user, the user
    /// applications folder and then the Desktop.
    /// </summary>
    static string[] GetShortcutFolders(bool install_for_all_users) => install_for_all_users ? new[]{LinuxShortcutPaths.SystemApplicationsDirectory} : new[]{LinuxShortcutPaths.UserApplicationsDirectory,LinuxShortcutPaths.DesktopDirectory};

    /// <summary>
    /// Removes what CreateShortcuts made for the mode, as the uninstall script does: the launchers
    /// in the mode's folders and, for all users, the symlink. Missing files are skipped.
    /// </summary>
    public static void RemoveShortcuts(InstallableProductSummary product,bool install_for_all_users)
    {
        foreach(var folder in GetShortcutFolders(install_for_all_users))
        {
            var desktopPath=folder + "/" + product.ProductName + ".desktop";
            if(File.Exists(desktopPath))
            {
                Console.WriteLine("Removing "+desktopPath+"...");
                File.Delete(desktopPath);
            }
        }
        string symlinkPath=Path.Combine(SymlinkFolder,product.ExeSymlinkName);
        // LinkTarget also finds a link whose target is gone, which File.Exists does not.
        if(install_for_all_users && new FileInfo(symlinkPath).LinkTarget!=null)
        {
            Console.WriteLine("Removing "+symlinkPath+"...");
            File.Delete(symlinkPath);
        }
    }

    /// <summary>
    /// Writes uninstall.sh into targetPath with folder and file names fixed at the time of writing,
    /// then waits for chmod so the script is executable on return.
    /// </summary>
    public static void WriteUninstallScript(InstallableProductSummary product,string targetPath,bool install_for_all_users)
    {
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            string[] folders = GetShortcutFolders(install_for_all_users);
            var script=new StringWriter();
            script.WriteLine("#!/bin/sh");
            foreach(var folder in folders)
                script.WriteLine($"test -f \"{folder}/{product.ProductName}.desktop\" && rm -f \"{folder}/{product.ProductName}.desktop\"");
            // This line is written in both modes and removes the symlink with sudo.
            script.WriteLine($"test -f \"{SymlinkFolder}/{product.ExeSymlinkName}\" && sudo rm -f \"{SymlinkFolder}/{product.ExeSymlinkName}\"");
            // BASEDIR is the script's resolved folder, so the script works however it is invoked.
            script.WriteLine("BASEDIR=\"$(dirname \"$(realpath \"$0\")\")\"");
            // Each subfolder holding the main executable is asked to close all instances. The
            // script exits if that fails; otherwise the subfolder is deleted.
            script.WriteLine("for SUBDIR in \"$BASEDIR\"/*; do");
            script.WriteLine("  if [ -f \"$SUBDIR/" + product.MainExeName + "\" ]; then");
            script.WriteLine("    echo Closing \"$(basename \"$SUBDIR\")\"...");
            script.WriteLine($"    \"$SUBDIR/{product.MainExeName}\" --closeall || exit 1");
            script.WriteLine("    rm -rf \"$SUBDIR\"");
            script.WriteLine("  fi");
            script.WriteLine("done");
            script.WriteLine("rm -f \"$BASEDIR/InstallJob.xml\"");
            script.WriteLine("rm -f \"$BASEDIR/version.txt\"");
            script.WriteLine("rm -f \"$BASEDIR/uninstall.sh\"");
            // rm -d removes BASEDIR only if nothing else is left in it.
            script.WriteLine("rm -d \"$BASEDIR\"");
            string scriptPath=Path.Combine(targetPath,"uninstall.sh");
            File.WriteAllText(scriptPath,script.ToString());
            RunTool("chmod","755",scriptPath).WaitForExit();
        }
    }
}
