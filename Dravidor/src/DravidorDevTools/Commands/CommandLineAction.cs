namespace DravidorDevTools.Commands
{
    /// <summary>A custom step of a project: something run before, after or instead of a build.</summary>
    public abstract class CustomActionBase
    {
    }

    /// <summary>A program run with arguments in a working directory.</summary>
    public class CommandLineAction : CustomActionBase
    {
        public string Command { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>Left out when the project runs its list of build or clean commands.</summary>
        public bool SkipWhenRunningCommandList { get; set; }
        /// <summary>The changes to the environment the command runs with, or null.</summary>
        public ModifiedEnvirionment Environment { get; set; }

        /// <summary>A copy that can be edited while this one stays as it is (the environment is shared).</summary>
        public CommandLineAction Clone() => (CommandLineAction)MemberwiseClone();
    }

    /// <summary>The machine that commands run on when it is not this one.</summary>
    public class RemoteHostSettings
    {
        public string HostName { get; set; }

        /// <summary>True for settings that name a remote machine.</summary>
        public static bool IsValid(RemoteHostSettings settings) => !string.IsNullOrEmpty(settings?.HostName);
    }
}
