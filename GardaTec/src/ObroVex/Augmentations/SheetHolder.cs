using System;

namespace ObroVex.Augmentations
{
	/// <summary>
	/// A sheet (guidelines, techniques, edit templates) loaded from an XML file, kept together with
	/// the file it is saved back to.
	/// </summary>
	public class SheetHolder<T> where T : class, new()
	{
		readonly T _Sheet;
		readonly string _Path;

		public SheetHolder(T sheet, string path)
		{
			_Sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
			_Path = path;
		}

		/// <summary>
		/// The sheet of the XML file at <paramref name="path"/>, held with that path so it can be saved
		/// back; a missing file gives an empty sheet (written on the first save), a file that cannot be
		/// read gives null.
		/// </summary>
		public static SheetHolder<T> LoadOrNull(string path, SheetLoadMode mode)
		{
			try
			{
				return new SheetHolder<T>(ConfigSerializer.LoadPackagedXMLFileOrNull<T>(path, mode) ?? new T(), path);
			}
			catch (Exception)
			{
				return null;
			}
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
