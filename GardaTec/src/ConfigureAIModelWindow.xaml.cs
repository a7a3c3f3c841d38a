using ObroVex.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.GUI.DialogWindows;
using ObroVex.Engine;

/// <summary>
/// Model + UI wrapper shown in the configuration dialog.
/// </summary>
public partial class ModelConfigViewModel : NotifyPropertyChangedImpl
{
    /// <summary>
    /// Base type for configuration entries shown in the dialog.
    /// </summary>
    public abstract class ConfigurationEntryWrapper : NotifyPropertyChangedImpl, ITitled { public abstract string Title { get; } }

    // Immutable base configuration (changes are applied to a clone in m_WorkingCopy).
    readonly LanguageModelSetup _BaseConfiguration;

    LanguageModelSetup m_WorkingCopy;

    /// <summary>
    /// End user visible model name.
    /// </summary>
    public string ModelName => Setup.Alias ?? Setup.Key.ModelID;

    readonly IModelProviderInfo _ClientInfo;

    readonly AIEditingEngine _Engine;

    readonly Action OnConfigurationChanged;

    ConfigurationEntryWrapper[] _ConfigurationEntries;

    // Async refresh completion.
    readonly BackgroundTask _LastUpdateTask;

    string _UsageLine;

    /// <summary>
    /// Creates the dialog model wrapper.
    /// </summary>
    public ModelConfigViewModel(AIEditingEngine a_Engine, LanguageModelSetup a_ModelConfiguration, Action a_OnConfigurationChanged = null, IModelProviderInfo a_Model = null)
    {
        _BaseConfiguration = a_ModelConfiguration;
        OnConfigurationChanged = a_OnConfigurationChanged;
        _ClientInfo = a_Model;
        _Engine = a_Engine;
        _LastUpdateTask = new BackgroundTask(a_Engine.IdeHost.Cache.ProductVersion);
    }

    /// <summary>
    /// Effective configuration (working copy wins over immutable base instance).
    /// </summary>
    public LanguageModelSetup Setup => m_WorkingCopy ?? _BaseConfiguration;

    /// <summary>
    /// Background task that loads the model configuration metadata.
    /// </summary>
    public BackgroundTask LastUpdateTask => _LastUpdateTask;

    /// <summary>
    /// Creates a (lazy) clone of the base configuration if dialog changes are requested.
    /// </summary>
    public LanguageModelSetup EnsureClonedSetup() { return m_WorkingCopy ?? (m_WorkingCopy = _BaseConfiguration.Clone()); }

    /// <summary>
    /// Usage line shown below the configuration rows.
    /// </summary>
    public string UsageLine { get => _UsageLine; set { _UsageLine = value; OnPropertyChanged(nameof(UsageLine)); } }

    /// <summary>
    /// Returns the configuration rows populated from the model metadata, or null while the configuration is still being loaded.
    /// </summary>
    public ConfigurationEntryWrapper[] ConfigurationEntries
    {
        get
        {
            if (LastUpdateTask.IsCompleted() || _ConfigurationEntries != null) return _ConfigurationEntries;
            LastUpdateTask.Defer(DoAsyncUpdate, new StatusReport("Loading...", -1));
            LastUpdateTask.Wait(100);
            return null;
        }
    }

    void DoAsyncUpdate(TaskContext a_Progress)
    {
        if (_ClientInfo != null)
        { Fetch(a_Progress, _ClientInfo); return; }
        var provider = _Engine.Annotations.FindChatClient(Setup.Key.ClientInstance)
                       ?? throw new Exception($"Unknown provider: {Setup.Key.ClientInstance}");
        using (var cli = _Engine.Annotations.CreateService(provider, null))
        {
            var allModels = cli.CreateSessionFor(_Engine.FileProvider.CreateContextProvider(a_Progress));
            var info = allModels.Tools.FirstOrDefault(IsMatchedModel)
                       ?? throw new Exception($"Unknown model ID:{ Setup.Key.ModelID}");
            UsageLine = allModels.Label;
            Fetch(a_Progress, info);
        }
    }

    private void Fetch(TaskContext a_Progress, IModelProviderInfo info)
    {
        var config = new List<ConfigurationEntryWrapper>(2) { new InternalNameEntry(this), new ShowAsEntry(this) };
        var effectiveID = Setup.Key.ModelID;
        foreach (var e in info.Models ?? new ModelConfigurationEntry[0])
        {
            if (e.ModelRegex == null || e.ModelRegex.IsMatch(effectiveID))
            {
                var s = e as ModelConfigurationEntry.String;
                if (s != null)
                    config.Add(new StringEntry(s, this));
                else if (e is ModelConfigurationEntry.Int i)
                    config.Add(new IntEntry(i, this));
                else if (e is ModelConfigurationEntry.OptionalBool b)
                    config.Add(new OptionalBoolEntry(b, this));
            }
        }

        _ConfigurationEntries = config.ToArray();
        OnPropertyChanged(nameof(ConfigurationEntries));
        a_Progress.ReportProgress(null);
    }

    /// <summary>
    /// Returns the working configuration only when the user actually changed something.
    /// </summary>
    public LanguageModelSetup ClonedSetup => m_WorkingCopy;

    /// <summary>
    /// Adds or updates a model configuration override.
    /// </summary>
    public void SetConfigurationValue(string key, string value)
    {
        var m = EnsureClonedSetup();
        var cfg = m.Configuration ?? (m.Configuration = new LanguageModelSetup.ConfigurationEntry[] {});
        for (int i = 0; i < m.Configuration.Length; i++)
            if (m.Configuration[i].Key == key)
            {
                m.Configuration[i].Value = value;
                return;
            }

        m.Configuration = m.Configuration.AppendSlow(new LanguageModelSetup.ConfigurationEntry() { Key = key, Value = value }).ToArray();
    }

    /// <summary>
    /// Returns the value of a model configuration override, or null if it is not set.
    /// </summary>
    public string GetConfigurationValue(string key) => Setup.Configuration?.FirstOrDefault(i => i.Key == key).Value;

    void TriggerConfigurationChanged()
    {
        OnConfigurationChanged?.Invoke();
    }

    bool IsMatchedModel(IModelProviderInfo a_Info)
    {
        return a_Info.ProviderName == Setup.Key.ModelID;
    }

    private class InternalNameEntry : ConfigurationEntryWrapper, IStringConfigurationEntry, ITitled
    {
        readonly ModelConfigViewModel m_Owner;

        public InternalNameEntry(ModelConfigViewModel owner) { m_Owner = owner; }

        public string Value { get => m_Owner.Setup.Key.ModelID; set { } }
        public bool IsReadOnly => false;
        public override string ToString() => Title;
        public override string Title => "Internal name:";
    }

    private class ShowAsEntry : ConfigurationEntryWrapper, IStringConfigurationEntry, ITitled
    {
        readonly ModelConfigViewModel m_Owner;

        public ShowAsEntry(ModelConfigViewModel owner) { m_Owner = owner; }

        public string Value
        {
            get => m_Owner.Setup.Alias.NullIfEmpty() ?? m_Owner.Setup.Key.ModelID;
            set
            {
                m_Owner.EnsureClonedSetup().Alias = value;
                m_Owner.TriggerConfigurationChanged();
            }
        }

        public bool IsReadOnly => false;
        public override string ToString() => Title;
        public override string Title => "Show as:";
    }

    private class StringEntry : ConfigurationEntryWrapper, IStringConfigurationEntry, ITitled
    {
        ModelConfigViewModel m_Owner;
        ModelConfigurationEntry.String m_Entry;

        public StringEntry(ModelConfigurationEntry.String a_Entry, ModelConfigViewModel a_Owner) { m_Owner = a_Owner; m_Entry = a_Entry; }

        public string Value { get => m_Owner.GetConfigurationValue(m_Entry.ID); set => m_Owner.SetConfigurationValue(m_Entry.ID, value); }
        public bool IsReadOnly => false;
        public override string ToString() => Title;
        public override string Title => m_Entry.Title + ":";
    }

    private class IntEntry : ConfigurationEntryWrapper, IIntConfigurationEntry, ITitled
    {
        ModelConfigViewModel m_Owner;
        ModelConfigurationEntry.Int m_Entry;

        public IntEntry(ModelConfigurationEntry.Int a_Entry, ModelConfigViewModel a_Owner) { m_Owner = a_Owner; m_Entry = a_Entry; }

        public int Value
        {
            get
            {
                var c = m_Owner.GetConfigurationValue(m_Entry.ID);
                if(!string.IsNullOrEmpty(c))
                    return int.Parse(c);

                return m_Entry.DefaultValue;
            }
            set { m_Owner.SetConfigurationValue(m_Entry.ID, value.ToString()); }
        }

        public override string ToString() => Title;
        public override string Title => m_Entry.Title + ":";
    }

    private class OptionalBoolEntry : ConfigurationEntryWrapper, IOptionalBoolConfigurationEntry, ITitled
    {
        ModelConfigViewModel m_Owner;
        ModelConfigurationEntry.OptionalBool m_Entry;

        public OptionalBoolEntry(ModelConfigurationEntry.OptionalBool a_OptionalBool, ModelConfigViewModel a_Owner) { m_Owner = a_Owner; m_Entry = a_OptionalBool; }

        public bool? IsChecked
        {
            get
            {
                var v = m_Owner.GetConfigurationValue(m_Entry.ID);
                if(string.IsNullOrEmpty(v))
                    return null;
                return bool.Parse(v);
            }
            set { m_Owner.SetConfigurationValue(m_Entry.ID, value?.ToString() ?? ""); }
        }

        public override string ToString() => Title;
        public override string Title => m_Entry.Title + ":";
    }
}
