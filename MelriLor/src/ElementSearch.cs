/// <summary>
/// Defines the command-line switch strings as constants, plus an interface for types that can open
/// a stream on request.
/// </summary>
public static class CommandLineArguments
{
    public const string CloseAllArgument = "--closeall";
    public const string UnregisterCurrentArgument = "--unregister:current";
    public const string UnregisterAllArgument = "--unregister:all";
    public const string RpcArgument = "--rpc";
}

public interface IStreamSource
{
    System.IO.Stream OpenStream();
}
