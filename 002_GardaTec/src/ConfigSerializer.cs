using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Reads and writes objects as XML files (workspace snapshots, state caches, layouts, preference
/// pages) through XmlSerializer. extraTypes names the derived types that the file may hold.
/// </summary>
public static class ConfigSerializer
{
	static XmlSerializer CreateSerializer(Type type, Type[] extraTypes) => new XmlSerializer(type, extraTypes ?? Array.Empty<Type>());

	public static void Serialize<T>(T obj, Stream stream, Type[] extraTypes)
	{
		using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false }))
			CreateSerializer(obj?.GetType() ?? typeof(T), extraTypes).Serialize(writer, obj);
	}

	public static T Deserialize<T>(Stream stream, Type[] extraTypes)
	{
		using (var reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false }))
			return (T)CreateSerializer(typeof(T), extraTypes).Deserialize(reader);
	}

	/// <summary>
	/// Writes the file through a temporary file next to it, so a failed write leaves the old file
	/// in place. The folder is created when missing.
	/// </summary>
	public static void Save(object obj, string path, Type[] extraTypes)
	{
		var dir = Path.GetDirectoryName(Path.GetFullPath(path));
		Directory.CreateDirectory(dir);
		var tmp = path + ".tmp";
		using (var fs = File.Create(tmp))
			Serialize(obj, fs, extraTypes);
		File.Move(tmp, path, true);
	}

	public static T Load<T>(string path, Type[] extraTypes = null)
	{
		using (var fs = File.OpenRead(path))
			return Deserialize<T>(fs, extraTypes);
	}
}
