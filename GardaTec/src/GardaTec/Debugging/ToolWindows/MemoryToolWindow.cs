/*
 * Shows debuggee memory in a hex editor inside a WPF tool window, with a nested model that owns
 * the view model and its data source. The model sets up the controller first, then builds this
 * control, whose editor is bound to the controller's hex document. The control's handlers call
 * back into the model to navigate and reload. Typed addresses are parsed as numbers if possible,
 * or else resolved asynchronously by the debug session. The control's visibility switches the data
 * source on and off.
 */
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// Interaction logic for MemoryToolWindow.xaml
	/// </summary>
	public partial class MemoryToolWindow : UserControl
	{
		public MemoryToolWindow(ModelImpl model)
		{
			this.Model = model;
			this.InitializeComponent();
			// ModelImpl assigns Controller before it constructs this control, so a control built
			// by the model always gets the controller's hex document.
			editor.Document = model.Controller?.HexDocument;
		}

		public ModelImpl Model {get;}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Only Return starts navigation; other keys are left to the text box.
				if (e.Key == Key.Return)
					this.Model.GoToAddress(Model._GUIService);
			}
			catch (Exception exception)
			{
				ErrorReporter2.DisplayError(this, exception);
			}
		}

		private void Reload_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.Model.ReloadContents();
			}
			catch (Exception exception)
			{
				ErrorReporter2.DisplayError(this, exception);
			}
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as TextBox)?.SelectAll();
		}

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
		{
			public DebuggerMemoryViewModel Controller {get;}

			public ModelImpl(IWorkspaceContext extension, ICommandGroup commands, LiveWatchExpression watchExpression) : base(commands.AddChild("MemoryToolWindow", null))
			{
				_GUIService = extension.Owner;
				_Debugger = extension.Cache.DebugSession;
				var prefs = ((PreferenceProvider)extension.Cache.PreferencesFile).GetPreferences<DebuggerMemoryPreferences>();

				this.Controller = new DebuggerMemoryViewModel(watchExpression.Evaluator, _Debugger, prefs, extension.Preferences, null);
				this._InnerDocument = Controller.DataSource;
				_Control = new MemoryToolWindow(this);
				// Keeps the data source's Enabled flag in step with whether the control is on
				// screen.
				_Control.IsVisibleChanged += (s, e) => SetDocumentVisible((bool)e.NewValue);
			}
			
			public string AddressText
			{
				get => _AddressText;
				set {_AddressText = value; OnPropertyChanged(nameof(AddressText));}
			}

			public string Name => "Memory";
			public object Icon => null;
			public object Control => _Control;
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;
			public void OnFocusStateChanged(FocusState state) {}
			
			/// <summary>Drops the memory read so far; the rows shown are read again.</summary>
			public void ReloadContents()
			{
				_InnerDocument.Close();
			}

			internal void GoToAddress(ErrorReporter2 service)
			{
				string addr = this.AddressText;
				if (string.IsNullOrEmpty(addr))
					return;

				// Text that parses as a number is used directly, without asking the debugger.
				ulong? parsed = Pluralizer.ParseUInt64(addr);
				if (parsed.HasValue)
					GoToResolvedAddress(parsed.Value);
				else
				{
					var task = _Debugger.ResolveAddress(new AddressExpression.AddressText(addr));
					// A null task is reported as no active session, and the view stays where it
					// was.
					if (task == null)
					{
						service.ReportException(new Exception($"Failed to resolve {addr}: no debug session is active"));
						return;
					}
					// Runs when resolution finishes; a null result or null address is reported as
					// a failure that includes the typed text.
					task.AddHandler(e =>
					{
						var resolved = e?.Address;
						if (resolved != null)
							GoToResolvedAddress(resolved.Value);
						else
							service.ReportTaskFailure(task, $"Failed to resolve {addr}");
					});
				}
			}

			void GoToResolvedAddress(UInt64 address)
			{
				// Swapping the data source moves the view to the address; focus then goes to the
				// hex area.
				Controller.HexDocument.SetDataSource(new AddressDataSource(address));
				_Control.editor.FocusOnTextArea();
			}

			public override void Dispose()
			{
				base.Dispose();
				Controller.Dispose();
			}

			public void GoToAddress(UInt64 address, long length, string error)
			{
				GoToResolvedAddress(address);
				// The highlight runs from address to address plus length, e.g. 0x1000 with length
				// 16 gives 0x1000 to 0x1010.
				Controller.ActiveHighlight = new MemorySelection.HighlightScheme(address, address + (ulong)length);
			}

			private void SetDocumentVisible(bool b)
			{
				// A hidden window does not follow the debugger's stops.
				_InnerDocument.Enabled = b;
				// Closing on show drops contents cached while hidden, so the rows are read fresh.
				if (b)
					_InnerDocument.Close();
			}
		}
	}
}
