using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dravidor.Core.Settings;

/// <summary>
/// The program's command line: switches ("/name" or "-name", also with a ":value" or "=value"
/// setting) and positional arguments. Platform2 tells the platform the program runs on.
/// </summary>
public class CommandLineOptions
{
    readonly string[] _args;
    readonly bool _windowsStyle;

    public CommandLineOptions(string[] args, bool windowsStyle)
    {
        _args = args ?? Array.Empty<string>();
        _windowsStyle = windowsStyle;
    }

    public static HostPlatform Platform2
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return HostPlatform.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return HostPlatform.MacOS;
            return HostPlatform.Linux;
        }
    }

    bool IsSwitch(string arg) => arg.StartsWith("-") || (_windowsStyle && arg.StartsWith("/"));

    static string SwitchName(string arg)
    {
        string name = arg.TrimStart('-', '/');
        int idx = name.IndexOfAny(new[] { ':', '=' });
        return idx < 0 ? name : name.Substring(0, idx);
    }

    static string Normalize(string name) => name.TrimStart('-', '/');

    public bool HasSwitch(string name) => _args.Any(a => IsSwitch(a) && string.Equals(SwitchName(a), Normalize(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds "/name:value" and splits the value at its first ':' into two parts; a switch without
    /// a value gives two nulls.
    /// </summary>
    public bool HasSwitch(string name, out string value, out string secondValue)
    {
        value = secondValue = null;
        var arg = _args.FirstOrDefault(a => IsSwitch(a) && string.Equals(SwitchName(a), Normalize(name), StringComparison.OrdinalIgnoreCase));
        if (arg == null)
            return false;
        string body = arg.TrimStart('-', '/');
        int idx = body.IndexOfAny(new[] { ':', '=' });
        if (idx >= 0)
        {
            value = body.Substring(idx + 1);
            int idx2 = value.IndexOf(':');
            if (idx2 >= 0)
            {
                secondValue = value.Substring(idx2 + 1);
                value = value.Substring(0, idx2);
            }
        }
        return true;
    }

    public bool HasSetting(string name) => HasSwitch(name);

    public string[] GetPositionalArgs() => _args.Where(a => !IsSwitch(a)).ToArray();
}
