/// <summary>
/// Two plain value holders. CommandContext bundles a command's directory, environment, cancellation
/// registration and export flags. CommandTarget2 pairs an Executable with a TerminalDimensions
/// value, kept in a field named Environment.
/// </summary>
public struct CommandContext
{
	public DravidorDevTools.Documents.DocumentPath Directory;
	public DravidorDevTools.Commands.ModifiedEnvirionment Environment;
	public CancellationRegistration Flags;
	public ExportFlags Terminal;

	public CommandContext(DravidorDevTools.Documents.DocumentPath directory, DravidorDevTools.Commands.ModifiedEnvirionment environment, CancellationRegistration flags, ExportFlags terminal)
	{
		Directory = directory;
		Environment = environment;
		Flags = flags;
		Terminal = terminal;
	}
}

public struct CommandTarget2
{
	public readonly Executable Command;
	public readonly TerminalDimensions Environment;

	public CommandTarget2(Executable command, TerminalDimensions environment)
	{
		Command = command;
		Environment = environment;
	}
}
