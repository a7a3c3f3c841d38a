/*
 * Holds what a project offers a smart terminal: a fixed array of built-in artifacts, plus settings
 * and local preferences that callers set. Artifacts share only an icon and a name, and come as
 * environments, directories or commands, each built on an existing model type.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using DravidorDevTools.Terminal;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Terminal
{
	public class ProjectLevelSmartTerminalContext
	{
		public readonly IProjectLevelArtifact[] BuiltInArtifacts;

		public ProjectLevelSmartTerminalContext(IEnumerable<IProjectLevelArtifact> artifacts)
		{
			BuiltInArtifacts = artifacts.EnsureNotNull().ToArray();
		}

		public CommonTerminalSettings Settings { get; set; }

		public SmartTerminalPreferences LocalPreferences { get; set; }

		public class NamedEnvironmentWithIcon : NamedEnvironment, IProjectLevelArtifact
		{
			public BuildArtifactIcon Icon { get; set; }

			/// <summary>
			/// The explicit implementation maps the interface's Name onto the inherited environment
			/// name.
			/// </summary>
			string IProjectLevelArtifact.Name => base.Name;
		}

		public class NamedDirectory : SmartTerminalPreferences.DirectoryHistoryEntry, IProjectLevelArtifact
		{
			public string Name { get; set; }
			public BuildArtifactIcon Icon { get; set; }
		}

		public class NamedCommand : SmartTerminalPreferences.CommandHistoryEntry, IProjectLevelArtifact
		{
			public ModifiedEnvirionment Environment;

			public string Name { get; set; }
			public DocumentPath Directory { get; set; }
			public BuildArtifactIcon Icon { get; set; }

			public Executable ToPortableCommand()
			{
				// Uses this class's Directory, not the inherited WorkingDirectory, together with
				// the inherited CommandLine.
				return new Executable(CommandLine, Directory, Environment);
			}
		}

		public enum BuildArtifactIcon
		{
			None,
			Build,
			Linux,
			Windows,
		}

		public interface IProjectLevelArtifact
		{
			BuildArtifactIcon Icon { get; }
			string Name { get; }
		}
	}
}
