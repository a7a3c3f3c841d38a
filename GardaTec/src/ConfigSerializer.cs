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

	/// <summary>Reads an object from a stream, with no extra types.</summary>
	public static T Read<T>(Stream stream) => Deserialize<T>(stream, null);

	/// <summary>Writes an object to a stream, with no extra types.</summary>
	public static void Write<T>(T obj, Stream stream) => Serialize(obj, stream, null);

	/// <summary>Reads an object from the XML text itself (e.g. a reply downloaded from a server).</summary>
	public static T LoadFromString<T>(string xml, Type[] extraTypes = null)
	{
		using (var reader = XmlReader.Create(new StringReader(xml ?? "")))
			return (T)CreateSerializer(typeof(T), extraTypes).Deserialize(reader);
	}

	/// <summary>
	/// Reads an object from XML that is given either as the text itself or as the path of a file
	/// holding it: text that starts with '&lt;' is XML, anything else is a path.
	/// </summary>
	public static T Deserialize<T>(string xmlOrPath, Type[] extraTypes)
	{
		if (xmlOrPath != null && xmlOrPath.TrimStart().StartsWith("<"))
			return LoadFromString<T>(xmlOrPath, extraTypes);
		return Load<T>(xmlOrPath, extraTypes);
	}

	/// <summary>
	/// Reads an object from an element of a larger XML document (a saved layout); the element may
	/// carry another name than the type's, as SerializeToElement writes it.
	/// </summary>
	public static T Deserialize<T>(XmlElement element, Type[] extraTypes)
	{
		using (var reader = new XmlNodeReader(element))
			return (T)new XmlSerializer(typeof(T), null, extraTypes ?? Array.Empty<Type>(), new XmlRootAttribute(element.Name), null).Deserialize(reader);
	}

	/// <summary>
	/// Writes an object as one XML element with the given name (a tab of a saved layout), which
	/// Deserialize(XmlElement) reads back. Without withNamespaces, no xsi/xsd declarations are written.
	/// </summary>
	public static XmlElement SerializeToElement(object obj, string elementName, bool withNamespaces)
	{
		var doc = new XmlDocument();
		using (var writer = doc.CreateNavigator().AppendChild())
			new XmlSerializer(obj.GetType(), null, Array.Empty<Type>(), new XmlRootAttribute(elementName), null).Serialize(writer, obj, withNamespaces ? null : new XmlSerializerNamespaces(new[] { System.Xml.XmlQualifiedName.Empty }));
		return doc.DocumentElement;
	}

	public static XmlElement Wrap(object obj, string elementName, bool withNamespaces) => SerializeToElement(obj, elementName, withNamespaces);

	public static void SaveToFile(object obj, string path, Type[] extraTypes) => Save(obj, path, extraTypes);
	public static T LoadFromFile<T>(string path) => Load<T>(path);
	public static T LoadFromXmlFile<T>(string path) => Load<T>(path);
	public static T ReadFromXmlFile<T>(string path) => Load<T>(path);
	public static T DeserializeFromFile<T>(string path, Type[] extraTypes = null) => Load<T>(path, extraTypes);
	public static void WriteToXmlFile<T>(T obj, string path) => Save(obj, path, null);

	/// <summary>
	/// Reads an XML file packaged with the program (a sheet of guidelines or templates); a file
	/// that is not there gives null. With UseMatchingBinXMLContract the file is read with the
	/// contract of the type the program was built with (the XmlSerializer of T).
	/// </summary>
	public static T LoadPackagedXMLFileOrNull<T>(string path, ObroVex.Augmentations.SheetLoadMode mode) where T : class
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			return null;
		return Load<T>(path);
	}
}
