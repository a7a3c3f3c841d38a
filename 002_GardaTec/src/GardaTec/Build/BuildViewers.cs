using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using GardaTec;
using System.Windows.Controls.Primitives;
using Dravidor.Core.Tools;

namespace GardaTec.Build
{
    /// <summary>
    /// Brushes alternate between even and odd rows, with a separate brush for the active row.
    /// </summary>
    [ViewerTheme("Build Log")]
    public class BuildLogViewerTheme
    {
        public Brush EvenErrorBackground, OddErrorBackground, ActiveErrorBackground;
        public Brush EvenWarningBackground, OddWarningBackground, ActiveWarningBackground;
    }
    [PreferencePage("Build/Build Messages")]
    public class BuildMessageViewPreferences
    {
        /// <summary>
        /// Errors, warnings and notes are shown by default; entity names are not.
        /// </summary>
        public bool ShowErrors = true, ShowWarnings = true, ShowNotes = true, ShowEntityNames;
        public bool PrioritizeErrors = true;
        public string SelectedView;
        public string ErrorViewMode;
    }
    [PreferencePage("Build/Build Log")]
    public class BuildMessageLogPreferences
    {
        public bool ColorizeLog = true;
    }
}
