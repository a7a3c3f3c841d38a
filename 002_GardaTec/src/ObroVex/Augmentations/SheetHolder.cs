using System;

namespace ObroVex.Augmentations
{
	/// <summary>
	/// A sheet (guidelines, techniques, edit templates) loaded from an XML file, kept together with
	/// the file it is saved back to.
	/// </summary>
	public class SheetHolder<T> where T : class
	{
		readonly T _Sheet;
		readonly string _Path;

		public SheetHolder(T sheet, string path)
		{
			_Sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
			_Path = path;
		}

		public T GetSheet() => _Sheet;

		public T ListRules() => _Sheet;

		/// <summary>
		/// Writes the sheet back to its file; a sheet that came from no file is not written.
		/// </summary>
		public void SaveChanges()
		{
			if (_Path != null)
				ConfigSerializer.Save(_Sheet, _Path, Array.Empty<Type>());
		}

		public void SaveIfMapped() => SaveChanges();
	}

	/// <summary>
	/// How ConfigSerializer.LoadPackagedXMLFileOrNull reads a packaged sheet.
	/// </summary>
	public enum SheetLoadMode
	{
		UseMatchingBinXMLContract,
	}
}
