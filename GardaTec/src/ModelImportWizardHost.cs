/*
 * Shows a modal three-page wizard for importing a language model and returns whether the user
 * accepted it. The pages pass one setup object along through their events: the model type page
 * computes it on commit, the cloud page is configured with it on entry and replaces it on commit,
 * and the selection page receives the latest value on entry. The setup itself stays inside the
 * method; only the acceptance flag is returned.
 */
using ObroVex.Engine;
using Dravidor.GUI.Portable.Dialogs;
using ModelTypePage = ObroVex.Wizards.ModelImport.ModelTypePage;
using CloudConfigurationPage = ObroVex.Wizards.ModelImport.CloudConfigurationPage;
using ModelSelectionPage = ObroVex.Wizards.ModelImport.ModelSelectionPage;

public class ModelImportWizardHost
{
	public static bool ImportLanguageModel(ErrorReporter2 app, AIEditingEngine bundle)
	{
		var modelTypePage = new ModelTypePage.ModelImpl(bundle);
		var cloudConfigPage = new CloudConfigurationPage.ModelImpl(bundle);
		var modelSelectionPage = new ModelSelectionPage.ModelImpl(bundle);

		var result = new ImportResult();
		modelTypePage.Committing += p => result.Setup = modelTypePage.ComputeSetup();
		cloudConfigPage.Entering += _ => cloudConfigPage.Configure(result.Setup, modelTypePage.CloudDriver);
		cloudConfigPage.Committing += _ => result.Setup = cloudConfigPage.GetUpdatedSetup();
		modelSelectionPage.Entering += p => modelSelectionPage.Configure(result.Setup, modelTypePage.ModelTypeHintIcon);

		var wizard = new WizardWindow(app.CreateMenuBuilder(null, modelTypePage, cloudConfigPage, modelSelectionPage)) { Title = "Import a Language Model" };
		// On any controller property change, the cloud page shows or hides its local settings
		// according to the model type page's UseCloud.
		wizard.Controller.PropertyChanged += delegate { cloudConfigPage.UpdateLocalConfigSettingsVisibility(modelTypePage.UseCloud); };
		app.ShowWindowModal(wizard);
		result.Accepted = wizard.DialogResult;
		return result.Accepted;
	}

	class ImportResult
	{
		public ChatCompletionClientSetup Setup;
		public bool Accepted { get; internal set; }
	}
}
