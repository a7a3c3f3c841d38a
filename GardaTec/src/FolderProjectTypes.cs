using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DravidorDevTools.Commands;

/// <summary>The ID a project engine registers under (e.g. "builtin:folder"); workspaces store it per project.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ProjectTypeIdAttribute : Attribute
{
	public ProjectTypeIdAttribute(string id) => ID = id;

	public string ID { get; }
}

/// <summary>The name of a project engine's project type and its priority among the engines that can open a path.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ProjectTypeAttribute : Attribute
{
	public ProjectTypeAttribute(string name, int score)
	{
		Name = name;
		Score = score;
	}

	public string Name { get; }
	public int Score { get; }
}

/// <summary>
/// The provider of a project's own documents (its property pages): IDocumentContainer.Toolbar.
/// The workspace opens a project-based virtual document through it.
/// </summary>
public interface IEditorHost2
{
}

/// <summary>Integers written in as few bytes as they need: 7 bits a byte, low bits first, the high bit set on every byte but the last.</summary>
public static class PackedIntegers
{
	public static void Write(BinaryWriter writer, int value)
	{
		uint v = (uint)value;
		while (v >= 0x80)
		{
			writer.Write((byte)(v | 0x80));
			v >>= 7;
		}
		writer.Write((byte)v);
	}
}

namespace DravidorDevTools.Commands
{
	/// <summary>The custom steps of a project configuration (its build or clean commands), as stored in the project file.</summary>
	[XmlInclude(typeof(CommandLineAction))]
	public class SimpleCustomActionList : List<CustomActionBase>
	{
		public SimpleCustomActionList()
		{
		}

		public SimpleCustomActionList(IEnumerable<CustomActionBase> actions)
			: base(actions ?? Array.Empty<CustomActionBase>())
		{
		}
	}

	public static class CommandLineActionExtensions
	{
		/// <summary>
		/// The action as the command the workspace runs: the command (quoted when it holds a space)
		/// with its arguments, in the action's working directory, with its environment.
		/// </summary>
		public static Executable ToPortableProcessRequest(this CommandLineAction action)
		{
			var command = action.Command ?? "";
			if (command.Contains(' ') && !command.StartsWith("\""))
				command = "\"" + command + "\"";
			var commandLine = string.IsNullOrEmpty(action.Arguments) ? command : command + " " + action.Arguments;
			return new Executable(commandLine, new DravidorDevTools.Documents.DocumentPath(action.WorkingDirectory), action.Environment);
		}

		/// <summary>
		/// The action as it runs for a project: its working directory taken relative to the
		/// project folder (the folder itself when the action names none).
		/// </summary>
		public static CommandLineAction WithFullPath(this CommandLineAction action, string projectDirectory)
		{
			if (action == null)
				return null;
			var dir = action.WorkingDirectory;
			if (string.IsNullOrEmpty(dir))
				dir = projectDirectory;
			else if (!Path.IsPathRooted(dir) && projectDirectory != null)
				dir = Path.Combine(projectDirectory, dir);
			var copy = action.Clone();
			copy.WorkingDirectory = dir;
			return copy;
		}
	}
}
