/// <summary>
/// The path conventions of a platform: Windows paths, Unix paths on Linux or macOS, or paths
/// normalized to forward slashes.
/// </summary>
public enum PathMode
{
	Windows,
	Linux,
	MacOS,
	Normalized,
	Unix = Linux,
	Mac = MacOS,
}
