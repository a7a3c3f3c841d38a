using System.IO;
using DravidorDevTools.Commands;

namespace DravidorDevTools.Building
{
    public class AdvancedBuildLog
    {
        /// <summary>
        /// Writes a command line into a shell script (or a batch file) that changes to its working
        /// directory and runs it.
        /// </summary>
        public static void DumpCommandLineToBatchFile(CommandLineAction action, bool shellScript, string fileName)
        {
            string command = string.IsNullOrEmpty(action.Arguments) ? Quote(action.Command) : Quote(action.Command) + " " + action.Arguments;
            using var writer = new StreamWriter(fileName);
            if (shellScript)
            {
                writer.NewLine = "\n";
                writer.WriteLine("#!/bin/sh");
                if (!string.IsNullOrEmpty(action.WorkingDirectory))
                    writer.WriteLine("cd \"" + action.WorkingDirectory + "\" || exit 1");
            }
            else
            {
                writer.NewLine = "\r\n";
                writer.WriteLine("@echo off");
                if (!string.IsNullOrEmpty(action.WorkingDirectory))
                    writer.WriteLine("cd /d \"" + action.WorkingDirectory + "\"");
            }
            writer.WriteLine(command);
        }

        static string Quote(string path) => path != null && path.Contains(' ') && !path.StartsWith("\"") ? "\"" + path + "\"" : path;
    }
}
