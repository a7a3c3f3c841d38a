/*
 * Declares plain data holders for the build log viewer theme and for the build message and build
 * log preference pages. Their public fields carry row brushes and display options, with errors,
 * warnings, notes, error prioritizing and log colorizing enabled by default.
 */
using System.Xml.Serialization;
using Avalonia.Media;
using Dravidor.Core.Tools;

namespace GardaTec.Build
{
    [ViewerTheme("Build Log")]
    public class BuildLogViewerTheme
    {
        public IBrush EvenErrorBackground, OddErrorBackground, ActiveErrorBackground;
        public IBrush EvenWarningBackground, OddWarningBackground, ActiveWarningBackground;
    }
    [PreferencePage("Build/Build Messages")]
    public class BuildMessageViewPreferences
    {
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
