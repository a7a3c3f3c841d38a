/*
 * Lists the chat models offered by a chat-completion client so the user can tick the ones to
 * import, and then registers a coding-model setup for each ticked model. Configure stores the
 * client setup and icon, then fetches the model list on a background task slot. Each model is
 * wrapped in a ModelWrapper, which is pre-linked to any setup that already exists for that client.
 * The UI dispatcher then applies the name filter to publish FilteredModels. The view's checkboxes
 * and Space key write to a set of ticked wrappers that the view model shares, and that set drives
 * both validation and the Next commit.
 */
using Avalonia.Controls;
using ObroVex.Engine;
using ObroVex.GUI.DialogWindows;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Status;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.GUI.Portable.Controls.Text;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;

namespace ObroVex.Wizards.ModelImport
{
    public partial class ModelSelectionPage : UserControl
    {
        public ModelSelectionPage(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
            //Listen for Space keys on the selected list items
            lstModels.AddHandler(InputElement.KeyDownEvent, LstModels_PreviewKeyDown, RoutingStrategies.Tunnel);
        }
		
        /// <summary>
        /// The handler is registered with tunnel routing, so it runs as the key travels down to the
        /// list, before the focused item handles it.
        /// </summary>
        void LstModels_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                var list = sender as ListBox;
                if (list != null)
                {
                    bool? newValue = null;
                    //Go over all selected items
                    foreach (var model in list.SelectedItems.OfType<ModelImpl.ModelWrapper>())
                        if (model.CanUncheck)
                        {
                            // The first item that can be unticked decides the direction for the
                            // whole selection. For example, if the selection holds A (ticked) and
                            // B (unticked), newValue becomes false and both end up unticked. Items
                            // that are already configured are skipped, so they never set the
                            // direction.
                            if (newValue == null)
                                newValue = !model.IsChecked;
                            model.IsChecked = newValue.Value;
                        }
                }
            }
        }

        public ModelImpl Model { get; }
    }
    #region View model
    public partial class ModelSelectionPage
    {
        public class ModelImpl : WizardPage
        {
            private readonly IAICodingEngine _Engine;
            private ModelWrapper[] _Models;
            private ModelWrapper[] _FilteredModels;
            private string _Filter;
            private ModelWrapper _SelectedModel;
            private ChatCompletionClientSetup _ClientSetup;
            private ModelKindIcon _Icon;
            /// <summary>
            /// Holds only the models the user ticked. Already-configured wrappers never enter this
            /// set, because their IsChecked setter returns early.
            /// </summary>
            private HashSet<ModelWrapper> _ImportedModels = new HashSet<ModelWrapper>();

            public ModelImpl(IAICodingEngine engine) : base("Model Selection")
            {
                _Engine = engine;
                LoadingTaskSlot = new BasicTaskSlotWithStatus(engine.UIServices.TaskSlotFactory.CreateTaskSlot());
            }

            public ModelWrapper[] FilteredModels 
            {
                get { return _FilteredModels; }
                private set
                {
                    _FilteredModels = value;
                    OnPropertyChanged(nameof(FilteredModels));
                }
            }

            public string Filter
            {
              get { return _Filter; }
              set
              {
                _Filter = value;
                OnPropertyChanged(nameof(Filter));
                ApplyFilter();
              }
            }

            private void ApplyFilter()
            {
                // Before any fetch has finished, _Models is null, so FilteredModels stays null.
                // Sorting lowercases each name, so "beta" sorts before "Gamma".
                FilteredModels = _Models?.Where(a => a.MatchesFilter(_Filter)).OrderBy(a => a.ToString().ToLower()).ToArray();
            }

            protected override Control CreateControl()
            {
                return new ModelSelectionPage(this);
            }

            public override string CheckInputsAndReturnErrorIfAny()
            {
                // Only models ticked by the user count. A list whose only checked rows are
                // already-configured models still fails with this message.
                if (_ImportedModels.Count == 0)
                    return "Please check one or more models";
                return base.CheckInputsAndReturnErrorIfAny();
            }

            public override void CommitPage(DialogResult result)
            {
                if (result == DialogResult.Next)
                {
                    foreach (var model in _ImportedModels)
                    {
                        // The client name is stamped onto each final setup. The icon is stored as
                        // an int hint before the setup is added or replaces an existing one.
                        var setup = model.GetFinalSetup(_ClientSetup);
                        setup.ModelKindHint = (int)_Icon;
                        _Engine.LanguageModelInfoSource.AddOrReplaceCodingModelDef(setup, true);
                    }
                }
                base.CommitPage(result);
            }

            public BasicTaskSlotWithStatus LoadingTaskSlot { get; }

            public void Configure(ChatCompletionClientSetup setup, ModelKindIcon icon)
            {
                _ClientSetup = setup;
                _Icon = icon;
                LoadingTaskSlot.BeginUpdatingNoPopup(i =>
                {
                    Dictionary<string, LanguageModelSetup> setupsByID = new Dictionary<string, LanguageModelSetup>();
                    // Builds a map from model ID to the existing setup for this client instance.
                    // When the client has no name the map stays empty, so every fetched model
                    // starts unticked and can be unticked.
                    if (_ClientSetup?.Name != null)
                        foreach (var s in _Engine.LanguageModelInfoSource.AllSetups.Select(e => e.GetSetup()))
                            if (s?.Key.ClientInstance == _ClientSetup.Name)
                                setupsByID[s.Key.ModelID] = s;
                    // The refresh handle is disposed once the model list has been read, including
                    // when GetModels throws.
                    using (var t = _Engine.LanguageModelInfoSource.StartBackgroundRefresh(setup))
                    {
                        var models = t.GetModels(_Engine.SynchronousUITaskManager.SetProgressStatusMessageMethod(i));
                        _Models = models.ChatModels.ArraySelect(e => new ModelWrapper(this, e, setupsByID.GetOrDefault(e.m_ModelID)));
                        // _Models is assigned on the background task, and the filter is then
                        // reapplied through the dispatcher so that FilteredModels changes on the
                        // UI thread.
                        i.GetDispatcher().InvokeAsyncNoSync(HandleModelsFetched);
                    }
                }, new ProgressStatusItem("Querying model list...", -1));
            }

            private void HandleModelsFetched()
            {
                // Model caching for this client is called before the list is published.
                _Engine.LanguageModelInfoSource.AddCachedModels(_ClientSetup);
                ApplyFilter();
            }
            #region SelectedModel
            public ModelWrapper SelectedModel
            {
                get { return _SelectedModel; }
                set
                {
                    _SelectedModel = value;
                    OnPropertyChanged(nameof(SelectedModel));
                    // Revalidates the page whenever the selection changes.
                    UpdateValidity();
                }
            }
            #endregion
            public class ModelWrapper : NotifyPropertyChangedImpl
            {
                private ModelImpl _ViewModel;
                private LanguageModelSetup _InitialSetup;
                private LanguageModel _ChatModel;

                #region Configurator
                private ModelProviderConfigurator _Configurator;

                /// <summary>
                /// Created on first access, seeded with the existing setup or a fresh default, and
                /// then reused. This keeps edits made through it across repeated reads.
                /// </summary>
                public ModelProviderConfigurator Configurator => _Configurator ?? (_Configurator = new ModelProviderConfigurator(_ViewModel._Engine, _InitialSetup ?? CreateDefaultSetup(), null, _ChatModel));
                #endregion

                public bool IsAlreadyConfigured => _InitialSetup != null;

                #region IsChecked
                public bool CanUncheck => _InitialSetup == null;

                public bool IsChecked
                {
                    // A wrapper linked to an existing setup always reads as ticked, even though it
                    // is not in _ImportedModels.
                    get { return _InitialSetup != null || _ViewModel._ImportedModels.Contains(this); }
                    set
                    {
                        // Writes to already-configured wrappers are dropped without raising a
                        // change notification.
                        if (_InitialSetup != null)
                            return;

                        if (value)
                            _ViewModel._ImportedModels.Add(this);
                        else
                            _ViewModel._ImportedModels.Remove(this);
                        // Validity is recomputed before the checkbox change is announced, so the
                        // page's error state already reflects the new set.
                        _ViewModel.UpdateValidity();
                        OnPropertyChanged(nameof(IsChecked));
                    }
                }
                #endregion

                public ModelWrapper(ModelImpl viewModel, LanguageModel chatModel, LanguageModelSetup initialSetup)
                {
                    _ViewModel = viewModel;
                    _InitialSetup = initialSetup;
                    _ChatModel = chatModel;
                }

                public override string ToString()
                {
                    return _ChatModel.m_Name;
                }

                internal bool MatchesFilter(string filter)
                {
                    // A null or empty filter matches every model. Otherwise this is a
                    // case-insensitive substring test, so "gpt" matches "MyGPT-4".
                    return string.IsNullOrEmpty(filter) || _ChatModel.m_Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                }

                public LanguageModelSetup GetFinalSetup(ChatCompletionClientSetup clientSetup)
                {
                    // Reading Configurator builds it on demand, so its Setup is preferred. The
                    // initial or default setup is used only when that Setup is null.
                    var setup = Configurator?.Setup ?? _InitialSetup ?? CreateDefaultSetup();
                    // A client setup without a name stops the commit with an exception. Otherwise
                    // its name overwrites the key's client instance, even on a reused initial
                    // setup.
                    setup.Key.ClientInstance = clientSetup.Name ?? throw new Exception("Missing client setup ID");
                    return setup;
                }

                private LanguageModelSetup CreateDefaultSetup()
                {
                    // A default setup carries nothing but the model ID in its key.
                    return new LanguageModelSetup() { Key = new LanguageModelKey() { ModelID = _ChatModel.m_ModelID } };
                }
            }
        }
        #endregion

    }
}
