/*
 * A modal dialog lists the configured language models and lets the user filter, sort, hide, delete
 * and add models and reset their usage statistics; edits are written back only when OK is pressed.
 * Run shows the view model through the host's modal runner and, only when that returns true, asks
 * the engine to refresh its available models. ViewModel keeps one ModelWrapper per model in
 * _AllModels and rebuilds the sorted, filtered FilteredModels array whenever the list, filter or
 * sort key changes. Each wrapper lazily creates a configurator that holds unsaved edits.
 * Evaluation models are fetched by a background task and merged into the model set, which triggers
 * a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Assets;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Text;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Controls.Primitives;
using Dravidor.GUI.Portable.Controls.RuleBased;
using ObroVex.Engine;

namespace ObroVex.GUI.DialogWindows
{
	public partial class AIModelListDialog : UserControl
	{
		/// <summary>
		/// Used only by the header-click handler; the other handlers report through
		/// MainView.ReportException(this, ...) instead.
		/// </summary>
		private readonly MainView _Service;

		public static bool Run(Engine.Engine engine)
		{
			if (!engine.Host.MainView.RunReferencedModal(new ViewModel(engine)))
				return false;
			engine.RefreshAvailableLanguageModels();
			return true;
		}

		/// <summary>
		/// Private: instances come only from ViewModel.ConfigureWindowAndCreateControl. Model is
		/// assigned before InitializeComponent, so it is already set when the markup loads.
		/// </summary>
		private AIModelListDialog(MainView service, ViewModel model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		public class ViewModel : NotifyPropertyChangedImpl, IHasDialogButtons<bool>
		{
			public readonly Engine.Engine Engine;
			/// <summary>
			/// Holds every model regardless of the filter; deletion and saving on OK walk this
			/// list, not the filtered array.
			/// </summary>
			private List<ModelWrapper> _AllModels = new();
			/// <summary>
			/// Null until ReloadModels runs in the constructor.
			/// </summary>
			private ModelWrapper[] _FilteredModels;
			private string _Filter;
			private ModelWrapper _SelectedModel;

			/// <summary>
			/// Counts all models, so a filter that matches nothing does not make this true.
			/// </summary>
			public bool HasNoModels => _AllModels.Count == 0;

			public AsyncTaskState EvaluationModelUpdateTask { get; }

			public ViewModel(Engine.Engine engine)
			{
				Engine = engine;

				EvaluationModelUpdateTask = new AsyncTaskState(Engine.Host.MainView.MakeAsyncStatusManager());

				_Preferences = engine.Host.Preferences.GetStore().GetPreferencesObject<SemanticOutlinePreferences>();
				// The field is set directly rather than through the property, so the agreement
				// dialog and preference save in the setter are skipped at construction.
				_ShowEvaluationModels = _Preferences.Value.ShowEvaluationModels;
				ProductName = engine.Host.MainView.ProductName;
				ReloadModels();

				// A fetch starts on open only if the preference was already on.
				if (_Preferences.Value.ShowEvaluationModels)
					StartUpdatingEvaluationModels();
			}

			private void ReloadModels()
			{
				// Wrappers of models that are still present are kept, so configurator edits that
				// have not been saved are carried over.
				var oldModels = _AllModels.ToArray();
				_AllModels.Clear();
				foreach (var m in Engine.AIModelSet.Models)
					_AllModels.Add(oldModels.FirstOrDefault(w => w.MatchesObject(m)) ?? new ModelWrapper(this, m));

				OnPropertyChanged(nameof(HasNoModels));

				ApplyFilter();
			}

			/// <summary>
			/// Keeps its column and direction between calls, which is what lets a repeated
			/// SortModels call on one column flip the order.
			/// </summary>
			private ModelComparer _ModelComparer = new();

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
					// Each assignment re-filters at once; a null or empty filter shows all models.
					ApplyFilter();
				}
			}

			private void ApplyFilter()
			{
				// Produces a new array each time, so the bound view always receives a fresh
				// reference and a property change.
				FilteredModels = _AllModels.Where(a => a.MatchesFilter(_Filter))
				                           .OrderBy(a => a, _ModelComparer)
				                           .ToArray();
			}

			public ModelWrapper SelectedModel
			{
				get => _SelectedModel;
				set
				{
					_SelectedModel = value;
					OnPropertyChanged(nameof(SelectedModel));
				}
			}

			public string ProductName { get; }

			/// <summary>
			/// Always returns true, so Cancel also closes the dialog; only OK writes back
			/// configurator edits.
			/// </summary>
			public bool CompleteOrThrow(DialogCompletionContext context)
			{
				if (context.Button == CommonBarButton.OK)
				{
					foreach (var m in _AllModels)
						m.SaveIfDirty();
				}

				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(MainView service, ModalContentWindow window, BottomButtonBar buttonBar)
			{
				return new AIModelListDialog(service, this);
			}

			public void SortModels(int columnIndex, string propertyName)
			{
				_ModelComparer.SetSortKey(columnIndex, propertyName);
				ApplyFilter();
			}

			/// <summary>
			/// Example: three rows selected with the first named A gives the prompt text "A and 2
			/// other models". Models are removed from the engine set and the local list only after
			/// the user confirms.
			/// </summary>
			public void DeleteSelectedModels(MainView service, ModelWrapper[] selectedModels)
			{
				if (selectedModels.Length == 0)
					return;

				var names = selectedModels[0].Name;
				if (selectedModels.Length > 1)
					names += $" and {selectedModels.Length - 1} other models";

				if (service.MessageBox.Show($"Do you want to remove the configuration and history for {names}?", CommonMessageBoxImageType.Question))
				{
					foreach (var m in selectedModels)
					{
						Engine.AIModelSet.RemoveModel(m.Key);
						_AllModels.Remove(m);
					}
					ApplyFilter();
				}
			}

			public void AddNewModel(MainView service)
			{
				// Reloads only when the new-model dialog returns true; ReloadModels keeps existing
				// wrappers, so unsaved edits survive.
				if (!ProviderInstanceViewModel.ShowNewModelDialog(service, Engine))
					return;

				ReloadModels();
			}

			public bool ShowEvaluationModels
			{
				get => _ShowEvaluationModels;
				set
				{
					if (value == _ShowEvaluationModels)
						return;

					// Turning the option on requires accepting the agreement; if it is declined,
					// the change notice is raised with the field unchanged so a bound check box
					// falls back to the old value.
					if (value && !Engine.Host.MainView.RunReferencedModal(new AgreementDialog.ModelImpl(Engine.Host, Engine.TextManager.EvaluationModelAgreement)))
					{
						OnPropertyChanged(nameof(ShowEvaluationModels));
						return;
					}

					// The field must be updated before ApplyModels runs, because ApplyModels reads
					// ShowEvaluationModels to decide whether to keep or clear the list.
					_ShowEvaluationModels = value;
					OnPropertyChanged(nameof(ShowEvaluationModels));
					// Switching off passes null, which makes ApplyModels empty the evaluation
					// models in the set.
					if (value)
						StartUpdatingEvaluationModels();
					else
						ApplyModels(null);


					// The preference is stored only after the change has been accepted.
					_Preferences.MarkUnsaved().ShowEvaluationModels = value;
					_Preferences.TrySaveIfDirty();
				}
			}



			private void StartUpdatingEvaluationModels()
			{
				EvaluationModelUpdateTask.BeginExecution(token =>
				                                         {
					                                         // Only checks that an EvaluationChatDriver builder
					                                         // is registered; the client itself is opened by
					                                         // driver id.
					                                         var connector = Engine.AIModelSet.ConnectorBuilders.OfType<EvaluationChatDriver>().FirstOrDefault();
					                                         if (connector == null)
						                                         throw new Exception("Failed to load the model driver");

					                                         using (var client = Engine.AIModelSet.OpenClient(new ChatCompletionClientSetup() { DriverID = "com.dravidor.model-evaluation" }))
					                                         {
						                                         var models = client.GetAvailableModels(Engine.AsyncOperationManager.AsyncOperationManager(token));
						                                         // ApplyModels changes the model set and raises
						                                         // property changes, so it is run on the foreground
						                                         // and waited for while the client is still open.
						                                         token.RunningInForeground.InvokeAndWait(() => ApplyModels(models.Models));
					                                         }
				                                         });
			}

			private void ApplyModels(ModelInfo[] models)
			{
				bool updated;
				// If the option was turned off while the fetch was running, the fetched list is
				// ignored and the evaluation models are cleared.
				if (ShowEvaluationModels && models != null)
					updated = Engine.AIModelSet.SetAvailableEvaluationModels(models);
				else
					updated = Engine.AIModelSet.SetAvailableEvaluationModels(Array.Empty<ModelInfo>());

				// The list is rebuilt only when the set reports a change.
				if (updated)
					ReloadModels();
			}

			public class ModelWrapper : NotifyPropertyChangedImpl
			{
				private readonly ViewModel _ViewModel;
				private readonly ISyncObjectSummaryWrapper<LanguageModelSetup> _hModel;

				private ProviderInstanceViewModel _Configurator;

				public ProviderInstanceViewModel Configurator
				{
					// Created on first access; its callback raises a Name change so alias edits
					// show in the list. From then on Summary reads the configurator's item instead
					// of the synced summary.
					get { return _Configurator ?? (_Configurator = new ProviderInstanceViewModel(_ViewModel.Engine, _hModel.Summary, () => OnPropertyChanged(nameof(Name)))); }
				}

				public ModelKindIcon Icon { get; }

				public ModelWrapper(ViewModel viewModel, ISyncObjectSummaryWrapper<LanguageModelSetup> model)
				{
					_ViewModel = viewModel;
					_hModel = model;
					// Set once from the summary at construction; later edits do not change it.
					Icon = (ModelKindIcon)model.Summary.ModelKindHint;
				}


				private LanguageModelSetup Summary => _Configurator?.Item ?? _hModel.Summary;

				public bool IsHidden
				{
					get => Summary.IsHidden;
					set
					{
						// Creates the configurator if needed and marks it unsaved; the value
						// reaches the model set only through SaveIfDirty on OK.
						Configurator.MarkObjectAsUnsaved().IsHidden = value;
						OnPropertyChanged(nameof(IsHidden));
					}
				}

				/// <summary>
				/// Zero yields an empty string so unused models show blank cells; any other value
				/// goes through StringTools.FormatSI with the suffix appended.
				/// </summary>
				private static string FormatIfNotZero(long value, string suffix = null)
				{
					if (value == 0)
						return "";

					return StringTools.FormatSI(value) + suffix;
				}

				public LanguageModelSetup.LanguageModelStatistics Statistics => Summary.Statistics;

				public string TokensSent => FormatIfNotZero(Statistics.TotalPromptTokens);

				public string TokensReceived => FormatIfNotZero(Statistics.TotalResponseTokens);

				public string BytesPerToken => FormatIfNotZero(Statistics.BytesPerToken, " bytes");

				public string AverageSpeed => FormatIfNotZero(Statistics.TokensPerSecond, " tokens/sec");

				/// <summary>
				/// Shows the alias when one is set, otherwise the model ID.
				/// </summary>
				public string Name => Summary.Alias ?? Summary.Key.ModelID;

				public string ProviderName => Summary.Key.ClientInstance;

				public override string ToString() => Name;

				public string LastUsedText
				{
					get
					{
						var val = Statistics.LastUseTime;
						// DateTime.MinValue stands for never used and gives a null text.
						if (val == DateTime.MinValue)
							return null;

						return val.FormatAsHumanReadableTime();
					}
				}

				public string InternalName => Summary.Key.ModelID;

				public LanguageModelKey Key => Summary.Key;

				public void ResetStatistics()
				{
					// Replaces the statistics with the default value and raises a change for every
					// property derived from them.
					Configurator.MarkObjectAsUnsaved().Statistics = default;
					OnPropertyChanged(nameof(Statistics));
					OnPropertyChanged(nameof(TokensSent));
					OnPropertyChanged(nameof(TokensReceived));
					OnPropertyChanged(nameof(BytesPerToken));
					OnPropertyChanged(nameof(AverageSpeed));
					OnPropertyChanged(nameof(LastUsedText));
				}

				public void SaveIfDirty()
				{
					// Reading Configurator creates one if none exists; a non-null DirtyItem means
					// there are pending edits, which are applied through the sync wrapper.
					var item = Configurator?.DirtyItem;
					if (item != null)
						_hModel.ApplyChanges(item);
				}

				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;

					// Case-insensitive substring match on the displayed name only, not on the
					// provider or internal name.
					if (Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;

					return false;
				}

				/// <summary>
				/// Matches by reference to the sync wrapper, which is how ReloadModels recognises a
				/// model it already wraps.
				/// </summary>
				public bool MatchesObject(ISyncObjectSummaryWrapper<LanguageModelSetup> model) => _hModel == model;
			}

			private readonly NotifyPropertyChangedAsyncWrapper<SemanticOutlinePreferences> _Preferences;
			private bool _ShowEvaluationModels;

			private class ModelComparer : IComparer<ModelWrapper>
			{
				/// <summary>
				/// -1 means no column has been clicked, so sorting starts by name, ascending.
				/// </summary>
				private int _ColumnIndex = -1;
				private string _ModelSortKey;
				private bool _SortDescending = false;

				public int Compare(ModelWrapper x, ModelWrapper y)
				{
					// Column 0 puts hidden models first: x hidden and y not gives 0 - 1 = -1. It
					// returns before the descending flip, so this order does not reverse.
					if (_ColumnIndex == 0)
						return (y.IsHidden ? 1 : 0) - (x.IsHidden ? 1 : 0);

					int result;
					switch (_ModelSortKey)
					{
					case nameof(ModelWrapper.TokensSent):
						// Statistics are cast to int before comparing and passed through
						// GetEffectiveValue.
						result = GetEffectiveValue((int)x.Statistics.TotalPromptTokens).CompareTo(GetEffectiveValue((int)y.Statistics.TotalPromptTokens));
						break;
					case nameof(ModelWrapper.TokensReceived):
						result = GetEffectiveValue((int)x.Statistics.TotalResponseTokens).CompareTo(GetEffectiveValue((int)y.Statistics.TotalResponseTokens));
						break;
					case nameof(ModelWrapper.AverageSpeed):
						result = GetEffectiveValue((int)x.Statistics.TokensPerSecond).CompareTo(GetEffectiveValue((int)y.Statistics.TokensPerSecond));
						break;
					case nameof(ModelWrapper.LastUsedText):
						result = GetEffectiveValue(x.Statistics.LastUseTime).CompareTo(GetEffectiveValue(y.Statistics.LastUseTime));
						break;
					case nameof(ModelWrapper.BytesPerToken):
						result = GetEffectiveValue((int)x.Statistics.BytesPerToken).CompareTo(GetEffectiveValue((int)y.Statistics.BytesPerToken));
						break;
					case nameof(ModelWrapper.ProviderName):
						result = StringComparer.OrdinalIgnoreCase.Compare(x.ProviderName, y.ProviderName);
						break;
					// Covers the name column and a null key, ordering by the displayed name.
					default:
						result = StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
						break;
					}

					if (_SortDescending)
						result = -result;

					return result;
				}

				public void SetSortKey(int columnIndex, string propertyName)
				{
					// Clicking the same column flips the direction; a new column keeps the current
					// direction. Example: column 2 ascending, column 2 again gives descending,
					// then column 3 stays descending.
					if (_ColumnIndex == columnIndex)
						_SortDescending = !_SortDescending;
					else
						_ColumnIndex = columnIndex;

					_ModelSortKey = propertyName;
				}

				private int GetEffectiveValue(int x)
				{
					// When ascending, zero becomes int.MaxValue so unused models sort last.
					// Example: 0, 5, 10 ascending gives 5, 10, 0; descending keeps zero and
					// reverses, giving 10, 5, 0, so zero is last in both.
					if (!_SortDescending && x == 0)
						x = int.MaxValue;

					return x;
				}

				private DateTime GetEffectiveValue(DateTime x)
				{
					// Same rule for a never-used time, which stays last in either direction.
					if (!_SortDescending && x == default)
						x = DateTime.MaxValue;

					return x;
				}
			}
		}

		public ViewModel Model { get; }

		/// <summary>
		/// Each handler catches and reports its exception so it does not propagate out of the
		/// event.
		/// </summary>
		private void GridTreeView_HeaderClicked(object sender, GridTreeView.HeaderClickEventArgs e)
		{
			try
			{
				Model.SortModels(e.ColumnIndex, e.PropertyName);
			}
			catch (Exception exception)
			{
				_Service.ReportException(exception);
			}
		}

		private void ResetStatistics_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				// Does nothing when no row is selected.
				Model.SelectedModel?.ResetStatistics();
			}
			catch (Exception exception)
			{
				MainView.ReportException(this, exception);
			}
		}

		private void GridTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Delete)
				{
					if (sender is GridTreeView gridTreeView)
					{
						// Delete acts on every selected row in the grid, not only on
						// SelectedModel.
						var selectedModels = gridTreeView.SelectedItems.OfType<ViewModel.ModelWrapper>().ToArray();
						Model.DeleteSelectedModels(MainView.FromControl(this, false), selectedModels);
						e.Handled = true;
					}
				}
			}
			catch (Exception exception)
			{
				MainView.ReportException(this, exception);
			}
		}

		private void AddNewModel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				Model.AddNewModel(MainView.FromControl(this, false));
			}
			catch (Exception exception)
			{
				MainView.ReportException(this, exception);
			}
		}

		private void EnableEvaluationModels_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				// Goes through the property setter, so the agreement dialog is shown and the
				// preference is saved.
				Model.ShowEvaluationModels = true;
			}
			catch (Exception exception)
			{
				MainView.ReportException(this, exception);
			}
		}
	}
}
