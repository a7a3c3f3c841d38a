namespace DravidorDevTools.Commands
{
	public static class CommandLineActionExtensions
	{
		/// <summary>
		/// The command an action runs: its command followed by its arguments, in its working
		/// directory, with the environment changes given (none when null).
		/// </summary>
		public static Executable ToPortableProcessRequest(this CommandLineAction action, ModifiedEnvirionment environment = null)
		{
			string commandLine = string.IsNullOrEmpty(action.Arguments) ? action.Command : action.Command + " " + action.Arguments;
			return new Executable(commandLine, action.WorkingDirectory, environment);
		}
	}
}
