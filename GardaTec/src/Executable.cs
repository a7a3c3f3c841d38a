using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;

/// <summary>A command to run: its command line, its working directory and its environment.</summary>
public class Executable
{
	public Executable(string commandLine, DocumentPath workingDirectory, ModifiedEnvirionment environment)
	{
		CommandLine = commandLine;
		WorkingDirectory = workingDirectory;
		Environment = environment;
	}

	public string CommandLine { get; }
	/// <summary>Where the command runs; not valid when it runs where it is started.</summary>
	public DocumentPath WorkingDirectory { get; }
	public ModifiedEnvirionment Environment { get; }

	/// <summary>
	/// Writes a script that sets the environment, enters the working directory and runs the
	/// command: a batch file on Windows, a shell script elsewhere.
	/// </summary>
	public void WriteScript(TextWriter writer, bool windows)
	{
		if (!windows)
			writer.WriteLine("#!/bin/sh");
		// Values name other variables the Windows way (%PATH%); a shell script names them ${PATH}.
		foreach (var v in Environment?.Records ?? Enumerable.Empty<ModifiedEnvirionment.Record>())
			writer.WriteLine(windows ? $"set {v.VariableName}={v.Value}" : $"export {v.VariableName}=\"{Regex.Replace(v.Value ?? "", "%([A-Za-z_][A-Za-z0-9_]*)%", m => "${" + m.Groups[1].Value + "}")}\"");
		if (!string.IsNullOrEmpty(WorkingDirectory.FullPath))
			writer.WriteLine(windows ? $"cd /d \"{WorkingDirectory.FullPath}\"" : $"cd '{WorkingDirectory.FullPath.Replace("'", "'\\''")}'");
		writer.WriteLine(CommandLine);
	}

	/// <summary>The file name of the program the command runs ("blinky.elf"), or null without a command.</summary>
	public string TryFormat()
	{
		string program = Pluralizer.SplitArguments(CommandLine ?? "").FirstOrDefault();
		return string.IsNullOrEmpty(program) ? null : Path.GetFileName(program);
	}

	/// <summary>The command as a step of a project's command list: the program, its arguments, the working directory and the environment.</summary>
	public CommandLineAction ToCommandLineAction()
	{
		string[] args = Pluralizer.SplitArguments(CommandLine ?? "");
		return new CommandLineAction
		{
			Command = args.FirstOrDefault(),
			Arguments = string.Join(" ", args.Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
			WorkingDirectory = WorkingDirectory.FullPath,
			Environment = Environment,
		};
	}

	public override string ToString() => CommandLine;
}
