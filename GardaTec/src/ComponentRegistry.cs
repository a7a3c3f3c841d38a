using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

/// <summary>
/// Makes components of kind T (a project engine, a language driver, a service) from the model
/// the host gives them, and tells what they are: their ID, name and the files they can open.
/// </summary>
public interface IFactory<TModel, T>
{
	ComponentMetadata GetMetadata();
	T Create(TModel model);

	/// <summary>The language a language driver's documents are taken to be in, or null for the default.</summary>
	string GetLanguageOverride() => GetMetadata().LanguageOverride;
}

/// <summary>What a component says about itself (through its attributes).</summary>
public class ComponentMetadata
{
	public string ID;
	public string UserFriendlyName;
	/// <summary>The name of the command-system node a language driver is registered under.</summary>
	public string NodeName;
	public string LanguageOverride;
	public string[] ReportedCapabilities;
	public ComponentRegistrySnapshot.ProbingRule[] ProbingRules;
}

/// <summary>
/// What the component assemblies hold: for each assembly, its components and the classes that
/// carry the attributes the IDE looks for (the settings pages). It is built by scanning the
/// assemblies, or read from a prepared registry file.
/// </summary>
public class ComponentRegistrySnapshot
{
	/// <summary>The attributes whose classes are listed as chunks (the settings pages and their display names).</summary>
	static readonly string[] ChunkAttributes = { typeof(System.ComponentModel.DisplayNameAttribute).FullName, "FallbackSettingsDisplayAttribute" };

	public ChunkContainingAssembly[] Assemblies;

	public static ComponentRegistrySnapshot Scan(IEnumerable<Assembly> assemblies)
	{
		var result = new List<ChunkContainingAssembly>();
		foreach (var asm in assemblies)
		{
			Type[] types;
			try
			{
				types = asm.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				types = ex.Types.Where(t => t != null).ToArray();
			}

			var chunks = new List<VisibleChunk>();
			var components = new List<Component>();
			foreach (var type in types)
			{
				foreach (var attr in type.GetCustomAttributesData())
				{
					string name = attr.AttributeType.FullName;
					if (ChunkAttributes.Contains(name))
						chunks.Add(new VisibleChunk { AttributeName = name, ClassName = type.FullName });
				}

				var metadata = Describe(type);
				if (metadata != null)
					components.Add(new Component { ClassName = type.FullName, Metadata = metadata });
			}

			if (chunks.Count > 0 || components.Count > 0)
				result.Add(new ChunkContainingAssembly { AssemblyFile = asm.Location, Chunks = chunks.ToArray(), Components = components.ToArray() });
		}
		return new ComponentRegistrySnapshot { Assemblies = result.ToArray() };
	}

	/// <summary>
	/// What a class says about itself as a component: a project engine names its ID
	/// (ProjectTypeId) and the project model it opens, with its score (ProjectType); a project
	/// file holding that model (its root element) is opened by the engine too. Null for a class
	/// that is no component.
	/// </summary>
	static ComponentMetadata Describe(Type type)
	{
		if (type.IsAbstract || !type.IsClass)
			return null;
		var id = type.GetCustomAttribute<ProjectTypeIdAttribute>(false);
		var projectType = type.GetCustomAttribute<ProjectTypeAttribute>(false);
		if (id == null && projectType == null)
			return DescribeLanguageDriver(type);
		var metadata = new ComponentMetadata { ID = id?.ID ?? type.FullName, UserFriendlyName = projectType?.Name };
		if (projectType != null)
			metadata.ProbingRules = new ProbingRule[] { new ProbingRule.ByReconstructedModel { ModelID = projectType.Name, Score = projectType.Score }, new ProbingRule.ByElementName { ElementNames = projectType.Name, Score = projectType.Score } };
		return metadata;
	}

	/// <summary>
	/// What a language driver says about itself: its language (ContentTypeID) and the file
	/// extensions it claims, with their scores (FileExtension). Null for a class that is no driver.
	/// </summary>
	static ComponentMetadata DescribeLanguageDriver(Type type)
	{
		var contentType = type.GetCustomAttribute<ContentTypeIDAttribute>(false);
		if (contentType == null)
			return null;
		return new ComponentMetadata
		{
			ID = contentType.ID,
			NodeName = contentType.NodeName,
			UserFriendlyName = contentType.UserFriendlyName,
			ReportedCapabilities = contentType.ProvidesGlobalSymbols ? new[] { "ProvidesGlobalSymbolTree" } : null,
			ProbingRules = type.GetCustomAttributes<FileExtensionAttribute>(false).Select(e => new ProbingRule.ByExtension { Extensions = e.Extension, Score = e.Score }).ToArray(),
		};
	}

	/// <summary>An assembly with components or chunks; AssemblyFile is its path, or its file name within the component directory.</summary>
	public class ChunkContainingAssembly
	{
		public string AssemblyFile;
		public VisibleChunk[] Chunks;
		public Component[] Components;
	}

	/// <summary>A class that carries one of the attributes the IDE looks for.</summary>
	public class VisibleChunk
	{
		public string AttributeName;
		public string ClassName;
	}

	public class Component
	{
		public string ClassName;
		public ComponentMetadata Metadata;
	}

	/// <summary>A kind of file a component opens, and how strongly it claims it (the highest score wins).</summary>
	[XmlInclude(typeof(ByElementName))]
	[XmlInclude(typeof(ByExtension))]
	[XmlInclude(typeof(ByReconstructedModel))]
	public abstract class ProbingRule
	{
		public int Score;

		/// <summary>XML files whose root element is one of ElementNames (';'-separated).</summary>
		public class ByElementName : ProbingRule
		{
			public string ElementNames;
		}

		/// <summary>Files with one of Extensions (";"-separated, with the dot).</summary>
		public class ByExtension : ProbingRule
		{
			public string Extensions;
		}

		/// <summary>Folders whose probed project model has the ID.</summary>
		public class ByReconstructedModel : ProbingRule
		{
			public string ModelID;
		}
	}
}

/// <summary>
/// The registry of the IDE's components: the classes of the component assemblies that describe
/// themselves as components (ProjectTypeId, ProjectType; ContentTypeID, FileExtension for a language driver).
/// The component assemblies are the IDE's own and those loaded into the application or lying in the
/// component directory that refer to it (its plug-ins); an installation may instead
/// provide a prepared registry file, which is then read. A component of kind T is made from a
/// TModel through its constructor taking one; the services made from the host's model are also
/// registered by their kind (Registrations).
/// </summary>
public abstract class ServiceContainerBase
{
	ComponentRegistrySnapshot _Snapshot;
	Dictionary<ServiceKey, ServiceRegistration> _Registrations;

	/// <param name="componentDirectory">Where the component assemblies named by a prepared registry are.</param>
	/// <param name="registryPath">The prepared registry file, read when it exists.</param>
	protected ServiceContainerBase(string componentDirectory, string registryPath)
	{
		BaseDllDirectory = componentDirectory;
		RegistryPath = registryPath;
	}

	public string BaseDllDirectory { get; }
	public string RegistryPath { get; }

	public ComponentRegistrySnapshot Snapshot
	{
		get
		{
			if (_Snapshot == null)
			{
				if (RegistryPath != null && File.Exists(RegistryPath))
					_Snapshot = ConfigSerializer.Load<ComponentRegistrySnapshot>(RegistryPath);
				else
				{
					var own = typeof(ServiceContainerBase).Assembly;
					var ownName = own.GetName().Name;
					var assemblies = AppDomain.CurrentDomain.GetAssemblies()
						.Where(a => a == own || (!a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == ownName)));
					_Snapshot = ComponentRegistrySnapshot.Scan(assemblies.Concat(LoadPlugins(ownName)).Distinct());
				}
			}
			return _Snapshot;
		}
	}

	/// <summary>
	/// The plug-ins in the component directory: its assemblies that refer to the IDE's own, loaded
	/// (their references are read first, so that other assemblies there are not loaded).
	/// </summary>
	IEnumerable<Assembly> LoadPlugins(string ownName)
	{
		if (BaseDllDirectory == null || !Directory.Exists(BaseDllDirectory))
			yield break;
		foreach (var file in Directory.GetFiles(BaseDllDirectory, "*.dll"))
		{
			bool isPlugin;
			try
			{
				using (var stream = File.OpenRead(file))
				using (var pe = new System.Reflection.PortableExecutable.PEReader(stream))
				{
					if (!pe.HasMetadata)
						continue;
					var reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
					isPlugin = reader.AssemblyReferences.Any(h => reader.GetString(reader.GetAssemblyReference(h).Name) == ownName);
				}
			}
			catch (BadImageFormatException)
			{
				continue;
			}
			if (isPlugin)
				yield return Assembly.LoadFrom(file);
		}
	}

	/// <summary>The services made from the host's model, by kind.</summary>
	protected Dictionary<ServiceKey, ServiceRegistration> Registrations
	{
		get
		{
			if (_Registrations == null)
			{
				var registrations = new Dictionary<ServiceKey, ServiceRegistration>();
				foreach (var (type, metadata) in EnumerateComponentTypes())
					foreach (var kind in type.GetInterfaces())
						registrations[new ServiceKey(null, kind)] = new ServiceRegistration(type, metadata);
				_Registrations = registrations;
			}
			return _Registrations;
		}
	}

	/// <summary>The paths of the component assemblies.</summary>
	public string[] GetLoadedAssemblies() => (Snapshot.Assemblies ?? new ComponentRegistrySnapshot.ChunkContainingAssembly[0]).Select(a => ResolveAssemblyPath(a.AssemblyFile)).ToArray();

	/// <summary>The component assemblies that hold settings pages (classes with a display name attribute).</summary>
	public ComponentRegistrySnapshot.ChunkContainingAssembly[] GetChunksContainingSettings() => Snapshot.Assemblies?.Where(a => a.Chunks != null && a.Chunks.Length > 0).ToArray();

	/// <summary>
	/// The components of kind T that are made from a TModel, in the order of the registry.
	/// Components are never disabled in this IDE, so includeDisabled does not narrow the list.
	/// </summary>
	public IFactory<TModel, T>[] EnumerateComponents<TModel, T>(bool includeDisabled)
	{
		var result = new List<IFactory<TModel, T>>();
		foreach (var (type, metadata) in EnumerateComponentTypes())
			if (typeof(T).IsAssignableFrom(type) && type.GetConstructor(new[] { typeof(TModel) }) != null)
				result.Add(new ServiceRegistration(type, metadata).GetFactory<TModel, T>());
		return result.ToArray();
	}

	/// <summary>The component of kind T with the ID, or null.</summary>
	public IFactory<TModel, T> FindComponent<TModel, T>(string id) => EnumerateComponents<TModel, T>(true).FirstOrDefault(f => f.GetMetadata().ID == id);

	IEnumerable<(Type, ComponentMetadata)> EnumerateComponentTypes()
	{
		foreach (var asm in Snapshot.Assemblies ?? new ComponentRegistrySnapshot.ChunkContainingAssembly[0])
		{
			if (asm.Components == null || asm.Components.Length == 0)
				continue;
			var path = ResolveAssemblyPath(asm.AssemblyFile);
			var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && string.Equals(a.Location, path, StringComparison.OrdinalIgnoreCase)) ?? Assembly.LoadFrom(path);
			foreach (var component in asm.Components)
			{
				var type = assembly.GetType(component.ClassName);
				if (type != null)
					yield return (type, component.Metadata);
			}
		}
	}

	string ResolveAssemblyPath(string file) => Path.IsPathRooted(file) || BaseDllDirectory == null ? file : Path.Combine(BaseDllDirectory, file);
}

/// <summary>
/// The language a language driver serves: its ID, the name of its command-system node, the name
/// the user sees, and whether it provides the global symbol tree (its files are indexed).
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ContentTypeIDAttribute : Attribute
{
	public ContentTypeIDAttribute(string id, string nodeName, string userFriendlyName, bool providesGlobalSymbols)
	{
		ID = id;
		NodeName = nodeName;
		UserFriendlyName = userFriendlyName;
		ProvidesGlobalSymbols = providesGlobalSymbols;
	}

	public string ID { get; }
	public string NodeName { get; }
	public string UserFriendlyName { get; }
	public bool ProvidesGlobalSymbols { get; }
}

/// <summary>A file extension (with the dot) a language driver opens, and how strongly it claims it (the highest score wins).</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class FileExtensionAttribute : Attribute
{
	public FileExtensionAttribute(string extension, int score)
	{
		Extension = extension;
		Score = score;
	}

	public string Extension { get; }
	public int Score { get; }
}

/// <summary>A kind of service, optionally under a name.</summary>
public readonly record struct ServiceKey(string Name, Type Type);

/// <summary>A component class of the registry, which makes its instances from a model.</summary>
public class ServiceRegistration
{
	readonly Type _Type;
	readonly ComponentMetadata _Metadata;

	public ServiceRegistration(Type type, ComponentMetadata metadata)
	{
		_Type = type;
		_Metadata = metadata;
	}

	public IFactory<TModel, T> GetFactory<TModel, T>() => new Factory<TModel, T>(_Type, _Metadata);

	class Factory<TModel, T> : IFactory<TModel, T>
	{
		readonly Type _Type;
		readonly ComponentMetadata _Metadata;

		public Factory(Type type, ComponentMetadata metadata)
		{
			_Type = type;
			_Metadata = metadata;
		}

		public ComponentMetadata GetMetadata() => _Metadata;

		public T Create(TModel model)
		{
			try
			{
				return (T)Activator.CreateInstance(_Type, model);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				// The component's own exception tells what failed, not the reflection wrapper.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}
	}
}
