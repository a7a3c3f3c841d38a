/*
 * Wizard page model that lists the language models offered by one chat client setup and lets the
 * user pick which ones to import. Configure must be called first: it stores the client setup and
 * icon, then runs a background task that asks the service for its models and pairs each model with
 * any setup already saved for that client. When the task ends, the dispatcher runs
 * HandleModelsFetched, which saves the client setup and fills FilteredModels. Moving forward saves
 * a setup for each newly checked model, tagged with the chosen icon.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using ObroVex.Engine;
using Dravidor.Core.Tools;
using ObroVex.GUI.DialogWindows;
using Dravidor.GUI;
using ObroVex.Interfaces;

namespace ObroVex.Wizards.ModelImport
{
	public partial class ModelSelectionPage
	{
		public partial class ModelImpl : MenuEntry2
		{
			readonly AIEditingEngine _Engine;
			/// <summary>
			/// _Models stays null until the background query finishes, while _FilteredModels is the
			/// sorted and filtered view that the list shows.
			/// </summary>
			ModelWrapper[] _Models, _FilteredModels;
			ModelWrapper _SelectedModel;
			string _Filter;
			ChatCompletionClientSetup _ClientSetup;
			ModelKindIcon _Icon;

			public ModelImpl(AIEditingEngine engine) : base("Model Selection")
			{
				_Engine = engine;
				LoadingTaskSlot = new BackgroundTask(engine.Services);
			}
			public ModelWrapper[] FilteredModels
			{
				get => _FilteredModels;
				private set
				{
					_FilteredModels = value;
					OnPropertyChanged(nameof(FilteredModels));
				}
			}
			public string Filter
			{
				get => _Filter;
				set
				{
					_Filter = value;
					OnPropertyChanged(nameof(Filter));
					ApplyFilter();
				}
			}
			void ApplyFilter()
			{
				// Keeps the models whose BaseUrl contains the filter, ignoring case, sorted by
				// lowercase BaseUrl; before the models arrive the result is null.
				FilteredModels = _Models?.Where(a => a.MatchesFilter(_Filter)).OrderBy(a => a.ToString().ToLower()).ToArray();
			}

			protected override Control CreateControl() => new ModelSelectionPage(this);
			public override string CheckInputsAndReturnErrorIfAny()
			{
				// Only models checked on this page are counted, and models configured earlier can
				// never enter _ImportedModels, so at least one new model must be checked.
				if (_ImportedModels.Count == 0)
					return "Please check one or more models";

				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void CommitPage(ToggleState2 commit)
			{
				if (commit == ToggleState2.FORWARD)
				{
					// GetFinalSetup writes the client's name into each setup's ClientInstance, and
					// the icon is stored as its integer value.
					foreach (var mdl in _ImportedModels)
					{
						var setup = mdl.GetFinalSetup(_ClientSetup);
						setup.ModelKindHint = (int)_Icon;
						_Engine.Annotations.SaveLanguageModelSetup(setup, true);
					}
				}
				base.CommitPage(commit);
			}

			public BackgroundTask LoadingTaskSlot { get; }
			readonly HashSet<ModelWrapper> _ImportedModels = new HashSet<ModelWrapper>();
			public void Configure(ChatCompletionClientSetup forSetup, ModelKindIcon icon)
			{
				_ClientSetup = forSetup;
				_Icon = icon;
				LoadingTaskSlot.Start(monitor =>
				{
					// Saved setups are indexed by ModelID, limited to those whose ClientInstance
					// equals this client's name; if the client has no name nothing matches and
					// every model starts unconfigured.
					var setupsByID = new Dictionary<string, LanguageModelSetup>();
					if (_ClientSetup?.Name != null)
						foreach (var setup in _Engine.Annotations.LanguageModels)
						{
							var s = setup.GetValue();
							if (s?.Key.ClientInstance != _ClientSetup.Name)
								continue;
							setupsByID[s.Key.ModelID] = s;
						}
					using (var lmt = _Engine.Annotations.CreateService(forSetup))
					{
						var kinds = lmt.CreateSessionFor(_Engine.FileProvider.CreateContextProvider(monitor));
						// This runs on the background task, so the list reaches the UI only
						// through the scheduled HandleModelsFetched call.
						_Models = kinds.Tools.ArraySelect(e => new ModelWrapper(this, e, setupsByID.GetOrDefault(e.ProviderName)));
						monitor.Dispatcher.Schedule(HandleModelsFetched, DispatchPriority.Normal);
					}
				}, new StatusReport("Querying model list...", -1));
			}

			private void HandleModelsFetched()
			{
				_Engine.Annotations.SaveChatClientSetup(_ClientSetup);
				ApplyFilter();
			}

			public ModelWrapper SelectedModel
			{
				get => _SelectedModel;
				set
				{
					_SelectedModel = value;
					OnPropertyChanged(nameof(SelectedModel));
					RaiseStateChanged();
				}
			}

			public partial class ModelWrapper : Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				readonly ModelImpl _ViewModel;
				readonly LanguageModelSetup _InitialSetup;
				readonly IModelProviderInfo _ChatModel;
				ModelConfigViewModel _Configurator;

				public ModelConfigViewModel Configurator => _Configurator ?? (_Configurator = new ModelConfigViewModel(_ViewModel._Engine, _InitialSetup ?? CreateDefaultSetup(), null, _ChatModel));
				public bool IsAlreadyConfigured => _InitialSetup != null;
				public bool CanUncheck => _InitialSetup == null;
				public bool IsChecked
				{
					// Models configured before the wizard always read as checked, and the setter
					// ignores them, so they can be neither unchecked nor saved again.
					get => _InitialSetup != null || _ViewModel._ImportedModels.Contains(this);
					set
					{
						if (_InitialSetup != null)
							return; //This model was already fully configured before the wizard
						if (value)
							_ViewModel._ImportedModels.Add(this);
						else
							_ViewModel._ImportedModels.Remove(this);
						_ViewModel.RaiseStateChanged();
						OnPropertyChanged(nameof(IsChecked));
					}
				}

				public ModelWrapper(ModelImpl viewModel, IModelProviderInfo model, LanguageModelSetup initialSetup)
				{
					_ViewModel = viewModel;
					_InitialSetup = initialSetup;
					_ChatModel = model;
				}

				public override string ToString() => _ChatModel.BaseUrl;
				internal bool MatchesFilter(string filter) => string.IsNullOrEmpty(filter) || _ChatModel.BaseUrl.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

				public LanguageModelSetup GetFinalSetup(ChatCompletionClientSetup clientSetup)
				{
					// Reading Configurator creates it on first use from the existing setup or a
					// default one, so its Setup is tried first; the object returned is then
					// changed in place.
					var result = Configurator?.Setup ?? _InitialSetup ?? CreateDefaultSetup();
					result.Key.ClientInstance = clientSetup.Name ?? throw new Exception("Missing client setup ID");
					return result;
				}

				private LanguageModelSetup CreateDefaultSetup()
				{
					return new LanguageModelSetup()
					{
						Key = new LanguageModelKey()
						{
							ModelID = _ChatModel.ProviderName,
						},
					};
				}
			}
		}
	}
}
