/*
 * Loads project settings and turns them into a subsystem object, which does most of the project's
 * work. It then connects that object to the host. LoadSettings reads the settings, then
 * OnSettingsLoaded either reports the error through the status entry or calls InitializeSubsystem
 * and passes the subsystem's CodeSense provider to a CodeSenseUpdater. That updater reports either
 * a small file diff or a full reset whenever the provider's state changes. Build configurations
 * wrap the subsystem's per-configuration settings, and each BuildTask owns one build session from
 * construction to Dispose. Most public members act only when the subsystem implements the needed
 * interface, and return null, false or an empty result otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Building;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;

[d4k("com.visualgdb")]
[sm62("VisualGDBProjectSettings2", 1000)]
[v5x("cmake", 1000)]
public class CMakeProject : q9s, h0t, z462, IDisposable, qin1, cdv2, sau1, af02, bgj1
{
 class LoadedSettings
 {
  public readonly VisualGDBProjectSettings2 Settings;

  public LoadedSettings(VisualGDBProjectSettings2 settings)
  {
   Settings = settings;
  }
 }

 /// <summary>
 /// Takes settings from one of two sources: through the npi2 chain when request.tfv2 is an eau2, or
 /// else from the file at request.was.FullPath, which must exist or FileNotFoundException is
 /// thrown. Embedded and external embedded project settings also pass ShowMessage to npi2.chm1.
 /// </summary>
 LoadedSettings LoadSettings(qxm1 request)
 {
  VisualGDBProjectSettings2 settings;

  if (request.tfv2 is eau2 fn)
   settings = npi2.w9q2?.y84()?.jv5(fn);
  else if (File.Exists(request.was.FullPath))
   settings = i6j1.jz01(new ProjectSettingsFileInfo(request.was.FullPath));
  else
   throw new FileNotFoundException(request.was.FullPath + " is not a valid project file");
  if (settings.Project is EmbeddedProjectSubsystemSettings || settings.Project is ExternalEmbeddedProjectSubsystemSettings)
   npi2.chm1(ShowMessage);
  return new LoadedSettings(settings);
 }

 /// <summary>
 /// On error, the status gets an error entry whose delegate calls x282.zlv with the exception, and
 /// the error is also passed to vwa1.ggb1. On success the subsystem must be created first, because
 /// the CodeSense provider handed to the updater comes from it. A null provider is ignored by the
 /// updater.
 /// </summary>
 void OnSettingsLoaded(LoadedSettings loaded, qxm1 request, Exception error, CodeSenseUpdater updater)
 {
  if (error != null)
  {
   status.ha21(new qzi1.rte2(projectName, StatusReportType.Error, delegate
   {
    x282.zlv(error);
   }));

   vwa1.ggb1(this, error, "failed to load project");
  }
  else
  {
   InitializeSubsystem(request, loaded.Settings);
   updater.SetCodeSenseProvider(subsystem is j8f1 provider ? provider.d7q() : null);
   status.ha21(null);
   this.LoadCompleted?.Invoke(this, EventArgs.Empty);
  }
 }

 /// <summary>
 /// Xilinx Vitis settings always get a pnv. Otherwise ba81.j2x1 is tried first, and yi12.ex71 is
 /// used only when it returns null. The exception for a missing CodeSense provider is thrown after
 /// subsystem is already assigned.
 /// </summary>
 void InitializeSubsystem(qxm1 request, VisualGDBProjectSettings2 settings)
 {
  fj62 engine = services.obo2();
  if (settings.Project is XilinxVitisProjectSubsystemSettings)
   subsystem = new pnv(services.xwp1(), settings);
  else
   subsystem = ba81.j2x1(engine, settings, request.tfv2) ?? yi12.ex71(engine, settings, request.tfv2);
  m992 codeSense = (subsystem as j8f1)?.d7q();
  if (codeSense == null)
   throw new Exception("Missing CodeSense provider for project");
  codeSense.i22(systemHeaders.jjz.ara1(), systemHeaders.jjz.huw1);
  // The registrations below use true here and false in Dispose, which undoes them in reverse
  // order.
  subsystem.bo5(hostCallbacks);
  subsystem.se2(new fzj2(this, services.dqa2));
  if (subsystem is ne6 cmake)
   cmake.ckg2(OnSubsystemChanged);
  if (subsystem is pr31 builder)
   builder.bw3(OnBuildEvent);
  status.b0c1(subsystem.w46());
  services.kkb1.s2p1().wol2(hostCallbacks, true);
  services.tr5.sy22(this, true);
 }

 void OnSubsystemChanged(object sender, EventArgs e)
 {
  Host.vu3();
 }

 void OnBuildEvent(object sender, xo12 e)
 {
  services.kkb1.hs3.op61.xln2(d6t.dfv(e.r89), this, e, null);
 }

 /// <summary>
 /// Remembers the source and profile from the last CreateCodeSenseSource call. When the provider's
 /// state changes, it compares them with the new profile and reports either a small diff through
 /// n31 or a full reset through n45(null).
 /// </summary>
 private class CodeSenseUpdater : idy<tfk, nw52>
 {
  private CMakeProject owner;

  private sse cachedSource;

  private CodeSenseProfile cachedProfile;

  private wnf<tfk, nw52> reporter;

  private m992 codeSenseProvider;

  public wnf<tfk, nw52> Reporter
  {
   get
   {
    return reporter;
   }
   set
   {
    reporter = value;
   }
  }

  public CodeSenseUpdater(CMakeProject owner)
  {
   this.owner = owner;
  }

  /// <summary>
  /// Null is ignored, so OnSettingsLoaded can pass a missing provider through. A second non-null
  /// provider throws InvalidOperationException. Once subscribed, the reporter is reset so that
  /// consumers ask for a fresh source.
  /// </summary>
  public void SetCodeSenseProvider(m992 provider)
  {
   if (provider == null)
    return;
   if (codeSenseProvider != null)
    throw new InvalidOperationException("CodeSenseProvider is already set");
   codeSenseProvider = provider;
   codeSenseProvider.t05(OnCodeSenseStateChanged);
   Reporter?.n45(null);
  }

  /// <summary>
  /// The diff path needs all of these: a cached source, a new profile, an old profile, and e.df41
  /// false. The cache is not refreshed here, so the comparison is always against the last
  /// CreateCodeSenseSource call.
  /// </summary>
  private void OnCodeSenseStateChanged(object sender, dq42 e)
  {
   sse source = cachedSource;
   if (source != null)
   {
    CodeSenseProfile newProfile = e.hh01;
    if (newProfile != null)
    {
     CodeSenseProfile oldProfile = cachedProfile;
     if (oldProfile != null && !e.df41)
     {
      // Only entries with axd2 set count as files, matching the filter in GetCurrentSourceFiles,
      // so both sides of the set difference are comparable.
      DocumentPath[] oldFiles = source.fn3().Where(f => f.axd2).ArraySelect(f => f.a5j1);
      DocumentPath[] newFiles = owner.services.o62.lxc2(GetCurrentSourceFiles);
      DocumentPath[] addedFiles = newFiles.Except(oldFiles).ToArray();
      DocumentPath[] removedFiles = oldFiles.Except(newFiles).ToArray();
      // A diff is used only for small file changes with otherwise identical profiles. For example,
      // 3 added and 8 removed gives 11, which is over 10, so the code falls through to a full
      // reset. Null external source set lists are treated as empty, so null and an empty array
      // compare equal.
      if (addedFiles.Length + removedFiles.Length <= 10 && newProfile.ConfigurationAndPlatform == oldProfile.ConfigurationAndPlatform && object.Equals(newProfile.DefaultCFLAGS, oldProfile.DefaultCFLAGS) && object.Equals(newProfile.DefaultCXXFLAGS, oldProfile.DefaultCXXFLAGS) && newProfile.Settings.Equals(oldProfile.Settings) && (newProfile.ExternalSourceSetFiles ?? new string[0]).SequenceEqual(oldProfile.ExternalSourceSetFiles ?? new string[0]))
      {
       var modifiedFiles = r4l2.sxx2(Path.GetDirectoryName(owner.ProjectPath.FullPath), oldProfile, newProfile);
       // When nothing changed, no report is sent, but the return still skips the full reset below.
       if (addedFiles.Length != 0 || removedFiles.Length != 0 || modifiedFiles.Count > 0)
        Reporter?.n31(new nw52(addedFiles, removedFiles, modifiedFiles));
       return;
      }
     }
    }
   }
   // Full reset. When the state is Reloaded or e.k8e is set, the source contexts attached to open
   // documents are also refreshed through o62.mwe.
   Reporter?.n45(null);
   if (e.bjg1 == kkf.Reloaded || e.k8e)
    owner.services.o62.mwe(RefreshAttachedContexts, default(xjc2));
  }

  /// <summary>
  /// Returns null until a provider is set. The profile is read before the source is loaded, and
  /// both are cached as the baseline for the next diff.
  /// </summary>
  public tfk CreateCodeSenseSource(qzc2 request)
  {
   if (codeSenseProvider == null)
    return null;
   CodeSenseProfile profile = codeSenseProvider.hp5();
   sse source = owner.services.o62.lxc2(LoadCodeSenseSource);
   cachedSource = source;
   cachedProfile = profile;
   return new tfk(profile, source);
  }

  /// <summary>
  /// Passes false for the preconfiguration script when only listing files for a diff;
  /// LoadCodeSenseSource passes true for a full source load.
  /// </summary>
  private DocumentPath[] GetCurrentSourceFiles()
  {
   return codeSenseProvider.jq4(runDynamicPreconfigurationScript: false).fn3().Where(f => f.axd2)
    .Select(f => f.a5j1)
    .ToArray();
  }

  /// <summary>
  /// Every document is cast to gho; documents with no attached source context are skipped.
  /// </summary>
  private void RefreshAttachedContexts()
  {
   foreach (uif document in owner.services.kkb1.vl.AllDocuments)
    ((gho)document).AttachedSourceContext?.mx1(aj22.AnyUpdate);
  }

  private sse LoadCodeSenseSource()
  {
   return codeSenseProvider.jq4(runDynamicPreconfigurationScript: true);
  }
 }

 /// <summary>
 /// Wraps one lfh2 settings object from the subsystem. Build requests go to the subsystem only when
 /// it is a pr31; otherwise CreateBuildTask returns null.
 /// </summary>
 private class BuildConfiguration : azg1
 {
  private CMakeProject owner;

  public readonly lfh2 settings;

  public string Name
  {
   get
   {
    return settings.l();
   }
  }

  public BuildConfiguration(CMakeProject owner, lfh2 settings)
  {
   this.owner = owner;
   this.settings = settings;
  }

  public msz CreateBuildTask(vgn2 request, bh51 options)
  {
   if (!(owner.subsystem is pr31 builder))
    return null;
   return new BuildTask(this, request, options, builder);
  }

  public yhi2 StartBuild(bh51 options, EventWaitHandle cancelEvent)
  {
   // Null when the subsystem is not a pr31 or the started build is not a yhi2.
   return (owner.subsystem as pr31)?.lg2(null, default(VirtualProjectBuildType), cancelEvent, options) as yhi2;
  }

  /// <summary>
  /// The build session is created in the constructor, used by Execute, and finished in Dispose.
  /// Dispose reports success only if Execute caught no exception.
  /// </summary>
  private class BuildTask : msz, kkp, IDisposable
  {
   private readonly BuildConfiguration configuration;

   private readonly bh51 options;

   private readonly pr31 builder;

   private readonly co52 buildSession;

   private Exception error;

   private readonly vgn2 request;

   public vgn2 Request
   {
    get
    {
     return request;
    }
   }

   public BuildTask(BuildConfiguration configuration, vgn2 request, bh51 options, pr31 builder)
   {
    this.configuration = configuration;
    this.request = request;
    this.options = options;
    this.builder = builder;
    buildSession = builder.lg2(null, request.ufy, Request.tci, this.options);
   }

   public bool Execute(uqf2 context)
   {
    // Waits 500 ms for the builder's mutex, then waits without a timeout, so the build never
    // starts without the mutex when one exists. The finally block releases it whether ep5 succeeds
    // or throws.
    System.Threading.Mutex mutex = builder.c83();
    if (mutex != null && !mutex.WaitOne(500))
     mutex.WaitOne();
    try
    {
     builder.ep5(Request.ufy, configuration.settings, buildSession, Request.tci, Request.zsm2 as xo12);
    }
    catch (Exception ex)
    {
     // The exception is kept rather than rethrown, so Dispose can pass a failure flag to the
     // session.
     error = ex;
     return false;
    }
    finally
    {
     mutex?.ReleaseMutex();
    }
    return true;
   }

   public void Dispose()
   {
    // The session is told the outcome through qj2 before it is disposed.
    buildSession?.qj2(Request.ufy, error == null);
    buildSession?.Dispose();
   }
  }
 }

 readonly string projectName;
 nvx1 fileIndex;
 readonly yn81 dispatcher;
 readonly bt42 propertyPages;
 readonly qzi1 status;
 readonly ouf2 host;
 xyk2 currentConfiguration;
 readonly DocumentPath projectPath;
 azg1 activeConfiguration;
 ugh1 projectRoot;
 /// <summary>
 /// Null until InitializeSubsystem runs, which is why most members below use null-conditional
 /// access.
 /// </summary>
 private k142 subsystem;
 v7f1 codeModel;
 ProjectHostCallbacks hostCallbacks;
 public readonly qje1 projectContext;
 internal h9j services;

 public event Action ProjectChanged;

 public z0s1 Status
 {
  get
  {
   return status;
  }
 }

 public ouf2 Host
 {
  get
  {
   return host;
  }
 }

 public xyk2 CurrentConfiguration
 {
  get
  {
   return currentConfiguration;
  }
  private set
  {
   currentConfiguration = value;
  }
 }

 public DocumentPath ProjectPath
 {
  get
  {
   return projectPath;
  }
 }

 public azg1[] Configurations
 {
  get
  {
   // Builds new BuildConfiguration wrappers on every read. Null when the subsystem is missing or
   // wq3 returns null.
   return subsystem?.ev1().wq3()?.ArraySelect(CreateConfiguration);
  }
 }

 public event EventHandler LoadCompleted;

 public bool? GetBuildState(bool refresh)
 {
  if (!(subsystem is pr31 builder))
   return null;
  // The active configuration's settings are passed only when it is a BuildConfiguration; otherwise
  // null is passed.
  return builder.bw1(refresh, (activeConfiguration as BuildConfiguration)?.settings);
 }

 public azg1 ActiveConfiguration
 {
  get
  {
   return activeConfiguration;
  }
  set
  {
   // Any azg1 is stored, but only a BuildConfiguration is forwarded to the subsystem through sg1.
   activeConfiguration = value;
   if (value is BuildConfiguration configuration)
    subsystem?.sg1(configuration.settings);
  }
 }

 gvm systemHeaders;

 public ozq2 ProjectRoot
 {
  get
  {
   // Cached after the first non-null kv4 result. While the subsystem is null it is retried on
   // every read. Null if the root is not an ozq2.
   return (projectRoot ?? (projectRoot = subsystem?.kv4())) as ozq2;
  }
 }

 public bt42 PropertyPages
 {
  get
  {
   return propertyPages;
  }
 }

 /// <summary>
 /// Reads the CodeSense provider from the subsystem on each access instead of caching it.
 /// GetBuildOptions always returns null.
 /// </summary>
 class ProjectConfigurationState : w0l2, xyk2, xim2
 {
  private CMakeProject owner;

  public ProjectConfigurationState(CMakeProject owner)
  {
   this.owner = owner;
  }

  public m992 CodeSenseProvider
  {
   get
   {
    return (owner.subsystem as j8f1)?.d7q();
   }
  }

  public o6l GetBuildOptions(bool refresh = true)
  {
   return null;
  }

  public void RefreshState()
  {
   (CodeSenseProvider as s58)?.k9w1();
   (owner.subsystem as ne6)?.x32(default(ne6.izc));
  }
 }

 public bool IsBusy
 {
  get
  {
   if (!(subsystem is a601 busyTracker))
    return false;
   return busyTracker.qs();
  }
 }

 public yh81 GetFileInfo(DocumentPath path)
 {
  return fileIndex.stk(path);
 }

 public int GetFileSortKey(DocumentPath path)
 {
  // Files for which y2f2 is true get key 2000; all others get 0.
  if (fileIndex.stk(path).y2f2())
   return 2000;
  return 0;
 }

 internal qzi1 GetFileStatus(DocumentPath path)
 {
  return fileIndex.a171(path);
 }

 public void OnDocumentEdited(lu51 edit)
 {
  GetFileStatus(((gho)edit.l392).FullPath)?.e2l(edit);
 }

 public override void Dispose()
 {
  services.tr5.sy22(this, false);
  services.kkb1.s2p1().wol2(hostCallbacks, false);
  xwe1.Dispose(ref codeModel);
  subsystem?.Dispose();
  base.Dispose();
 }

 /// <summary>
 /// Handles only ProjectOrItemProperties requests. With a specific item it creates a ven under a
 /// "Properties" node; without one it creates the docked settings presenter. Any other kind returns
 /// null.
 /// </summary>
 class PropertyPageProvider : bt42, cvf2<VirtualDocumentRequest.ProjectBased>
 {
  private CMakeProject owner;

  public PropertyPageProvider(CMakeProject owner)
  {
   this.owner = owner;
  }

  public zhx1 CreatePresenter(VirtualDocumentRequest.ProjectBased request)
  {
   if (request.Kind == VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties)
   {
    if (!request.SpecificProjectItem.IsNullOrEmpty())
     return new ven(vwa1.y702(owner.SystematicNode, "Properties"), owner, request.SpecificProjectItem, owner.status);
    return new DockedProjectPropertiesPresenter(vwa1.y702(owner.SystematicNode, "VisualGDBSettings"), owner);
   }
   return null;
  }
 }

 internal DocumentPath ToProjectPath(diw path)
 {
  return new DocumentPath(path.ci21);
 }

 internal void RefreshFileTree(qzi1 fileStatus)
 {
  yh81 location = fileStatus.xbn2();
  // The file location is computed before dispatching, and only the tree update itself runs inside
  // gr5.
  dispatcher.gr5(false, delegate
  {
   Host.o76(location, default(yh81));
  });
 }

 /// <summary>
 /// Receives callbacks from the subsystem and the host. Save and change requests go to the host and
 /// to ProjectChanged, and a reload refreshes the status from the subsystem before calling
 /// Host.o76.
 /// </summary>
 private class ProjectHostCallbacks : nod2, gei1
 {
  private CMakeProject owner;

  private CanonicalDocumentPath[] selectedPaths;
  public CanonicalDocumentPath[] SelectedPaths
  {
   get { return selectedPaths; }
   private set { selectedPaths = value; }
  }

  public ProjectHostCallbacks(CMakeProject owner)
  {
   this.owner = owner;
  }

  public void OnBuildRequested(nri request)
  {
  }

  public void OnSaveRequested()
  {
   owner.Host.n05();
  }

  public void OnChangeRequested()
  {
   owner.ProjectChanged?.Invoke();
  }

  public void OnReloadRequested()
  {
   owner.status.b0c1(owner.subsystem?.w46());
   owner.Host.o76(default, default);
  }

  public void OnSelectionChanged(DocumentPath[] paths)
  {
   // A null selection stays null; otherwise each path is made canonical before ivv1 is called.
   SelectedPaths = paths?.ArraySelect(CanonicalDocumentPath.Make);
   owner.services.kkb1.s2p1().ivv1();
  }
 }

 internal DocumentPath ToDocumentPath(diw path)
 {
  return new DocumentPath(path.ci21);
 }

 internal ne6 CMakeSettings
 {
  get
  {
   return subsystem as ne6;
  }
 }

 internal void SetCodeModel(v7f1 model)
 {
  // The previous model is disposed before the new one is stored, so this object owns the model
  // passed in.
  xwe1.Dispose(ref codeModel);
  codeModel = model;
 }

 public klc2 GetLanguageInfo(uif document)
 {
  string fileName = ((gho)document).FullPath.FileName;
  // "Makefile" is matched case-sensitively, while the extensions are not. For example,
  // "CMakeLists.txt" gets the default info and "main.c" gets "cpp".
  if (fileName == "Makefile" || fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".cmake", StringComparison.OrdinalIgnoreCase))
   return default;
  return new klc2("cpp", 0);
 }

 public qb9 GetDocumentState(DocumentPath path)
 {
  return fileIndex.nk6(path);
 }

 public k4d2 GetReconfigureCommand()
 {
  // Offered only for yi12 subsystems. The command calls e7r(true).
  if (!(subsystem is yi12 reconfigurable))
   return null;
  return new k4d2("reload", "Clean and Reconfigure project", PostBuildLinkIcon.Refresh, delegate
  {
   reconfigurable.e7r(true);
  }, vu91.Toolbar);
 }

 public string GetMenuTreePath(string path)
 {
  if (string.IsNullOrEmpty(path))
   return null;
  // Backslashes become slashes: "Build\\Debug" turns into npi2.ynq() + "/MenuTree/Build/Debug".
  return npi2.ynq() + "/MenuTree/" + path.Replace('\\', '/');
 }

 public void OpenProjectProperties(yh81 item)
 {
  if (!(Host is dr72.vbc2))
   throw new Exception("The project is not connected to the project host");
  // Opens a ProjectOrItemProperties request, which is the kind
  // PropertyPageProvider.CreatePresenter handles.
  services.dqa2.rs2(new VirtualDocumentRequest.ProjectBased(ProjectPath, VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties)
  {
   SpecificProjectItem = item.cdi2()
  });
 }

 public void ReloadProject()
 {
  (subsystem as a601)?.m62(null, false);
 }

 public SessionBase CreateDebugSession(fq21 target, DebugSessionStartMode mode)
 {
  return new DebugSessionController(this, mode);
 }

 public DocumentPath[] FindSourceFiles(apv1 query)
 {
  // Returns null for an empty query path. If the subsystem is not an ne6 or the listing is null,
  // an empty array is returned.
  string path = query?.ad4();
  if (string.IsNullOrEmpty(path))
   return null;
  string directory = h592.b8b2(path);
  string extension = h592.wcl(path);
  // Lists the files in the query path's directory and keeps those whose h592.wcl extension equals
  // the query's. For example, a ".cpp" query keeps only files that also yield ".cpp".
  return services.o62.lxc2(() => CMakeSettings?.eu(directory))
   ?.Where(f => h592.wcl(f) == extension)
   .ArraySelect(f => ToDocumentPath(new diw(f))) ?? new DocumentPath[0];
 }

 public phh[] Targets
 {
  get
  {
   // A new list on each read; when the subsystem is not an ne6, the result is an empty array.
   List<phh> targets = new List<phh>();
   CMakeSettings?.we(targets);
   return targets.ToArray();
  }
 }

 public string DisplayName
 {
  get
  {
   return CMakeSettings?.o4();
  }
 }

 public void AddTarget(phh target)
 {
  CMakeSettings?.yz2(target);
 }

 public GdbSession CreateLaunchSession(DebugSessionStartMode mode, BreakpointSyncHelper breakpoints)
 {
  // Only ne6 subsystems can launch a session; any other subsystem throws
  // InvalidOperationException.
  ne6 settings = subsystem as ne6 ?? throw new InvalidOperationException($"{ProjectPath} does not support launching debug sessions");
  return new GdbSession(new GDBSessionLaunchOptions
  {
   MainSettingsFile = new ProjectSettingsFileInfo(ProjectPath.FullPath),
   ProjectInfo = settings.s04(),
   SpecialStartMode = mode
  }, settings.xsp1(), breakpoints);
 }

 void ShowMessage(string message)
 {
  // The message is not shown directly; it is queued through in2().mwe.
  services.kkb1.in2().mwe(delegate
  {
   services.kkb1.v1g1().uk3(message, null);
  }, default(xjc2));
 }

 private BuildConfiguration CreateConfiguration(lfh2 settings)
 {
  return new BuildConfiguration(this, settings);
 }
}
