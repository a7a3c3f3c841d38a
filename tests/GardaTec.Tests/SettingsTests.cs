using System.IO;
using System.Linq;
using Dravidor.IDE.Framework;
using DravidorDevTools.Commands;
using Xunit;

/// <summary>Settings the user changes are kept by the IDE's preference store from one session to the next.</summary>
public class SettingsTests : System.IDisposable
{
	readonly IdeCore _Ide = new IdeCore();

	public void Dispose() => _Ide.Dispose();

	[Fact]
	public void ASettingChangedInOneSessionIsThereInTheNext()
	{
		var first = _Ide.Start();
		first.LoadSettings(null);
		var prefs = first.PreferencesFile.GetPreferences<CommonIDEPreferences>();
		prefs.MarkUnsaved().NewProjectLocation = "/home/user/projects";
		prefs.MarkUnsaved().LastUsedNewProjectType = "Folder Project";
		first.Dispose();

		var next = _Ide.Start();
		next.LoadSettings(null);
		var read = next.PreferencesFile.GetPreferences<CommonIDEPreferences>().Value;
		Assert.Equal(("/home/user/projects", "Folder Project"), (read.NewProjectLocation, read.LastUsedNewProjectType));
	}

	[Fact]
	public void ADamagedSettingsFileGivesTheDefaultsAndIsWrittenAgainOnSave()
	{
		var first = _Ide.Start();
		var folder = Path.Combine(first.AppDataFolder, "Preferences");
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, typeof(CommonIDEPreferences).FullName + ".xml"), "<CommonIDEPreferences><NewProjectLocation>");
		first.LoadSettings(null);
		var prefs = first.PreferencesFile.GetPreferences<CommonIDEPreferences>();
		Assert.Null(prefs.Value.NewProjectLocation);

		prefs.MarkUnsaved().NewProjectLocation = "/srv/projects";
		first.SaveSettings();
		var next = _Ide.Start();
		next.LoadSettings(null);
		Assert.Equal("/srv/projects", next.PreferencesFile.GetPreferences<CommonIDEPreferences>().Value.NewProjectLocation);
	}

	/// <summary>
	/// The terminal's environment editor: Clone on an environment whose variable is being edited
	/// gives a new environment with the variables as edited, while the stored environment keeps
	/// its value until the editor saves.
	/// </summary>
	[Fact]
	public void ACloneOfAnEnvironmentHasItsVariables()
	{
		var stored = new NamedEnvironment { Name = "Target", Records = { new ModifiedEnvirionment.Record { VariableName = "PATH", Value = "/opt/gcc/bin" } } };
		var environments = new EnvironmentManager(new[] { stored });
		environments.SelectedEnvironment.FilteredVariables[0].Value = "/opt/clang/bin";

		environments.CloneEnvironment(environments.SelectedEnvironment);

		var clone = environments.SelectedEnvironment;
		Assert.Equal("Target - Clone", clone.Name);
		Assert.Equal(new[] { "PATH = /opt/clang/bin" }, clone.FilteredVariables.Select(v => v.ToString()));
		Assert.Equal("/opt/gcc/bin", stored.Records.Single().Value);
	}
}
