/*
 * Presents a folder on disk as a project. The constructor opens a read-only ".sysproj" settings
 * document inside that folder and builds a file filter from the first configuration's filter
 * entries, plus the lines of an optional external gitignore-style file. It then creates the root
 * of a lazily expanded item tree. Tree nodes list their children from the loader's folder listing,
 * cache that listing in a binary form, and hide whatever the current filter excludes. Reading a
 * node's Owner creates one command host per path, which handles add, reload, delete, rename and
 * properties commands. Builds run the command lines of the first configuration, and debugging
 * starts gdb on a configured program.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.FolderBasedProject.GUI;
using Dravidor.IDE.Interfaces.DocumentSystem;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Building;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Registered under a project type id and name. The same object serves as the document host, the
/// project handle, its own selector and its debug session provider.
/// </summary>
[ProjectTypeId("builtin:folder")]
[ProjectType("FolderBasedProject", 1000)]
public class FolderProject : DocumentHostBase, IDocumentContainer, IDocumentProvider, IDisposable, IProjectHandle, IProjectSelector, IProjectSession
{
	readonly IWorkspace workspace;
	/// <summary>
	/// Loader looked up by the location's TargetID. Its Result supplies folder listings to the tree
	/// and performs file deletes and moves; Dispose disposes it.
	/// </summary>
	readonly IResultHolder _ProjecTargetInfo;
	readonly IBuildOptions _Abstractions;
	public readonly DravidorDevTools.Documents.DocumentPath ProjectPath;
	readonly ICommandGroup itemsNode;
	/// <summary>
	/// Replaced as a whole by each ReapplyFilters call. GetChildren reads it only to make the root
	/// node's filter.
	/// </summary>
	VirtualFileFilter filterFile;
	readonly IEditorCommands _Navigation;
	/// <summary>
	/// Filled lazily by GetOrAddFolder and GetOrAddFile, so each path gets one host object; nothing
	/// in this class removes entries.
	/// </summary>
	Dictionary<DocumentPath, ProjectFolder> _Folders = new Dictionary<DocumentPath, ProjectFolder>();
	Dictionary<DocumentPath, ProjectFile> _Files = new Dictionary<DocumentPath, ProjectFile>();
	readonly IDocumentManager _DocumentManager;
	/// <summary>
	/// The external filter document's view stays subscribed to XmlProject_LocationChanged, so edits
	/// to that file also rebuild the filters.
	/// </summary>
	IDocumentView _OpenedFolderFile;
	IDocumentView _ExternalFilterDocument;
	LinesDocumentView _ExternalFilterTarget;
	internal readonly SerializedDocumentView<ProjectModels.FolderBasedProject> folderProjectDocument;
	readonly IValueNotifier abstractions;
	readonly ITreeNode _RootItem;
	IControlHost2 _Toolbar;
	readonly ErrorReporter2 services;
	readonly BuildActionProvider buildOperations;
	ProjectDocumentProvider _DocumentProvider;

	public IWorkspace Host => workspace;

	public IEditorCommands Navigation => _Navigation;

	public IProjectOwner Preferences => null;

	public FolderProject(ProjectBuildContext parameters)
		: base(parameters.Toolchain.AddChild(parameters.Location.FullPath, null))
	{
		workspace = parameters.Manifest;
		_ProjecTargetInfo = parameters.Manifest.Projects.Loaders.GetLoader(parameters.Location.TargetID);
		_Abstractions = parameters.Manifest.Container;
		_Navigation = parameters.Sources;
		ProjectPath = parameters.Location;
		buildOperations = new BuildActionProvider(this);

		// The WPF toolbar is made when the GUI first reads ToolbarButtons.
		services = parameters.Manifest.Services?.Host;

		// The settings file sits inside the project folder. Its name is the sanitizer's result for
		// the folder path with ".sysproj" appended.
		DocumentPath projFilePath = ProjectPath.CombineWithComponent(NameSanitizer.GetNoncollidingPathWithSameExtension(ProjectPath.FullPath) + ".sysproj");

		var factory = new SerializedDocumentView<ProjectModels.FolderBasedProject>.SerializedViewFactory();
		_DocumentManager = parameters.Manifest.GetDocumentManager();
		_OpenedFolderFile = _DocumentManager.OpenDocument(null, projFilePath, this, OpenOptions.Activate | OpenOptions.ReadOnly, factory);
		// The constructor fails outright if the document did not open or was opened as a different
		// view type. Every later member relies on folderProjectDocument being set.
		folderProjectDocument = _OpenedFolderFile?.Document as SerializedDocumentView<ProjectModels.FolderBasedProject> ?? throw new Exception($"Failed to open {projFilePath.FullPath}");

		folderProjectDocument.ContentsChanged += XmlProject_LocationChanged;

		abstractions = parameters.Platform;
		// The document tracks the platform's focus state now, and again on each Changed event
		// through _Abstractions_PropertyChanged.
		folderProjectDocument.Select(abstractions.Current);
		abstractions.Changed += _Abstractions_PropertyChanged;

		try
		{
			// ReapplyFilters indexes Configurations[0], so an empty list gets one default
			// configuration before it runs.
			if (folderProjectDocument.Content.Configurations.Count == 0)
				folderProjectDocument.Content.Configurations.Add(new ProjectModels.FolderBasedProject.Configuration());

			ReapplyFilters();

			// The root has no parent, cache slot 0 and no filter of its own, so on each expansion
			// GetChildren takes a fresh root filter from filterFile.
			_RootItem = new ProjectFolderItem(this, null, parameters.Location, RenderFlags.None, 0, SearchFlags.Wrap, null);
			// Parent node for the error reporter children that each ProjectFolder and ProjectFile
			// creates.
			itemsNode = SystematicNode.AddTarget("_Items", null);
		}
		catch
		{
			// Closes the settings document opened above before rethrowing, so a failed
			// construction does not leave it open.
			DisposeHelper.Dispose(ref _OpenedFolderFile);
			throw;
		}
	}

	private void _Abstractions_PropertyChanged(FocusState state)
	{
		folderProjectDocument.Select(state);
		_ExternalFilterTarget?.Select(state);
	}

	/// <summary>
	/// Handles changes to both the settings document and the external filter file. Failures are
	/// reported rather than thrown, because this runs inside another object's change event.
	/// </summary>
	private void XmlProject_LocationChanged(object sender, EventArgs e)
	{
		try
		{
			ReapplyFilters();
			// Called with default paths, the same call the FilterSettings setter makes after
			// replacing the filters.
			Navigation?.Insert(default, default);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(this, ex, "failed to reload the project file");
		}
	}

	/// <summary>
	/// Combines the first configuration's own entries with each parseable line of the external
	/// file. For example, 2 entries plus 3 parseable lines give a 5-entry filter. Any failure while
	/// reading the external file is swallowed, and the filter is then built from the entries
	/// gathered so far.
	/// </summary>
	private void ReapplyFilters()
	{
		var newFilters = folderProjectDocument.Content.Configurations[0].Filters;

		List<ProjectFilterModel.FilterEntry> newFilterItems = new List<ProjectFilterModel.FilterEntry>();
		if (newFilters?.Entries != null)
			newFilterItems.AddRange(newFilters.Entries);

		string externalFilterFile = newFilters?.ExternalFilterFileName;
		ProjectFilterModel.FilterEntry newEntry = default;
		if (externalFilterFile != null)
		{
			try
			{
				// Closes the previous external document and unhooks its handler before reopening,
				// so repeated reloads never stack handlers or leave documents open.
				DisposeHelper.Dispose(ref _ExternalFilterDocument);
				if (_ExternalFilterTarget != null)
					_ExternalFilterTarget.ContentsChanged -= XmlProject_LocationChanged;
				_ExternalFilterDocument = _DocumentManager.OpenDocument(null, ProjectPath.CombineWithComponent(externalFilterFile), this, OpenOptions.Activate | OpenOptions.ReadOnly, new LinesDocumentView.LinesViewFactory());
				_ExternalFilterTarget = _ExternalFilterDocument?.Document as LinesDocumentView;
				if (_ExternalFilterTarget != null)
				{
					foreach (string line in _ExternalFilterTarget.Lines)
						if (ProjectFilterModel.FilterEntry.TryParseGitignoreLine(line, ref newEntry))
							newFilterItems.Add(newEntry);
					_ExternalFilterTarget?.Select(abstractions.Current);
					_ExternalFilterTarget.ContentsChanged += XmlProject_LocationChanged;
				}
			}

			catch { }
		}
		// Case sensitivity of matching follows the project path's ShouldIgnoreCase.
		filterFile = new VirtualFileFilter(newFilterItems.ToArray(), ProjectPath.ShouldIgnoreCase);
	}

	/// <summary>
	/// The relative path and root flag only count when the folder is first seen; later calls return
	/// the cached host unchanged.
	/// </summary>
	private IFocusAware GetOrAddFolder(DocumentPath folder, StringList withRespectToProject, bool RootFolder)
	{
		return _Folders.GetOrInsert(folder, _ => new ProjectFolder(this, _, withRespectToProject, RootFolder));
	}

	private IFocusAware GetOrAddFile(DocumentPath file, StringList withRespectToProject)
	{
		return _Files.GetOrInsert(file, _ => new ProjectFile(this, _, withRespectToProject));
	}

	public ITreeNode Output => _RootItem;

	internal IWorkspace Workspace => workspace;

	internal ProjectModels.FolderBasedProject.Configuration GetFirstConfiguration() => folderProjectDocument.Content.Configurations.FirstOrDefault();

	public IControlHost2 ToolbarButtons
	{
		// Built on first read and kept. While services is null, it returns null and tries again on
		// the next read.
		get => _Toolbar ?? (services == null ? null : _Toolbar = new ToolbarButtons(this, services));
	}

	internal ProjectModels.FolderBasedProject.FilterSettings FilterSettings
	{
		get => folderProjectDocument.Content.Configurations.FirstOrDefault()?.Filters;
		// A null value, or a project with no configuration, leaves everything unchanged. Otherwise
		// it stores the filters, marks the document changed, rebuilds the filter and refreshes
		// navigation.
		set
		{
			if (value == null)
				return;

			ProjectModels.FolderBasedProject.Configuration config = GetFirstConfiguration();
			if (config == null)
				return;

			config.Filters = value;
			folderProjectDocument.ReportDocumentChange();
			ReapplyFilters();
			Navigation?.Insert(default, default);
		}
	}

	DocumentPath IDocumentProvider.Location => ProjectPath;

	/// <summary>
	/// The single build loader is always the selected one; assignments are ignored.
	/// </summary>
	public IProjectLoader Selected { get => buildOperations; set { } }

	public IProjectLoader[] Items => new IProjectLoader[] { buildOperations };

	public event EventHandler SelectionChanged;

	public bool? Select(bool activate) => null;

	public SimplifiedProjectReference[] ProjectReferences => null;

	/// <summary>
	/// Unhooks the focus handler, closes the external filter document and detaches from it, closes
	/// the settings document, then disposes the loader.
	/// </summary>
	public override void Dispose()
	{
		if (abstractions != null)
			abstractions.Changed -= _Abstractions_PropertyChanged;
		DisposeHelper.Dispose(ref _ExternalFilterDocument);
		if (_ExternalFilterTarget != null)
			_ExternalFilterTarget.ContentsChanged -= XmlProject_LocationChanged;
		_ExternalFilterTarget = null;
		DisposeHelper.Dispose(ref _OpenedFolderFile);
		_ProjecTargetInfo.Dispose();
	}

	/// <summary>
	/// Claims, with priority 1000, paths that have no TargetID and lie inside the project folder.
	/// All other paths get int.MinValue.
	/// </summary>
	public int GetDocumentIndex(DocumentPath fileName)
	{
		if (fileName.TargetID != null)
			return int.MinValue;
		if (!FilesAreInSameDirectory(fileName.FullPath))
			return int.MinValue;

		return 1000;
	}

	bool FilesAreInSameDirectory(string aPath) => NameSanitizer.IsInsideDirectory(aPath, ProjectPath.FullPath, ProjectPath.SemanticsFlags);

	/// <summary>
	/// Returns the path's components relative to the project folder. A relative result such as
	/// "src/a.c" becomes "src", "a.c". It splits on both separators because the Windows and Unix
	/// helpers may return either, and drops empty pieces.
	/// </summary>
	public StringList GetDocumentStatus(DocumentPath fileName)
	{
		if (fileName.TargetID != ProjectPath.TargetID)
			return default;
		if (!FilesAreInSameDirectory(fileName.FullPath))
			return default;
		string result;
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			result = PathNormalizer.RelativeFromAbsoluteWindows(ProjectPath.FullPath, fileName.FullPath, false);
		else
			result = FileNameHelper.RelativeFromAbsoluteUnix(ProjectPath.FullPath, fileName.FullPath, true);
		return new StringList(result.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// Lazily created provider that opens the project properties editor for project-based virtual
	/// documents.
	/// </summary>
	public IEditorHost2 Toolbar => _DocumentProvider ?? (_DocumentProvider = new ProjectDocumentProvider(this));

	public void RegisterSource(ItemSourceBase source)
	{
	}

	public CommonProjectProperties GetProjectProperties()
	{
		var prj = folderProjectDocument.Content;
		// Creates and stores empty common properties on first request, without reporting a
		// document change.
		return prj.CommonProperties ?? (prj.CommonProperties = new CommonProjectProperties());
	}

	public void Load()
	{
		folderProjectDocument.ReportDocumentChange();
	}

	public IConfigurationEditor GetAnalysis() => null;

	/// <summary>
	/// Starts gdb on the program that the first configuration names (a path relative to the project
	/// folder, set on the properties page), in the project folder; to attach, gdb attaches to the
	/// process that runs that program.
	/// </summary>
	public IDebugEngine StartDebugSession(DebugLaunchRequest request, DravidorDevTools.Debugging.DebugSessionStartMode mode)
	{
		string program = GetFirstConfiguration()?.DebuggedProgram;
		if (string.IsNullOrEmpty(program))
			throw new Exception("No program to debug is set on the properties page of " + Output.Label);
		// A relative setting resolves against the project folder, so "bin/app" in "/p" becomes
		// "/p/bin/app"; an absolute path is kept.
		program = Path.GetFullPath(program, ProjectPath.FullPath);
		int? process = null;
		if (mode == DravidorDevTools.Debugging.DebugSessionStartMode.Attach)
			process = System.Diagnostics.Process.GetProcesses().FirstOrDefault(p => Runs(p, program))?.Id ?? throw new Exception(program + " is not running: start it to attach to it");
		// The workspace is passed as null when it is not a MainWorkspace.
		return new GdbDebugEngine(program, ProjectPath.FullPath, mode, workspace as MainWorkspace, process);
	}

	/// <summary>Whether the process runs the program; a process that has ended or that may not be read runs none.</summary>
	static bool Runs(System.Diagnostics.Process process, string program)
	{
		try
		{
			// Reading MainModule can throw for exited or protected processes; those count as not
			// running the program.
			return process.MainModule?.FileName == program;
		}
		catch (Exception)
		{
			return false;
		}
	}

	// A folder project has no source path mappings, startup targets or FLASH programming plug-ins.
	DocumentPath[] IProjectSession.GetPaths(DebugLocationBase location) => null;
	LaunchTarget[] IProjectSession.Items => Array.Empty<LaunchTarget>();
	string IProjectSession.Source => null;
	void IProjectSession.Remove(LaunchTarget target)
	{
	}
	IPlugin[] IProjectSession.Plugins => Array.Empty<IPlugin>();

	/// <summary>
	/// State shared by file and folder tree nodes: the owning project, the parent node and the
	/// item's path.
	/// </summary>
	private class ProjectItemBase : IEditorContainer
	{
		internal ProjectFolderItem parent;
		private readonly DocumentPath _Path;
		protected readonly FolderProject folder;
		public DocumentPath Path => _Path;

		public event TypedEventHandler<IEditorContainer, MessageEventArgs2> StateChanged;

		public ProjectItemBase(FolderProject project, ProjectFolderItem parent, DocumentPath path)
		{
			folder = project;
			this.parent = parent;
			_Path = path;
		}

		public string Label => Path.FileName;

		public IControlHost2 Controls => folder.ToolbarButtons;

		public IContextMenu Parent => null;

		public ToggleMode Mode => ToggleMode.Disabled;

		/// <summary>
		/// Yields this node and each ancestor that has a parent, stopping before the root. For
		/// root/src/lib it yields lib, then src; callers reverse this to get the relative path src,
		/// lib.
		/// </summary>
		protected IEnumerable<ProjectItemBase> GetAncestors()
		{
			for (var obj = this; obj.parent != null; obj = obj.parent)
				yield return obj;
		}

		public bool Validate() => false;
	}

	private class ProjectFileItem : ProjectItemBase, ITreeNode
	{
		public ProjectFileItem(FolderProject project, ProjectFolderItem parent, DocumentPath path)
			: base(project, parent, path)
		{
		}

		public ObjectPair Kind => new ObjectPair(FileTreeIcons.TextFile, null);

		public SearchFlags Flags => SearchFlags.Regex | SearchFlags.IncludeHidden;

		/// <summary>
		/// Each read rebuilds the relative path and returns the single cached ProjectFile for this
		/// path.
		/// </summary>
		public IFocusAware Owner => folder.GetOrAddFile(Path, new StringList(GetAncestors().Reverse().ArraySelect(item => item.Label)));

		public ITreeNode[] GetChildren(IProjectTree tree) => null;
	}

	private class ProjectFolderItem : ProjectItemBase, ITreeNode
	{
		private readonly RenderFlags _RenderFlags;
		/// <summary>
		/// Slot of this folder's listing in the tree's cache; a negative value skips reading the
		/// cache.
		/// </summary>
		private readonly int _CacheIndex;
		private SearchFlags _ExtraFlags;
		private readonly VirtualFileFilter.DirectoryFilter _Filter;
		private readonly ObjectPair _Icons = new ObjectPair(FileTreeIcons.FolderClosed, FileTreeIcons.FolderOpen);

		public ProjectFolderItem(FolderProject project, ProjectFolderItem parent, DocumentPath path, RenderFlags renderFlags, int cacheIndex, SearchFlags extraFlags = SearchFlags.None, VirtualFileFilter.DirectoryFilter filter = null)
			: base(project, parent, path)
		{
			_RenderFlags = renderFlags;
			_CacheIndex = cacheIndex;
			_ExtraFlags = extraFlags;
			_Filter = filter;
		}

		public override string ToString() => Path.ToString();

		public IFocusAware Owner => folder.GetOrAddFolder(Path, new StringList(GetAncestors().Reverse().ArraySelect(item => item.Label)), parent == null);

		public ObjectPair Kind => _Icons;

		public SearchFlags Flags => SearchFlags.Line | SearchFlags.Column | SearchFlags.Recursive | _ExtraFlags;

		public ITreeNode[] GetChildren(IProjectTree tree)
		{
			// Nodes rendered with Underline never list children.
			if (_RenderFlags.HasFlag(RenderFlags.Underline))
				return Array.Empty<ITreeNode>();

			ChildEntry[] entries = null;
			bool cacheOutdated = false;
			bool rebuilt = false;
			// Subfolders keep the narrowed filter they were created with. Only the root picks up
			// filter changes on its next expansion.
			VirtualFileFilter.DirectoryFilter filter = _Filter ?? folder.filterFile?.CreateRootFilter();

			try
			{
				if (_CacheIndex >= 0)
				{
					// Cache layout: a varint count, then for each entry a flags byte and a name,
					// plus a varint cache slot only for selectable entries. The writer below uses
					// the same layout.
					MemoryChunk chunk = tree?.Root?.Resolve(Path, _CacheIndex, out cacheOutdated) ?? default;
					if (chunk.Data != null)
					{
						entries = new ChildEntry[chunk.ReadVarInt()];
						for (int i = 0; i < entries.Length; i++)
						{
							var flags = (RenderFlags)chunk.ReadByte();
							string name = chunk.ReadString();
							entries[i].Item = new NamedFlags(name, flags);
							if (entries[i].Item.IsSelectable)
								entries[i].Index = chunk.ReadVarInt();
						}
					}
				}
			}
			catch
			{
				entries = null;
			}

			// Rebuilds when there is no cache or it is outdated. Selectable names already cached
			// keep their old slot, so existing subfolders reuse their cached listings.
			if (entries == null || cacheOutdated)
			{
				Dictionary<string, int> knownIndices = null;
				if (entries != null)
					knownIndices = entries.Where(e => e.Item.IsSelectable).ToOverridingDictionary(e => e.Item.Name, e => e.Index, null);

				using (IItemsProvider2 items = folder._ProjecTargetInfo.Result.GetFolder(Path))
				{
					// Selectable entries come first, since false sorts before true, and then order
					// by case-insensitive name. For example b.c, Src, a.h, lib gives lib, Src,
					// a.h, b.c.
					entries = items.GetItems()
						.OrderBy(item => !item.IsSelectable)
						.ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
						.ArraySelect(item => new ChildEntry { Item = item });
				}

				for (int i = 0; i < entries.Length; i++)
				{
					// A selectable entry without a known slot gets tree.Root.Count(), or -1 when
					// there is no tree, which stops that child from reading the cache.
					if (entries[i].Item.IsSelectable && knownIndices?.TryGetValue(entries[i].Item.Name, out entries[i].Index) != true)
						entries[i].Index = tree?.Root?.Count() ?? -1;
				}

				rebuilt = true;
			}

			// Writes only after a rebuild and only when a tree exists. Every entry is stored,
			// excluded ones included, so the cache does not depend on the filters.
			using (BinaryWriter writer = rebuilt ? tree?.Root?.OpenWriter(_CacheIndex) : null)
			{
				var result = new List<ITreeNode>();
				if (writer != null)
					PackedIntegers.Write(writer, entries.Length);

				foreach (var entry in entries)
				{
					NamedFlags item = entry.Item;
					if (writer != null)
					{
						writer.Write((byte)item.Flags);
						writer.Write(item.Name);
					}

					DocumentPath childPath = Path.CombineWithComponent(item.Name);
					if (item.IsSelectable)
					{
						if (writer != null)
							PackedIntegers.Write(writer, entry.Index);

						// Selectable entries named ".dravidoride" are always hidden, whatever the
						// filters say. Each kept subfolder gets the filter narrowed to its own
						// name.
						if (filter?.IsExcluded(item.Name) != true && item.Name != ".dravidoride")
							result.Add(new ProjectFolderItem(folder, this, childPath, item.Flags, entry.Index, SearchFlags.None, filter?.GetSubdirectoryFilter(item.Name)));
					}
					else if (filter?.IsExcluded(item.Name) != true)
						result.Add(new ProjectFileItem(folder, this, childPath));
				}

				return result.ToArray();
			}
		}

		/// <summary>
		/// One listing entry: the name and flags, plus the cache slot, which only selectable
		/// entries carry.
		/// </summary>
		private struct ChildEntry
		{
			public NamedFlags Item;
			public int Index;
		}
	}

	/// <summary>The Properties of the project's items are the project's own properties page.</summary>
	void ShowProperties() => workspace.Documents.CreateVirtualDocument(new VirtualDocumentRequest.ProjectBased(ProjectPath, VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties));

	/// <summary>
	/// Command host for one folder, registered as a child of the project's items node. The project
	/// root also gets the root-item commands.
	/// </summary>
	private class ProjectFolder : DocumentHostBase
	{
		private readonly FolderProject _Project;
		private readonly StringList _RelativePath;
		private readonly DocumentPath _Path;

		public DocumentPath FolderPath => _Path;

		public ProjectFolder(FolderProject project, DocumentPath path, StringList withRespectToProject, bool RootFolder)
			: base(ErrorReporter.CreateChild(project.itemsNode, path.FullPath))
		{
			_Project = project;
			_Path = path;
			_RelativePath = withRespectToProject;
			ErrorReporter.RegisterCommandTarget(SystematicNode, new CommandTarget(this), CommandFlags.None);
			if (RootFolder)
				ErrorReporter.RegisterCommandTarget(SystematicNode, new RootCommandTarget(this), CommandFlags.None);
		}

		private class CommandTarget : INewFileSink, ISystematicCommandTarget, IReloadableFolder, INavigablePhysicalFolder, IProjectItemWithAddCommands, IProjectItemWithProperties
		{
			private ProjectFolder _Object;

			public CommandTarget(ProjectFolder obj)
			{
				_Object = obj;
			}

			public string DirectoryLabel => _Object.FolderPath.FullPath;

			public IDocumentContainer ContainingProject => _Object._Project;

			public DocumentPath FullPath => _Object.FolderPath;

			/// <summary>
			/// Writes the file, replacing any existing file of that name, then refreshes navigation
			/// so the new item appears.
			/// </summary>
			public DocumentPath CreateFileWithContents(string relativePath, byte[] contents)
			{
				var newFile = _Object.FolderPath.CombineWithComponent(relativePath);
				File.WriteAllBytes(newFile.FullPath, contents);
				DoReload(relativePath);
				return newFile;
			}

			public DocumentPath CreateSubdirectory(string name)
			{
				var newFile = _Object.FolderPath.CombineWithComponent(name);
				Directory.CreateDirectory(newFile.FullPath);
				DoReload(name);
				return newFile;
			}

			/// <summary>
			/// Passes the folder's relative path and the new item's path. For folder ["src"] and
			/// "a.c" that is (["src"], ["src","a.c"]); a plain reload passes default as the second
			/// path.
			/// </summary>
			void DoReload(string relativePath)
			{
				var pm = _Object._Project.Navigation;
				if (pm == null) return;
				StringList relPath = _Object._RelativePath, newPath = relativePath != null ? _Object._RelativePath.Append(relativePath) : default;
				pm.Insert(relPath, newPath);
			}

			public void Reload(CommandContext2 context)
			{
				DoReload(null);
			}

			public void ShowProperties(CommandContext2 context) => _Object._Project.ShowProperties();

			/// <summary>
			/// New files and folders are the INewFileSink commands, and a folder has no item
			/// templates; the add command of its own is an existing file, copied into the folder.
			/// </summary>
			public CommandAvailability CanAddtem(AddableItemKind kind) => kind == AddableItemKind.ExistingItem ? CommandAvailability.Normal : CommandAvailability.Disabled;

			public void AddItem(CommandContext2 context, AddableItemKind mode)
			{
				if (mode != AddableItemKind.ExistingItem)
					return;
				string file = WpfCommonDialogs.SelectFile(new FileDialogOptions(Dravidor.GUI.Portable.Services.FileDialogType.Open, "Add Existing Item", null));
				// Copies the chosen file into this folder under its own name, replacing a file
				// with that name.
				if (file != null)
					CreateFileWithContents(Path.GetFileName(file), File.ReadAllBytes(file));
			}
		}

		private class RootCommandTarget : IRootProjectItem, ISystematicCommandTarget
		{
			ProjectFolder _FolderObject;

			public RootCommandTarget(ProjectFolder obj)
			{
				_FolderObject = obj;
			}

			public IDocumentContainer ContainingProject => _FolderObject._Project;

			public PulledProjectReference[] LoadProjectReferences() => null;
		}
	}

	/// <summary>
	/// Command host for one file, supporting delete, rename and properties.
	/// </summary>
	private class ProjectFile : DocumentHostBase
	{
		private readonly FolderProject _Project;
		private readonly StringList _RelativePath;
		private readonly DocumentPath _Path;

		public DocumentPath FilePath => _Path;

		public ProjectFile(FolderProject project, DocumentPath path, StringList withRespectToProject)
			: base(ErrorReporter.CreateChild(project.itemsNode, path.FullPath))
		{
			_Project = project;
			_Path = path;
			_RelativePath = withRespectToProject;
			ErrorReporter.RegisterCommandTarget(SystematicNode, new CommandTarget(this), CommandFlags.None);
		}

		private class CommandTarget : IEditablePhysicalItem, ISystematicCommandTarget, INavigablePhysicalFile, IProjectItemWithProperties
		{
			private ProjectFile _File;

			public CommandTarget(ProjectFile obj)
			{
				_File = obj;
			}

			public DocumentPath FullPath => _File.FilePath;

			public bool CanRename => true;

			public void DeleteWithoutConfirmation(DeleteModes mode)
			{
				// Deletes through the loader, then refreshes the parent folder: ["src","a.c"] with
				// its last component removed gives ["src"].
				_File._Project._ProjecTargetInfo.Result.DeleteFile(FullPath.FullPath, LayoutMode.Alternate);
				var pm = _File._Project.Navigation;
				if (pm == null)
					return;
				StringList newp = default, oldp = _File._RelativePath.RemoveLast();
				pm.Insert(oldp, newp);
			}

			public DeleteModes SupportedDeleteModes => DeleteModes.Recycle;

			public void ShowProperties(CommandContext2 context) => _File._Project.ShowProperties();

			public DocumentPath Rename(string newName)
			{
				// A rename keeps the file in its folder. The loader moves it, and the parent
				// folder's navigation entry is refreshed.
				DocumentPath newPath = _File.FilePath.Parent().CombineWithComponent(newName);
				_File._Project._ProjecTargetInfo.Result.MoveFile(FullPath.FullPath, newPath.FullPath);
				var pm = _File._Project.Navigation;
				if (pm != null)
				{
					StringList newp = default, oldp = _File._RelativePath.RemoveLast();
					pm.Insert(oldp, newp);
				}
				return newPath;
			}
		}
	}

	/// <summary>
	/// The only build loader the project offers. It runs the first configuration's command-line
	/// actions.
	/// </summary>
	class BuildActionProvider : IProjectLoader
	{
		private FolderProject _Object;

		public BuildActionProvider(FolderProject obj)
		{
			_Object = obj;
		}

		public string DisplayName => null;

		public IServices RunWithWaitHandle(ILogService log, EventWaitHandle waitHandle) => null;

		public CommandBase CreateSession(BuildRequest request, ILogService log)
		{
			var config = _Object.GetFirstConfiguration();
			SimpleCustomActionList actionList;
			CommandLineAction[] actions;
			IServices events;
			if (request.BuildType == VirtualProjectBuildType.Build)
			{
				actionList = config.BuildCommands;
			}
			else if (request.BuildType == VirtualProjectBuildType.Clean)
			{
				actionList = config.CleanCommands;
			}
			else if (request.BuildType == VirtualProjectBuildType.Rebuild)
			{
				// Rebuild runs the clean commands and then the build commands, with a missing list
				// counting as empty.
				actionList = new SimpleCustomActionList(config.CleanCommands.EnsureNotNull<CustomActionBase>().Concat(config.BuildCommands.EnsureNotNull<CustomActionBase>()));
			}
			else
				throw new Exception("Unsupported build type: " + request.BuildType);

			// Keeps only command-line actions not marked to skip, each given the project folder as
			// its path. If nothing remains, no session is started and null is returned.
			actions = actionList?.OfType<CommandLineAction>().Where(a => !a.SkipWhenRunningCommandList).Select(AssignProjectDirectory).ToArray();
			if (actions.IsNullOrEmpty())
				return null;

			events = new IServices(log, request.CompletionEvent);
			// Navigation receives the same events object the runner reports to.
			_Object.Navigation.Attach(events);
			return new CommandLineRunner(_Object._Abstractions, log, request, actions, events);
		}

		private CommandLineAction AssignProjectDirectory(CommandLineAction arg)
		{
			return arg.WithFullPath(_Object.ProjectPath.FullPath);
		}
	}

	/// <summary>
	/// Serves project-based virtual document requests, such as the ones ShowProperties creates,
	/// with a properties editor for this project.
	/// </summary>
	private class ProjectDocumentProvider : IEditorHost2, IDocumentFactory<VirtualDocumentRequest.ProjectBased>
	{
		private readonly FolderProject _Project;

		public ProjectDocumentProvider(FolderProject project)
		{
			_Project = project;
		}

		public IDocument CreateDocument(VirtualDocumentRequest.ProjectBased request) => new ProjectPropertiesEditor(_Project);

		public IDocument OpenVirtualDocument(VirtualDocumentRequest.ProjectBased request) => CreateDocument(request);
	}
}
