using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using Xunit;

public class CommandSystemTests
{
	/// <summary>The IDE's own shell, recording what it raises.</summary>
	class Shell
	{
		public readonly DiagnosticsLogger Logger = new DiagnosticsLogger();
		public readonly List<DiagnosticsLogger.LogEntry> Entries = new List<DiagnosticsLogger.LogEntry>();
		public readonly List<Exception> Errors = new List<Exception>();

		public Shell()
		{
			Logger.EntryLogged += Entries.Add;
			Logger.ErrorLogged += Errors.Add;
		}
	}

	[CommandGroup("Editor.Review", MenuPath = "_Edit/Review")]
	class ReviewCommands : ISystematicCommandTargetWithNewCommands
	{
		public readonly List<string> Calls = new List<string>();

		[VisibleCommand("Edit/Move Up")]
		public void MoveUp(CommandContext2 context) => Calls.Add("up");

		[Command("Go to Next Change", false)]
		[CommandVariant("Go to Previous Change", true)]
		public void Navigate(CommandContext2 context, bool previous) => Calls.Add(previous ? "previous" : "next");

		[VisibleCommand("Accept", ContextMenuPath = "Editor/Review/")]
		public void Accept(CommandContext2 context) => throw new InvalidOperationException("nothing to accept");

		[RetireCommand]
		public void Retired(CommandContext2 context) => Calls.Add("retired");

		public void NotACommand(int value) => Calls.Add("helper");
	}

	class Unmarked : ISystematicCommandTargetWithNewCommands
	{
		public void Run(CommandContext2 context)
		{
		}
	}

	[Fact]
	public void FindsTheCommandsThatTheAttributesDeclareAndRunsThem()
	{
		var shell = new Shell();
		var host = new CommandHost(shell.Logger);
		var target = new ReviewCommands();
		var root = new ObjectNode(host, null, null, null);
		var bindings = host.registry.CollectTargets(root, target);

		var entry = Assert.Single(bindings).entry;
		Assert.Equal("_Edit/Review", entry.ContextName);
		Assert.Equal(new[] { "Editor.Review.MoveUp()", "Editor.Review.GotoNextChange()", "Editor.Review.GotoPreviousChange()", "Editor.Review.Accept()" },
			entry.Commands.Select(c => c.StatusKey).ToArray());
		Assert.Equal("Editor/Review/Accept", entry.Commands[3].options.ContextMenuPath);

		foreach (var command in entry.Commands)
			bindings[0].Execute(command);
		Assert.Equal(new[] { "up", "next", "previous" }, target.Calls);
		Assert.IsType<InvalidOperationException>(Assert.Single(shell.Errors).InnerException);
	}

	[Fact]
	public void IgnoresTargetsWithoutAGroupAttribute()
	{
		var shell = new Shell();
		var host = new CommandHost(shell.Logger);
		Assert.Empty(host.registry.CollectTargets(new ObjectNode(host, null, null, null), new Unmarked()));
		Assert.Contains("does not have a CommandTargetAttributeBase-derived attribute", Assert.Single(shell.Entries).Message);
	}

	[Fact]
	public void KeyBindingsSurviveTheSettingsTreeAndReachTheCommands()
	{
		var map = new CommandMap();
		map.Set("Editor.Review.GotoNextChange()", new ICommandArgs(PortableKeyCode.F8, PortableKeyModifiers.Ctrl | PortableKeyModifiers.Shift));
		var loaded = new CommandMap();
		loaded.Load(map.ToFolder());
		Assert.True(loaded.TryGetKeys("Editor/Review/GotoNextChange()", out var keys));
		Assert.Equal("Ctrl+Shift+F8", keys.Primary.ToString());
		Assert.False(keys.Secondary.zns2());

		var host = new CommandHost(new Shell().Logger);
		host.registry.CollectTargets(new ObjectNode(host, null, null, null), new ReviewCommands());
		host.registry.CommandTree = loaded;
		var command = host.registry.Entries.Single().Commands.Single(c => c.StatusKey == "Editor.Review.GotoNextChange()");
		Assert.Equal(PortableKeyCode.F8, command.Status.Primary.djo1);
	}

	enum StatusCategory
	{
		Parsing,
	}

	class Document : DocumentHostBase
	{
		public Document(SystematicScope node) : base(node)
		{
		}
	}

	[Fact]
	public void StatusReportsAndErrorsReachTheShellOfTheirNode()
	{
		var shell = new Shell();
		var host = new CommandHost(shell.Logger);
		var document = new Document(ErrorReporter.CreateChild(new ObjectNode(host, null, null, null), "Editor"));
		Assert.Same(document, ((ObjectNode)document.SystematicNode).Target);

		ErrorReporter.ReportStatus(document, StatusCategory.Parsing, "Parsing main.c...", LogFlags.None);
		ErrorReporter.ReportException(document, new FormatException("bad token"), "failed to parse main.c");

		Assert.Equal(2, shell.Entries.Count);
		Assert.Equal("Parsing main.c...", shell.Entries[0].Message);
		Assert.Equal(StatusCategory.Parsing, shell.Entries[0].Payload);
		Assert.Equal("Editor", ((CommandNode)shell.Entries[0].Source).GetPath());
		Assert.Equal(LogFlags.Error, shell.Entries[1].Severity);
		Assert.StartsWith("failed to parse main.c: System.FormatException: bad token", shell.Entries[1].Message);

		document.Dispose();
		Assert.Null(((ObjectNode)document.SystematicNode).Target);
	}
}
