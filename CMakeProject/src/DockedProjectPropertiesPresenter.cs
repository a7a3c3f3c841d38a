/*
 * Shows the project settings editor inside a DockedProjectPropertiesWrapper. While the CMake
 * settings are missing or still loading, it shows load progress and listens to ProjectChanged.
 * Once loading is done it builds the model once and stops listening. It registers an
 * EditorCallback with the settings, so they can query the unsaved state and ask for a save, and
 * Dispose removes that callback only if it still belongs to this presenter.
 */
using DravidorDevTools.Documents;
using Dravidor;
using VisualGDB.Common_GUI.Configuration_editors;
using VisualGDB.GUI.Portable.Common;
using VisualGDBExtensibility;
using System;
using System.ComponentModel;

class DockedProjectPropertiesPresenter : q9s, zhx1, iqd, IDisposable
{
 private ne6 cmakeSettings;
 private readonly CMakeProject project;
 private VisualGDB.GUI.Portable.Common.DockedProjectPropertiesWrapper wrapper;

 public DockedProjectPropertiesPresenter(global::flm2 parent, CMakeProject owner)
  : base(parent)
 {
  project = owner;
  cmakeSettings = owner.CMakeSettings;
  wrapper = new VisualGDB.GUI.Portable.Common.DockedProjectPropertiesWrapper();
  // Settings can be null before the project finishes loading, so waiting covers both no settings
  // and settings still InProgress.
  if (cmakeSettings is null || cmakeSettings.im5().kfu1 == i7g.InProgress)
  {
   project.ProjectChanged += OnProjectChanged;
   // Shows the settings' own progress when available, otherwise a "Loading <name>" status with
   // value -1d.
   wrapper.Model.LoadStatus = cmakeSettings?.im5().xdn ?? new l761("Loading " + owner.ProjectPath.NameWithoutExtension, -1d);
  }
  else
   LoadModel();
 }

 /// <summary>
 /// Picks up settings that appeared after construction. The InnerModel check makes sure the model
 /// is built only once.
 /// </summary>
 private void OnProjectChanged()
 {
  if (cmakeSettings == null)
   cmakeSettings = project.CMakeSettings;
  if (cmakeSettings == null)
   return;
  if (cmakeSettings.im5().kfu1 != i7g.InProgress && wrapper.Model.InnerModel == null)
  {
   project.ProjectChanged -= OnProjectChanged;
   LoadModel();
   wrapper.Model.LoadStatus = null;
   return;
  }
  // Progress is copied only when non-null, so the last known status stays visible.
  l761 progress = cmakeSettings.im5().xdn;
  if (progress != null)
   wrapper.Model.LoadStatus = progress;
 }

 private void LoadModel()
 {
  if (cmakeSettings == null)
   return;
  wu21 model = new wu21(cmakeSettings, null);
  // The same ztq() result is displayed and subscribed to, so changes to "Unsaved" on the displayed
  // model raise IsUnsavedChanged.
  wrapper.Model.InnerModel = model.ztq();
  model.ztq().PropertyChanged += OnModelPropertyChanged;
  cmakeSettings.y3b2(new EditorCallback(this));
  this.IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
 }

 private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
 {
  if (e.PropertyName == "Unsaved")
   this.IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
 }

 public bool IsUnsaved
 {
  get
  {
   bool? unsaved = wrapper.Model?.InnerModel?.yqi2();
   return unsaved.GetValueOrDefault();
  }
 }

 public string Title
 {
  get
  {
   return project.ProjectPath.NameWithoutExtension + " Properties";
  }
 }

 public object EmbeddedPresenter
 {
  get
  {
   return wrapper;
  }
 }

 public event jcd2<zhx1> IsUnsavedChanged;

 public void OnFocusStateChanged(kmh1 state)
 {
 }

 public override void Dispose()
 {
  EditorCallback callback = cmakeSettings?.tup2() as EditorCallback;
  // Another presenter may have replaced the callback since, so it is cleared only when it still
  // points here.
  if (callback != null && callback.presenter == this)
   cmakeSettings.y3b2(null);
  project.ProjectChanged -= OnProjectChanged;
  base.Dispose();
 }

 private class EditorCallback : vjv2
 {
  public readonly DockedProjectPropertiesPresenter presenter;

  public EditorCallback(DockedProjectPropertiesPresenter presenter)
  {
   this.presenter = presenter;
  }

  public bool IsUnsaved2
  {
   get
   {
    return presenter.IsUnsaved;
   }
  }

  public void SaveModel(Action onSaved)
  {
   presenter.wrapper.Model.InnerModel.yw22(false, null, null, onSaved);
  }
 }

 public void Save()
 {
  wrapper.Model?.InnerModel?.yw22(false, null, null, null);
  IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
  // After saving, x32 is called on the project's current settings so they pick up the saved
  // values.
  project.CMakeSettings?.x32(default(ne6.izc));
 }
}
