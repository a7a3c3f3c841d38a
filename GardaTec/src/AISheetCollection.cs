using System.IO;
using ObroVex.Augmentations;

/// <summary>
/// Loads the guideline, technique and edit template sheets from one data directory.
/// </summary>
public struct AISheetCollection
{
    public const string GuidelinesFileName = "AIGuidelines.xml";
    public const string TechniquesFileName = "AITechniques.xml";
    public const string EditTemplatesFileName = "AIEditTemplates.xml";

    public SheetHolder<AIGuidelineSheet> Guidelines;
    public SheetHolder<AITechniqueSheet> Techniques;
    public SheetHolder<AIQuickEditTemplateSheet> EditTemplates;

    /// <summary>
    /// The directory the sheets are loaded from (for the engine's UserDataFolder, the workspace's
    /// AI data folder); null in a default collection, e.g. while no workspace is open.
    /// </summary>
    public string Workspace;

    /// <summary>
    /// Each sheet loads on its own; a file that cannot be loaded leaves only that holder null, so
    /// callers must check each one.
    /// </summary>
    public AISheetCollection(string workbenchPublicDataDirectory)
    {
        Workspace = workbenchPublicDataDirectory;
        Guidelines = SheetHolder<AIGuidelineSheet>.LoadOrNull(Path.Combine(workbenchPublicDataDirectory, GuidelinesFileName), SheetLoadMode.UseMatchingBinXMLContract);
        Techniques = SheetHolder<AITechniqueSheet>.LoadOrNull(Path.Combine(workbenchPublicDataDirectory, TechniquesFileName), SheetLoadMode.UseMatchingBinXMLContract);
        EditTemplates = SheetHolder<AIQuickEditTemplateSheet>.LoadOrNull(Path.Combine(workbenchPublicDataDirectory, EditTemplatesFileName), SheetLoadMode.UseMatchingBinXMLContract);
    }
}
