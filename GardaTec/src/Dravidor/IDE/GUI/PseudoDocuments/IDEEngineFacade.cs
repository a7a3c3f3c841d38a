/*
 * Adapts the main controller to the document host interface by forwarding settings, preferences,
 * services and renames. Also defines the welcome overlay and pseudo-document brushes, which notify
 * bindings when they change.
 */
using System.Windows.Media;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;

public class IdeServices : IDocumentHost3
{
    MainController _IDE;

    public IdeServices(MainController IDE)
    {
        _IDE = IDE;
    }

    public ErrorReporter2 Settings => _IDE.Owner;
    public IPreferencesEngine Cache => _IDE.core.PreferencesFile;

    public void Rename(DocumentPath left, DocumentPath right)
    {
        // Opens the project for left; opening right then gets that project's items, or null if no
        // project came back, and is skipped when right is not valid.
        var w1 = _IDE.core.workspace.OpenProject(null, left, true, null);
        if (right.IsValid)
            _IDE.OpenDocument2(right, w1?.Items, OpenOptions.None);
    }

    public T GetService<T>() => _IDE.core.Services.GetService<T>();
}

namespace Dravidor.IDE.GUI.PseudoDocuments
{
    [ViewerTheme("Welcome Controls")]
    public class WelcomeControlTheme : NotifyPropertyChangedImpl
    {
        public Brush WelcomeOverlayBackground
        {
            get => _WelcomeOverlayBackground; set
            {
                _WelcomeOverlayBackground = value;
                OnPropertyChanged(nameof(WelcomeOverlayBackground));
            }
        }

        public Brush PseudoDocumentBackground
        {
            get => _PseudoDocumentBackground; set
            {
                _PseudoDocumentBackground = value; OnPropertyChanged(nameof(PseudoDocumentBackground));
            }
        }

        /// <summary>
        /// Defaults stay in use until a theme assigns other brushes.
        /// </summary>
        private Brush _WelcomeOverlayBackground = Brushes.Yellow;
        private Brush _PseudoDocumentBackground = Brushes.Wheat;
    }
}
