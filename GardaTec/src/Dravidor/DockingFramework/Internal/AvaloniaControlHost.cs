using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dravidor.DockingFramework.Internal
{
	/// <summary>
	/// A WPF element that shows an Avalonia control (the source editor, the terminal, the search
	/// results, the toolbar selectors): the control is the content of an Avalonia window without
	/// decorations that is a child window of the element's WPF window, in the element's place and
	/// size. A RuleBasedContentControl shows an Avalonia control given as its content through one.
	/// </summary>
	public class AvaloniaControlHost : HwndHost
	{
		const int GWL_STYLE = -16;
		const long WS_CHILD = 0x40000000, WS_CLIPCHILDREN = 0x02000000;

		public static readonly DependencyProperty ControlProperty = DependencyProperty.Register(nameof(Control), typeof(Avalonia.Controls.Control), typeof(AvaloniaControlHost), new PropertyMetadata(null, (d, e) => ((AvaloniaControlHost)d).OnControlChanged()));

		Avalonia.Controls.Window _Window;

		public Avalonia.Controls.Control Control
		{
			get => (Avalonia.Controls.Control)GetValue(ControlProperty);
			set => SetValue(ControlProperty, value);
		}

		void OnControlChanged()
		{
			if (_Window != null)
				_Window.Content = TakeControl(Control);
			InvalidateMeasure();
		}

		/// <summary>
		/// The control from the host window that showed it before: an Avalonia control has one
		/// parent, and a tab moved to another pane is shown by that pane's host.
		/// </summary>
		static Avalonia.Controls.Control TakeControl(Avalonia.Controls.Control control)
		{
			if (control?.Parent is Avalonia.Controls.ContentControl previous)
				previous.Content = null;
			return control;
		}

		protected override HandleRef BuildWindowCore(HandleRef hwndParent)
		{
			_Window = CreateChildWindow(hwndParent.Handle, TakeControl(Control));
			InvalidateMeasure();
			return new HandleRef(this, _Window.TryGetPlatformHandle().Handle);
		}

		protected override void DestroyWindowCore(HandleRef hwnd)
		{
			_Window.Content = null;
			_Window.Close();
			_Window = null;
		}

		/// <summary>The size the Avalonia control asks for (a toolbar selector's width).</summary>
		protected override Size MeasureOverride(Size constraint)
		{
			var control = Control;
			if (control == null)
				return new Size(0, 0);
			control.Measure(new Avalonia.Size(constraint.Width, constraint.Height));
			return new Size(control.DesiredSize.Width, control.DesiredSize.Height);
		}

		/// <summary>
		/// An Avalonia window without decorations holding the content, shown as a child window of
		/// the parent window.
		/// </summary>
		internal static Avalonia.Controls.Window CreateChildWindow(IntPtr parent, Avalonia.Controls.Control content)
		{
			var window = new Avalonia.Controls.Window
			{
				Content = content,
				SystemDecorations = Avalonia.Controls.SystemDecorations.None,
				ShowInTaskbar = false,
			};
			var handle = window.TryGetPlatformHandle().Handle;
			SetWindowLongPtr(handle, GWL_STYLE, new IntPtr(WS_CHILD | WS_CLIPCHILDREN));
			SetParent(handle, parent);
			window.Show();
			return window;
		}

		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong);
	}
}
