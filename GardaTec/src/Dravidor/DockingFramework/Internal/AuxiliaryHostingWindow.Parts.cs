using System.Windows;
using System.Windows.Input;

namespace Dravidor.DockingFramework.Internal
{
	/// <summary>
	/// The floating window that shows an AuxiliaryWindow2: it starts at the host's rectangle and,
	/// while the host is in its Normal (dragged) state, follows the mouse for the drag controller.
	/// </summary>
	internal partial class AuxiliaryHostingWindow
	{
		static readonly int GWL_STYLE;
		const int WM_ENTERSIZEMOVE = 0x0231;
		const int WM_EXITSIZEMOVE = 0x0232;

		DockOverlayManager _DragController;
		readonly DockLocation _OriginalDockPoint;
		bool _MouseCaptured;

		public AuxiliaryHostingWindow(AuxiliaryWindow2 host, Point dockPoint, DockOverlayManager dragController, MouseEventArgs mouseArgs, DockLocation location)
		{
			Host = host;
			_DragController = dragController;
			_OriginalDockPoint = location;
			InitializeComponent();
			WindowStartupLocation = WindowStartupLocation.Manual;
			// The window is placed so that the point where the drag grabbed it stays under the mouse.
			Left = host.Left - dockPoint.X;
			Top = host.Top - dockPoint.Y;
			Width = host.Width;
			Height = host.Height;
			DataContext = host;
			host.Settings = new ContainerWindowInfo(this, topLevelGrid);
			host.PropertyChanged += Host_PropertyChanged;
			host.StateChanged2 += Host_WindowEvent;
			host.Controller.RegisterHostWindow(this);
			UpdateState();
		}
	}
}
