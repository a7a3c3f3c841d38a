namespace MelriLor.Shared;

/// <summary>
/// What the installation steps need to know of a product: its names, the executable that the
/// shortcuts start and the file types it opens. ProductCatalog gives the one for this program.
/// </summary>
public class InstallableProductSummary
{
	public string ProductName { get; set; }
	public string ProductVersion { get; set; }
	/// <summary>
	/// The file name of the main executable inside its version folder, without extension.
	/// </summary>
	public string MainExeName { get; set; }
	public string ExeSymlinkName { get; set; }
	public string ProductURL { get; set; }
	public string ShellProgID { get; set; }
	public AssociatedFileExtension[] FileExtensions { get; set; }
}
