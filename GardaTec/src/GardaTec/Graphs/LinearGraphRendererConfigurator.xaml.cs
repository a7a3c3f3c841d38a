/*
 * Edits a LinearRenderer and offers a set of suggested colours from the current graph theme. The
 * constructor subscribes to light-theme changes through KeyboardHelper and keeps the returned
 * handle, and each theme passed in replaces ModelImpl.SuggestedColors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GardaTec.Settings;
using System.Windows.Automation.Peers;
using Dravidor.Core.Tools;

namespace GardaTec.Graphs;

/// <summary>
/// Interaction logic for LinearGraphRendererConfigurator.xaml
/// </summary>
public partial class LinearGraphRendererConfigurator : UserControl
{
    readonly System.IDisposable _ThemeHandle;
    public LinearRenderer Renderer { get; }
    public ModelImpl Model { get; }

    public LinearGraphRendererConfigurator(LinearRenderer renderer)
    {
        Model = new();
        Renderer = renderer;
        this.InitializeComponent();
        _ThemeHandle = KeyboardHelper.SubscribeLightTheme<GraphPresenterTheme>(this, theme => Model.ApplyTheme(theme));
    }

    public class ModelImpl : NotifyPropertyChangedImpl
    {
        public Brush[] SuggestedColors { get; private set; }
        public void ApplyTheme(GraphPresenterTheme theme)
        {
            // Becomes null when either the theme or its DefaultColors is null, and the change
            // notification is raised either way.
            SuggestedColors = theme?.DefaultColors?.AllColors;
            OnPropertyChanged(nameof(SuggestedColors));
        }
    }
}
