/*
 * Extends the control window-state provider with a Grid given at construction, exposed unchanged
 * through the IGridHost interface's Host property.
 */
using System.Windows.Controls;

internal interface IGridHost
{
    Grid Host { get; }
}

internal class ContainerWindowInfo: ControlWindowInfo, IGridHost, IWindowStateProvider
{
    private Grid _Grid;
    public ContainerWindowInfo(Control control, Grid grid) : base(control)
    {
        _Grid = grid;
    }

    public Grid Host
    {
        get { return _Grid; }
    }
}
