/*
 * Supplies the Linux folders for .desktop launchers: the fixed system-wide applications folder,
 * plus the per-user applications and Desktop folders, recomputed from the home directory on each
 * read.
 */
using System;
using System.IO;
using MelriLor.Shared;

static class LinuxShortcutPaths
{
    public static string SystemApplicationsDirectory => "/usr/share/applications";
    public static string UserApplicationsDirectory => Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),".local/share/applications");
    public static string DesktopDirectory => Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),"Desktop");
}
