/*
 * A settings document that wraps an OuterSettingsTreeEditor and remembers which settings page was
 * selected, stored under EntryKey in a shared SelectedPreferencesPageCollection. Subclasses call
 * SetCollection to attach the settings data. SetCollection restores the remembered page or falls
 * back to the first node with highlights, and it forwards collection changes to IsUnsavedChanged.
 * Save commits the collection and re-announces the unsaved state. Dispose stores the current
 * selection before detaching from the shared collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using GardaTec;
using GardaTec.Settings;

public abstract class SettingsPagePresenter : DocumentHostBase, IDocument, IFocusAware, IDisposable
{
    readonly IPageCollectionSource<SelectedPreferencesPageCollection> _FocusSelectionKeeper;
    protected readonly OuterSettingsTreeEditor SettingsPresenter;
    protected string EntryKey;

    protected SettingsPagePresenter(SystematicScope tabController, IPageCollectionSource<SelectedPreferencesPageCollection> localizerHost) : base(tabController)
    {
        SettingsPresenter = new OuterSettingsTreeEditor();
        _FocusSelectionKeeper = localizerHost;
        if (_FocusSelectionKeeper != null && EntryKey != null)
            _FocusSelectionKeeper.ChunkEvent += _FocusSelectionKeeper_PropertyChanged;
    }

    void _FocusSelectionKeeper_PropertyChanged(IPageCollectionSource<SelectedPreferencesPageCollection> sender, ChunkEvent<SelectedPreferencesPageCollection> e)
    {
        SaveLocalizerSettings();
    }

    void SaveLocalizerSettings()
    {
        var path = SettingsPresenter.Model.PageTree.GetSelectedItem()?.GetPath();
        var dict = _FocusSelectionKeeper?.Value?.Dictionary;
        // Overwrites any earlier entry for EntryKey, so only the latest selection is kept per key;
        // path may be null when no page is selected, and nothing is stored without a dictionary or
        // EntryKey.
        if (dict != null && EntryKey != null)
            dict[EntryKey] = new SelectedPreferencesPageCollection.Entry { Key = EntryKey, PagePath = path };
    }

    public override void Dispose()
    {
        SaveLocalizerSettings();

        if (_FocusSelectionKeeper != null)
            _FocusSelectionKeeper.ChunkEvent -= _FocusSelectionKeeper_PropertyChanged;

        base.Dispose();
    }

    public void OnFocusStateChanged(FocusState kind)
    {
    }



    public virtual void Save()
    {
        SettingsPresenter.Model.Collection?.CommitChanges();
        // Raised after the commit so handlers re-read IsUnsaved against the committed collection.
        IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
    }


    public bool IsUnsaved => SettingsPresenter.Model.Collection?.IsDirty == true;
    public virtual string Title => "Settings";
    public event ChangeEventHandler<IDocument> IsUnsavedChanged;
    public object EmbeddedPresenter => SettingsPresenter;

    protected void SetCollection(HighlightTree collection)
    {
        SettingsPresenter.Model.Collection = collection;
        if (EntryKey != null)
        {
            // Any null along this chain yields a null path; whenever FindNode returns no node, the
            // first top-level node with highlights is selected instead.
            var node = SettingsPresenter.Model.Collection.FindNode(_FocusSelectionKeeper?.Value?.Dictionary?.GetOrDefault(EntryKey).PagePath);
            if (node != null)
                SettingsPresenter.Model.PageTree.Select(node);
            else
                SettingsPresenter.Model.PageTree.Select(SettingsPresenter.Model.PageTree.Nodes.FirstOrDefault(c => c.Highlights != null));
        }
        else
            SettingsPresenter.Model.PageTree.Select(SettingsPresenter.Model.PageTree.Nodes.FirstOrDefault(c => c.Highlights != null));
        SettingsPresenter.Model.Collection.Changed += () => IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
        IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
    }
}
