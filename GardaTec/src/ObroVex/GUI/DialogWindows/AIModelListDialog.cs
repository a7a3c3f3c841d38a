/*
 * Shows the engine's language models in a filterable, sortable list, where the user can add,
 * delete, hide and reset statistics of models and turn evaluation models on or off. The nested
 * ViewModel builds a ModelWrapper for each model in Engine.Annotations.LanguageModels. Every
 * change to that list, to the filter or to the sort key ends in ApplyFilter, which republishes
 * FilteredModels ordered by the one shared ModelComparer. Edits to a wrapper go into a lazily
 * created configurator and are written back to the model holder only when the dialog closes with
 * OK. The control's event handlers pass key presses, header clicks and button clicks to the view
 * model and report any exception.
 */
using ObroVex.GUI;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Trees;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;
using ObroVex.Engine;
using Avalonia.Interactivity;

namespace ObroVex.GUI.DialogWindows
{
	public partial class AIModelListDialog : UserControl
	{
		public partial class ViewModel : NotifyPropertyChangedImpl, IDialogModel<bool>
		{
			/// <summary>
			/// Holds every wrapper, unfiltered; FilteredModels is always derived from it and is
			/// never edited directly.
			/// </summary>
			private readonly List<ModelWrapper> _AllModels = new List<ModelWrapper>();
			/// <summary>
			/// One comparer instance lasts for the whole dialog, so it remembers the last column
			/// and direction between header clicks.
			/// </summary>
			private readonly ModelComparer _ModelComparer = new ModelComparer();
			public string ProductName { get; }
			public AIEditingEngine Engine { get; }
			readonly PreferenceStore<SemanticOutlinePreferences> _Preferences;
			bool _ShowEvaluationModels;
			ModelWrapper[] _FilteredModels;
			string _Filter;
			ModelWrapper _SelectedModel;

			public ViewModel(AIEditingEngine engine)
			{
				Engine = engine;

				// Created before the evaluation-model update can start below, because
				// StartUpdatingEvaluationModels runs on this task.
				EvaluationModelUpdateTask = new BackgroundTask(engine.Services);
                _Preferences = engine.IdeHost.Cache.SettingsFile.GetPreferences<SemanticOutlinePreferences>();
                // The setter compares against this copy, so assigning the stored value again does
                // nothing.
                _ShowEvaluationModels = _Preferences.Value.ShowEvaluationModels;

                ProductName = engine.IdeHost.Owner.AppName;
				ReloadModels();

				// A preference that is already on refetches evaluation models without showing the
				// agreement, because the setter is bypassed here.
				if (_Preferences.Value.ShowEvaluationModels)
					StartUpdatingEvaluationModels();
			}

            public bool HasNoModels => _AllModels.Count == 0;

			/// <summary>
			/// Rebuilds the wrappers from the engine; wrappers of models still present are kept, so
			/// configurator edits not yet saved carry over. Only called after adds and
			/// evaluation-model changes.
			/// </summary>
			void ReloadModels()
			{
				// The old wrappers are snapshotted before clearing so they can be matched again by
				// holder with MatchesObject.
				var oldModels = _AllModels.ToArray();
				_AllModels.Clear();
				foreach(var m in Engine.Annotations.LanguageModels)
					_AllModels.Add(oldModels.FirstOrDefault(w => w.MatchesObject(m)) ?? new ModelWrapper(this, m));

				OnPropertyChanged(nameof(HasNoModels));
				ApplyFilter();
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

			/// <summary>
			/// Keeps the wrappers whose name contains the filter, then sorts them. A null or empty
			/// filter keeps all of them.
			/// </summary>
			void ApplyFilter() => FilteredModels = _AllModels.Where(a => a.MatchesFilter(_Filter)).OrderBy(a => a, _ModelComparer).ToArray();

			public ModelWrapper SelectedModel
			{
				get => _SelectedModel;
				set
				{
					_SelectedModel = value;
					OnPropertyChanged(nameof(SelectedModel));
				}
			}

			/// <summary>
			/// Returns true for every button. Only OK writes the configurator edits back; any other
			/// button drops them.
			/// </summary>
			public bool CompleteOrThrow(DialogCloseArgs args)
			{
				if (args.Button == CommonBarButton.OK)
					foreach (var m in _AllModels)
						m.SaveIfDirty();
				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 svc, ModalContentWindow window, BottomButtonBar buttonBar) => new AIModelListDialog(svc, this);

			/// <summary>
			/// The binding path becomes the sort key; the next ApplyFilter applies the new order at
			/// once.
			/// </summary>
			public void SortModels(int columnIndex, string sortKey)
			{
				_ModelComparer.SetSortKey(columnIndex, sortKey);
				ApplyFilter();
			}

			/// <summary>
			/// Deletion happens in the engine right away, after the confirmation, and does not wait
			/// for OK. With three models selected, named A, B and C, the question reads "A and 2
			/// other models".
			/// </summary>
			public void DeleteSelectedModels(ErrorReporter2 svc, ModelWrapper[] selectedModels)
			{
				if (selectedModels == null || selectedModels.Length == 0)
					return;

				var first = selectedModels[0].Name;
				if (selectedModels.Length > 1)
					first += string.Format(" and {0} other models", selectedModels.Length - 1);

				if (!svc.Messages.Show("Do you want to remove the configuration and history for " + first + "?", CommonMessageBoxImageType.Question))
					return;

				foreach (var m in selectedModels)
				{
					Engine.Annotations.RemoveLanguageModel(m.Key);
					// Removed from _AllModels so that the ApplyFilter call below drops them from
					// the visible list.
					_AllModels.Remove(m);
				}

				ApplyFilter();
			}

			public void AddNewModel(ErrorReporter2 svc)
			{
				// A cancelled or failed import returns false and leaves the list unchanged.
				if (!ModelImportWizardHost.ImportLanguageModel(svc, Engine))
					return;

				ReloadModels();
			}

			public BackgroundTask EvaluationModelUpdateTask { get; }

			public bool ShowEvaluationModels
			{
				get => _ShowEvaluationModels;
				set
				{
					// Assigning the current value again returns early, so the agreement is not
					// shown twice.
					if (value == _ShowEvaluationModels)
						return;

					// Turning the option on requires the agreement dialog. On decline, the
					// unchanged value is raised again so a bound toggle springs back.
					if (value && !Engine.IdeHost.Owner.ShowModel(new AgreementDialog.ModelImpl(Engine.IdeHost, Engine.WorkspaceServices.EvaluationModelAgreement)))
					{
						OnPropertyChanged(nameof(ShowEvaluationModels));
						return;
					}

					_ShowEvaluationModels = value;
					OnPropertyChanged(nameof(ShowEvaluationModels));
					// Turning it off syncs an empty set through ApplyModels(null), which removes
					// the evaluation models from the engine.
					if (value)
						StartUpdatingEvaluationModels();
					else
						ApplyModels(null);

					// The new value is stored in the preferences and saved immediately, so it
					// holds for the next time the dialog opens.
					_Preferences.MarkUnsaved().ShowEvaluationModels = value;
					_Preferences.TrySaveIfDirty();
				}
			}

            private void StartUpdatingEvaluationModels()
			{
				// This call does not await the returned task.
				EvaluationModelUpdateTask.StartAndWaitAsync(UpdateEvaluationModels, null);
            }

			/// <summary>
			/// Runs on the background task. It needs a LocalDriverInfo driver, opens a client for
			/// the evaluation driver, and passes the session's model list to the dispatcher,
			/// because ApplyModels changes UI-bound state.
			/// </summary>
			void UpdateEvaluationModels(TaskContext context)
			{
				if (Engine.Annotations.Drivers.OfType<LocalDriverInfo>().FirstOrDefault() == null)
					throw new Exception("Failed to load the model driver");

				using (var cli = Engine.Annotations.CreateService(new ChatCompletionClientSetup { DriverID = "com.dravidor.model-evaluation" }, null))
				{
					var models = cli.CreateSessionFor(Engine.FileProvider.CreateContextProvider(context));
					context.Dispatcher.Schedule(() =>
					{
						ApplyModels(models.Tools);
					}, DispatchPriority.Normal);
				}
			}

            /// <summary>
            /// Syncs the given models into the engine, or an empty array when the option is off or
            /// the list is null. The list is rebuilt only when the engine reports a change.
            /// </summary>
            private void ApplyModels(IModelProviderInfo[] models)
            {
                bool changed;
                if (ShowEvaluationModels && models != null)
                    changed = Engine.Annotations.SyncEvaluationModels(models);
                else
                    changed = Engine.Annotations.SyncEvaluationModels(Array.Empty<IModelProviderInfo>());

                if (changed)
                    ReloadModels();
            }

			public partial class ModelWrapper : NotifyPropertyChangedImpl
			{
				/// <summary>
				/// Created the first time it is read. From then on, Summary reads the
				/// configurator's Setup, and its callback raises a Name change.
				/// </summary>
				public ModelConfigViewModel Configurator => _Configurator ?? (_Configurator = new ModelConfigViewModel(_ViewModel.Engine, _hModel.GetValue(), () => OnPropertyChanged(nameof(Name)), null));

				public ModelKindIcon Icon { get; }

				readonly ViewModel _ViewModel;
				readonly ItemHolder<LanguageModelSetup> _hModel;
				ModelConfigViewModel _Configurator;

				public ModelWrapper(ViewModel viewModel, ItemHolder<LanguageModelSetup> model)
				{
					_ViewModel = viewModel;
					_hModel = model;
					// The icon is taken once, at construction, from the model's kind hint.
					Icon = (ModelKindIcon)model.GetValue().ModelKindHint;
				}

				/// <summary>
				/// Prefers the configurator's setup, so edits not yet saved show in every column.
				/// </summary>
				private LanguageModelSetup Summary => _Configurator?.Setup ?? _hModel.GetValue();

				public bool IsHidden
				{
					get => Summary.IsHidden;
					set
					{
						// The change goes into the cloned setup, not the holder, until SaveIfDirty
						// runs.
						Configurator.EnsureClonedSetup().IsHidden = value;
						OnPropertyChanged(nameof(IsHidden));
					}
				}

				/// <summary>
				/// A zero value gives an empty string, so an unused statistic shows as a blank cell
				/// rather than "0".
				/// </summary>
				private static string FormatIfNotZero(long value, string suffix = null)
				{
					if (value == 0)
						return "";
					return Pluralizer.FormatNumber(value, false) + suffix;
				}

				public LanguageModelSetup.LanguageModelStatistics Statistics => Summary.Statistics;

				public string TokensSent => FormatIfNotZero(Statistics.TotalPromptTokens);
				public string TokensReceived => FormatIfNotZero(Statistics.TotalResponseTokens);
				public string BytesPerToken => FormatIfNotZero(Statistics.BytesPerToken, " bytes");
				public string AverageSpeed => FormatIfNotZero(Statistics.TokensPerSecond, " tokens/sec");

				/// <summary>
				/// Falls back to the model ID when no alias is set.
				/// </summary>
				public string Name => Summary.Alias ?? Summary.Key.ModelID;
				public string ProviderName => Summary.Key.ClientInstance;

				public override string ToString() => Name;

				public string LastUsedText
				{
					get
					{
						var lastUse = Statistics.LastUseTime;
						// DateTime.MinValue means the model was never used, and the cell is left
						// empty.
						if (lastUse == DateTime.MinValue)
							return null;
						return TimeFormatter.FormatRelative(lastUse);
					}
				}

				public string InternalName => Summary.Key.ModelID;
				public LanguageModelKey Key => Summary.Key;

				public void ResetStatistics()
				{
					// The default struct zeroes every statistic in the clone. Each property
					// derived from Statistics is then raised so its cell refreshes.
					Configurator.EnsureClonedSetup().Statistics = default(LanguageModelSetup.LanguageModelStatistics);
					OnPropertyChanged(nameof(Statistics));
					OnPropertyChanged(nameof(TokensSent));
					OnPropertyChanged(nameof(TokensReceived));
					OnPropertyChanged(nameof(BytesPerToken));
					OnPropertyChanged(nameof(AverageSpeed));
					OnPropertyChanged(nameof(LastUsedText));
				}

				public void SaveIfDirty()
				{
					// Reading Configurator creates it if needed. Only a non-null ClonedSetup is
					// written back to the holder.
					var setup = Configurator?.ClonedSetup;
					if (setup != null)
						_hModel.SetValue(setup);
				}

				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;
					// The match is a case-insensitive substring search on Name, so "gpt" matches
					// "My-GPT-Model".
					return Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
				}

				/// <summary>
				/// Compares holders with ==, so ReloadModels can find the existing wrapper for a
				/// model.
				/// </summary>
				public bool MatchesObject(ItemHolder<LanguageModelSetup> model) => _hModel == model;
			}

			private partial class ModelComparer : IComparer<ModelWrapper>
			{
				int _ColumnIndex;
				string _ModelSortKey;
				bool _SortDescending;

				public ModelComparer()
				{
					// With -1, the first header click always counts as a new column and sorts
					// ascending.
					_ColumnIndex = -1;
				}

				public int Compare(ModelWrapper left, ModelWrapper right)
				{
					// Column 0 sorts only by the hidden flag: hidden models come first, giving -1
					// when only the left one is hidden. This return happens before the descending
					// flip, so clicking again does not reverse it.
					if (_ColumnIndex == 0)
						return (right.IsHidden ? 1 : 0) - (left.IsHidden ? 1 : 0);

					int result;
					// Any other column is chosen by its binding path; an unknown or null key falls
					// back to sorting by Name.
					switch (_ModelSortKey)
					{
						case nameof(ModelWrapper.TokensSent):
							result = GetEffectiveValue(left.Statistics.TotalPromptTokens).CompareTo(GetEffectiveValue(right.Statistics.TotalPromptTokens));
							break;
						case nameof(ModelWrapper.TokensReceived):
							result = GetEffectiveValue(left.Statistics.TotalResponseTokens).CompareTo(GetEffectiveValue(right.Statistics.TotalResponseTokens));
							break;
						case nameof(ModelWrapper.AverageSpeed):
							result = GetEffectiveValue(left.Statistics.TokensPerSecond).CompareTo(GetEffectiveValue(right.Statistics.TokensPerSecond));
							break;
						case nameof(ModelWrapper.LastUsedText):
							result = GetEffectiveValue(left.Statistics.LastUseTime).CompareTo(GetEffectiveValue(right.Statistics.LastUseTime));
							break;
						case nameof(ModelWrapper.BytesPerToken):
							result = GetEffectiveValue(left.Statistics.BytesPerToken).CompareTo(GetEffectiveValue(right.Statistics.BytesPerToken));
							break;
						case nameof(ModelWrapper.ProviderName):
							result = StringComparer.OrdinalIgnoreCase.Compare(left.ProviderName, right.ProviderName);
							break;
						default:
							result = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
							break;
					}

					if (_SortDescending)
						result = -result;
					return result;
				}

				/// <summary>
				/// Clicking the same column flips the direction. A new column keeps the current
				/// direction: clicking column 2, then 2 again, then 3 sorts column 3 descending.
				/// </summary>
				public void SetSortKey(int columnIndex, string sortKey)
				{
					if (_ColumnIndex == columnIndex)
						_SortDescending = !_SortDescending;
					else
						_ColumnIndex = columnIndex;

					_ModelSortKey = sortKey;
				}

				private int GetEffectiveValue(int value)
				{
					// When ascending, a zero (unused) sorts as int.MaxValue and so goes last. When
					// descending, zero stays zero and also ends last after the negation. Ascending
					// 0, 5, 3 sorts as 3, 5, 0; descending sorts as 5, 3, 0.
					if (!_SortDescending && value == 0)
						return int.MaxValue;
					return value;
				}

				private DateTime GetEffectiveValue(DateTime value)
				{
					// Same rule for dates: a never-used model goes to the end in either direction.
					if (!_SortDescending && value == DateTime.MinValue)
						return DateTime.MaxValue;
					return value;
				}
			}
        }

		public ViewModel Model { get; }
		readonly ErrorReporter2 _Service;
		/// <summary>
		/// Leaves Model and _Service null.
		/// </summary>
		public AIModelListDialog() : this(null, null) { }
		private AIModelListDialog(ErrorReporter2 svc, ViewModel vm)
		{
			Model = vm;
			_Service = svc;
			InitializeComponent();
		}

		/// <summary>
		/// Returns false when the dialog is not confirmed. Otherwise the engine's active session is
		/// aborted before returning true.
		/// </summary>
		public static bool Run(AIEditingEngine engine)
		{
			if (!engine.IdeHost.Owner.ShowModel(new ViewModel(engine)))
				return false;

			engine.AbortActiveSession();
			return true;
		}

		private void GridTreeView_PreviewKeyDown(object sender, KeyEventArgs args)
		{
			try
			{
				if (args.Key == Key.Delete)
					if (sender is GridTreeView tree)
					{
						// The tree allows several selected rows, and all of them are deleted
						// together.
						var selectedModels = tree.SelectedItems.OfType<ViewModel.ModelWrapper>().ToArray();
						Model.DeleteSelectedModels(ErrorReporter2.FindHost(this, false), selectedModels);
						args.Handled = true;
					}
			}
			catch (Exception e)
			{
				ErrorReporter2.ReportException(this, e);
			}
		}

		void GridTreeView_HeaderClicked(object sender, ColumnEventArgs args)
		{
			try
			{
				// The column's binding path matches the property names in the comparer's switch.
				Model.SortModels(args.ColumnIndex, args.BindingPath);
			}
			catch (Exception e)
			{
				_Service.ReportException(e);
			}
		}

		private void ResetStatistics_Click(object sender, RoutedEventArgs args)
		{
			try
			{
				Model.SelectedModel?.ResetStatistics();
			}
			catch (Exception e)
			{
				ErrorReporter2.ReportException(this, e);
			}
		}

		private void AddNewModel_Click(object sender, RoutedEventArgs args)
		{
			try
			{
				Model.AddNewModel(ErrorReporter2.FindHost(this, false));
			}
			catch (Exception e)
			{
				ErrorReporter2.ReportException(this, e);
			}
		}

		private void EnableEvaluationModels_Click(object sender, RoutedEventArgs args)
		{
			try
			{
				// Goes through the setter, so the agreement dialog and the preference saving both
				// apply.
				Model.ShowEvaluationModels = true;
			}
			catch (Exception e)
			{
				ErrorReporter2.ReportException(this, e);
			}
		}
	}
}
