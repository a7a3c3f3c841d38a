namespace DravidorDevTools.Commands
{
	/// <summary>An environment preset the user picks by name in the terminal.</summary>
	public class NamedEnvironment : ModifiedEnvirionment
	{
		public string Name;

		public override string ToString() => Name;
	}
}
