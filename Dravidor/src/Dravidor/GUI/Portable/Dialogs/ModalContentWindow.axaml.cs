/*
 * Hosts a dialog model's control in a modal window and turns a button click or a model's own close
 * request into a typed result. CreateForModel wraps the IDialogHost in an AdapterImpl and returns
 * that adapter as the IResultSlot the caller reads afterwards. RequestClose has the adapter
 * compute Result through CompleteOrThrow before closing. If that throws on a bar click, the window
 * stays open and the exception goes to the host's message service.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Dravidor.GUI.Portable.AttachedProperties;

namespace Dravidor.GUI.Portable.Dialogs
{
	public partial class ModalContentWindow : Window
	{
		private IModalModelAdapter _Adapter;
		private readonly AppHost _Service;

		private ModalContentWindow(AppHost visualizerService,IModalModelAdapter adapter)
		{
			_Adapter= adapter;
			InitializeComponent();
			_Service = visualizerService;
			// This runs last because the adapter reads _Service and bottomBar and adds to
			// mainGrid, so InitializeComponent and the _Service assignment must come first.
			adapter.ConfigureWindow(this);
		}
		private void BottomButtonBar_Clicked(object? sender, BarButtonEventArgs e)
		{
			try
			{
				var a = new CloseArgs(e.Button,e.State,e.Index);
				RequestClose(a);
			}
			catch (Exception ex)
			{
				_Service.Messages.ProcessException(ex);

			}
		}
		public void RequestClose(CloseArgs args)
		{
			_Adapter.Complete(args);
			Close();
		}
		void AttachControl(UserControl control)
		{
			var title = ModalContentProperties.GetPresenterTitle(control);

			if (title != null && title != "")
				Title = title;
			Width = ModalContentProperties.GetPresenterWidth(control);
			Height = ModalContentProperties.GetPresenterHeight(control);
			// NaN on an axis means size to content there; for example, NaN width with height 300
			// gives SizeToContent.Width.
			if (double.IsNaN(Width) && double.IsNaN(Height))
				SizeToContent = SizeToContent.WidthAndHeight;
			else if (double.IsNaN(Width))
				SizeToContent = SizeToContent.Width;
			else if (double.IsNaN(Height))
				SizeToContent = SizeToContent.Height;
			// Controls left at the zero default margin get a 10-unit margin on every side.
			if (control.Margin == default)
				control.Margin = new Thickness(10);
			mainGrid.Children.Add(control);
			Grid.SetRow(control, 1);
			_Service.AddFrameBar(this, mainGrid, 0);
		}
		public static ModalContentWindow CreateForModel<T1>(AppHost visualizerService, IDialogHost<T1> model,out IResultSlot<T1> resultSlot )
		{
			var adapter = new AdapterImpl<T1>(model);
			resultSlot = adapter;
			return new ModalContentWindow(visualizerService, adapter);
		}
		interface IModalModelAdapter
		{ 
			void Complete(CloseArgs args);
			void ConfigureWindow(ModalContentWindow window);
		}

		public interface IResultSlot<T1>
		{ 
			T1 Result { get; }
		}

		class AdapterImpl<T1> : IModalModelAdapter, IResultSlot<T1>
		{
			IDialogHost<T1> _Model;
			public AdapterImpl(IDialogHost<T1> model) { _Model= model; }
			public T1 Result { get; private set; }
			public void Complete(CloseArgs args) => Result = _Model.CompleteOrThrow(args);
			public void ConfigureWindow(ModalContentWindow window)
			{
				var c = _Model.ConfigureWindowAndCreateControl(window._Service, window, window.bottomBar);
				window.AttachControl(c);
				// Models that can close themselves are routed through RequestClose, so their
				// result is computed as well.
				if(_Model is ICloseRequestSource om)
					om.RequestClose += (s, a) => window.RequestClose(a);
			}
		}
	}
}
