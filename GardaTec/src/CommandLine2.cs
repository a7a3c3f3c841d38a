/// <summary>
/// Immutable pairing of an executable with the argument string it is run with.
/// </summary>
public struct CommandLine2
{
    public readonly string Arguments;
    public readonly Executable Program;

    public CommandLine2(Executable program, string arguments)
    {
        Program = program;
        Arguments = arguments;
    }
}
