/*
 * Builds scope configurators for an AI editing session whose reference-discovery options live in
 * the project's AI editing preferences. Each property reads the current value through the
 * preference store cast to PreferenceHolder, and writes through MarkUnsaved() on that same store
 * before raising PropertyChanged, so every edit is flagged as unsaved. The quoting mode is fixed
 * when the configurator is created and returned as is.
 */
using System.Runtime.CompilerServices;
using ObroVex.Engine;
using ObroVex.Session;
using ObroVex.Settings;
using DravidorDevTools.Parsing.SemanticOutline;
using System.Windows.Controls;
using Dravidor.Core.Tools;

public class ScopeConfiguratorFactory : ConfiguratorFactoryBase
{
    private readonly AiEditSession _owner;

    public ScopeConfiguratorFactory(AiEditSession owner)
    {
        _owner = owner;
    }

    public IReferenceScopeOptions CreateConfigurator(ReferencedNodeQuotingMode renderingMode, bool allowExtendedIncludeScopes)
    {
        // Each call returns a new configurator bound to the owning session.
        return new ScopeConfigurator(_owner, renderingMode);
    }

    private class ScopeConfigurator : NotifyPropertyChangedImpl, IDeterministicScopeConfigurator, IReferenceScopeOptions
    {
        private readonly AiEditSession _owner;
        private ReferencedNodeQuotingMode _renderingMode;

        public ScopeConfigurator(AiEditSession owner, ReferencedNodeQuotingMode renderingMode)
        {
            _owner = owner;
            _renderingMode = renderingMode;
        }

        public bool CollectDeterministicReferences
        {
            get => ((PreferenceHolder<AIEditingPreferences>)_owner.host.ProjectInfoProvider.store).Value.CollectDeterministicReferences;
            set
            {
                // Besides storing the value, the active session's chat panel is told of the change
                // when that session is an AiEditSession2.
                _owner.host.ProjectInfoProvider.store.MarkUnsaved().CollectDeterministicReferences = value;
                (_owner.host.ActiveSession as AiEditSession2)?.ChatPanel.OnDeterministicReferencesChanged();
                OnPropertyChanged(nameof(CollectDeterministicReferences));
            }
        }
        public int DeterministicScopeDepth
        {
            get => ((PreferenceHolder<AIEditingPreferences>)_owner.host.ProjectInfoProvider.store).Value.DeterministicReferenceDiscoveryDepth;
            set
            {
                _owner.host.ProjectInfoProvider.store.MarkUnsaved().DeterministicReferenceDiscoveryDepth = value;
                OnPropertyChanged(nameof(DeterministicScopeDepth));
            }
        }
        public bool SkipWellKnownFiles
        {
            get => ((PreferenceHolder<AIEditingPreferences>)_owner.host.ProjectInfoProvider.store).Value.SkipWellKnownFiles;
            set
            {
                _owner.host.ProjectInfoProvider.store.MarkUnsaved().SkipWellKnownFiles = value;
                OnPropertyChanged(nameof(SkipWellKnownFiles));
            }
        }
        /// <summary>
        /// Fixed label text for the SkipWellKnownFiles option.
        /// </summary>
        public string SkipWellKnownFilesText => "Skip symbols in toolchain headers";

        public ReferencedNodeQuotingMode GetQuotingMode() => _renderingMode;
    }
}
