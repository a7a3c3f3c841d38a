/*
 * Lends the toolbar controls declared in XAML to a host through Controls. It also handles the
 * filter-configuration button by showing the filter editor dialog and saving the settings it
 * returns to the project.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
    /// <summary>
    /// Interaction logic for ToolbarButtons.xaml
    /// </summary>
    public partial class ToolbarButtons : UserControl, IControlHost2
    {
        readonly FolderProject _Project;
        readonly ErrorReporter2 _GUIService;

        public ToolbarButtons(FolderProject project, ErrorReporter2 guiService)
        {
            _Project = project;
            _GUIService = guiService;
            InitializeComponent();
            // The controls are taken out of the panel after they are captured, because a WPF
            // element can have only one logical parent and the host has to place them elsewhere.
            Controls = toolBar.Children.OfType<Control>().ToArray();
            toolBar.Children.Clear();
        }

        public object[] Controls { get; }

        void ConfigureFilters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newFilters = _GUIService.ShowModel(new FilterEditor.FilterEditorModel(_Project.ProjectPath.FullPath, _Project.FilterSettings));
                // CompleteOrThrow returns null for any choice other than OK. The project's
                // settings are replaced only when the result is not null.
                if (newFilters != null)
                    _Project.FilterSettings = newFilters;
            }
            catch (Exception ex)
            {
                _GUIService.ReportException(ex);
            }
        }
    }
}
