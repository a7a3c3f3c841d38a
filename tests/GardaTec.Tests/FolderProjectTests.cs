using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces.ProjectSystem;
using DravidorDevTools.Commands;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.RegularExpressions;
using GardaTec.Build;
using Xunit;

/// <summary>A folder opened as a workspace, as the IDE's Open Folder does, and built by the IDE's Build.</summary>
public class FolderProjectTests : IDisposable
{
	readonly string _Folder = Directory.CreateTempSubdirectory("folderproject").FullName;
	readonly IdeCore _Core = new IdeCore();

	public void Dispose()
	{
		_Core.Dispose();
		Directory.Delete(_Folder, true);
	}

	[AvaloniaFact]
	public void AFolderOpenedAsAWorkspaceListsItsFiles()
	{
		File.WriteAllText(Path.Combine(_Folder, "main.c"), "int main(void) { return 0; }\n");
		Directory.CreateDirectory(Path.Combine(_Folder, "src"));
		var ide = _Core.Start();
		ide.workspace.OpenWorkspaceFile(_Folder, false);

		Assert.IsType<FolderProject>(Assert.Single(ide.workspace.Projects));
		// The files window shows the workspace, its project (expanded), then the project's folders and files.
		string name = Path.GetFileName(_Folder);
		var shown = DebuggedFolder.WaitFor(() => ide.workspace.ViewManager.LinearNodeCollection?.OfType<OuterFileTreeNode>().Select(n => n.Model.Label).ToArray() is string[] labels && labels.Length == 4 ? labels : null);
		Assert.Equal(new[] { name, name, "src", "main.c" }, shown);
	}

	[AvaloniaFact]
	public void BuildRunsTheConfiguredCommandAndItsMessagesReachTheErrorList()
	{
		File.WriteAllText(Path.Combine(_Folder, "main.c"), "int main(void)\n{\n\tint unused;\n\treturn missing;\n}\n");
		// The project's settings as its properties page saves them: a build command and the rule that finds gcc's messages.
		var settings = new ProjectModels.FolderBasedProject { CommonProperties = new CommonProjectProperties { BuildMessageRegexes = new RegularExpressionSheet { Items = new[] { new RegularExpressionSheet.Rule
		{
			SchemaID = "BuildMessage",
			RegularExpression = @"^(.*):(\d+):(\d+): (error|warning): (.*)$",
			Mappings = new[] { ("FilePath", 1), ("StartingLine", 2), ("StartingColumn", 3), ("MessageType", 4), ("MessageText", 5) }.Select(m => new RegularExpressionSheet.FieldMapping { Field = m.Item1, GroupIndex = m.Item2 }).ToArray(),
		} } } } };
		settings.Configurations.Add(new ProjectModels.FolderBasedProject.Configuration { Name = "Debug", BuildCommands = new SimpleCustomActionList { new CommandLineAction { Command = "gcc", Arguments = "-Wall -c main.c" } } });
		using (var file = File.Create(Path.Combine(_Folder, Path.GetFileName(_Folder) + ".sysproj")))
			ConfigSerializer.Write(settings, file);
		var ide = _Core.Start();
		ide.workspace.OpenWorkspaceFile(_Folder, false);

		bool? succeeded = null;
		ide.WorkspaceCommands.BuildAll(ok => succeeded = ok);
		DebuggedFolder.WaitFor(() => succeeded.HasValue ? "" : null);
		Assert.False(succeeded, "gcc fails on the error");

		// The error list shows the messages of the build source it has selected.
		var messages = ide.WorkspaceCommands.MessageSourceList.SelectedMessageSource.GetBuildLog().AllMessages.Select(m => m.Record).ToArray();
		Assert.Equal(new[] { ParsedBuildMessageType.Warning, ParsedBuildMessageType.Error }, messages.Select(m => m.Type).OrderBy(t => t));
		var error = messages.Single(m => m.Type == ParsedBuildMessageType.Error);
		Assert.Contains("missing", error.Text);
		Assert.Equal(Path.Combine(_Folder, "main.c"), error.PrimaryLocation.File.FullPath);
		Assert.Equal(3, error.PrimaryLocation.Position.Line);
	}

	[AvaloniaFact]
	public void TheBuildLogIsLaidOutBeforeABuildGivesItALog()
	{
		// The Output window shows its build log before the first build, when the log has no document yet.
		var log = new AdvancedBuildLogPresenter();
		var window = new Window { Width = 400, Height = 200, Content = log };
		window.Show();
		Dispatcher.UIThread.RunJobs();

		Assert.Null(log.Document);
		Assert.True(log.IsArrangeValid);
	}

	[AvaloniaFact]
	public void ALogThatTheBuildLogNoLongerShowsStopsRepaintingIt()
	{
		// The Output window gives its build log each build's new log document.
		var first = new BuildLogDocument(null);
		var second = new BuildLogDocument(null);
		var log = new AdvancedBuildLogPresenter { Document = first };
		log.Document = second;

		var searched = typeof(BuildLogDocument).GetField("_SearchPerformed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		Assert.Null(searched.GetValue(first));
		Assert.Single(((Delegate)searched.GetValue(second)).GetInvocationList());
	}
}
