/*
 * Supplies the product description, building it on first access and caching it in a static field
 * for later calls; the version is read from this assembly, and two project file extensions are
 * listed for registration.
 */
using MelriLor.Shared;
using System.Reflection;

public static class ProductCatalog
{
	public static Assembly GetAssembly() => typeof(ProductCatalog).Assembly;
	
	static InstallableProductSummary? _ProductSummary;
	public static InstallableProductSummary ProductSummary => _ProductSummary ??= new InstallableProductSummary
	{
		ProductName = "CodeVROOM",
		ProductVersion = GetAssembly().GetName().Version.ToString(),
		MainExeName = "MelriLor",
		ExeSymlinkName = "codevroom",
		ProductURL = "https://www.product-site.example/",
		ShellProgID = "Dravidor.CodeVROOM.Project",
		FileExtensions =
		[
			new() { Extension = ".sysproj", Description = "CodeVROOM Project" },
			new() { Extension = ".sysworkspace", Description = "CodeVROOM workspace" },
		]
	};
}
