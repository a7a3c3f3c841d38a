/*
 * Holds the installer's options as an XML-serialisable, observable object. Each option setter
 * raises PropertyChanged so bound views refresh. SaveTo writes the job to an XML file and Load
 * reads one back, throwing FileNotFoundException when the file is absent. Clone produces a shallow
 * copy of the current settings.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace MelriLor.Shared;

public class InstallationJob : INotifyPropertyChanged
{
	public class LabelCollection
	{
		public string CreateStartMenuShortcutLabel => "Create a Start menu shortcut";
		public string CreateShellContextMenusLabel => "Add 'Open with' command to Gnome desktop";
		
		public bool CanAssociateWithExtensions => false;
		public bool CanCreateSbinSymlink => true;
	}
			   
	/// <summary>
	/// Excluded from XML, so the fixed labels are neither written out nor read back.
	/// </summary>
	[XmlIgnore]
	public LabelCollection Labels { get; } = new();
	
	private string _DestinationDirectory;
	public string DestinationDirectory { get => _DestinationDirectory; set { _DestinationDirectory = value; OnPropertyChanged(nameof(DestinationDirectory)); } }
	
	private bool _InstallForAllUsers;
	public bool InstallForAllUsers { get => _InstallForAllUsers; set { _InstallForAllUsers = value; OnPropertyChanged(nameof(InstallForAllUsers)); } }

	/// <summary>
	/// Shortcut, association and context-menu options default to on, so a new job, or a loaded file
	/// lacking these elements, keeps them true.
	/// </summary>
	private bool _CreateDesktopShortcut = true;
	public bool CreateDesktopShortcut { get => _CreateDesktopShortcut; set { _CreateDesktopShortcut = value; OnPropertyChanged(nameof(CreateDesktopShortcut)); } }

	private bool _CreateStartMenuShortcut = true;
	public bool CreateStartMenuShortcut { get => _CreateStartMenuShortcut; set { _CreateStartMenuShortcut = value; OnPropertyChanged(nameof(CreateStartMenuShortcut)); } }

	private bool _AssociateWithFileExtensions = true;
	public bool AssociateWithFileExtensions { get => _AssociateWithFileExtensions; set { _AssociateWithFileExtensions = value; OnPropertyChanged(nameof(AssociateWithFileExtensions)); } }

	private bool _CreateShellContextMenus = true;
	public bool CreateShellContextMenus { get => _CreateShellContextMenus; set { _CreateShellContextMenus = value; OnPropertyChanged(nameof(CreateShellContextMenus)); } }
	
	private bool _CreateShortSymlink;
	public bool CreateShortSymlink { get => _CreateShortSymlink; set { _CreateShortSymlink = value; OnPropertyChanged(nameof(CreateShortSymlink)); } }

	/// <summary>
	/// The icon file, relative to the application folder, that the splash window shows.
	/// </summary>
	public string ApplicationIconFile { get; set; }

	public event PropertyChangedEventHandler PropertyChanged;
	private void OnPropertyChanged(string name) { PropertyChanged?.Invoke(this, new(name)); }
	
	/// <summary>
	/// A public field rather than a property, so changing it raises no notification, yet
	/// XmlSerializer still writes and reads it.
	/// </summary>
	public bool IsUnattended;

	public void SaveTo(string filePath)
	{
		var x = new XmlSerializer(typeof(InstallationJob));
		// File.Create truncates an existing file, so an earlier job at this path is replaced
		// entirely.
		using (var f = File.Create(filePath))
			x.Serialize(f, this);
	}

	public static InstallationJob Load(string filePath)
	{
		if (!File.Exists(filePath))
			throw new FileNotFoundException("Missing " + filePath);
		var x = new XmlSerializer(typeof(InstallationJob));
		using (var f = File.OpenRead(filePath))
			return (InstallationJob)x.Deserialize(f);
	}
	
	/// <summary>
	/// Shallow copy: strings and the Labels instance are shared, and the clone keeps the same
	/// PropertyChanged handlers.
	/// </summary>
	public InstallationJob Clone() => (InstallationJob)MemberwiseClone();

}
