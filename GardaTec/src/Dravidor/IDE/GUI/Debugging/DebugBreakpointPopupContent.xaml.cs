/*
 * Backs a popup for editing one breakpoint record. Checking a check box moves focus to the
 * condition text box, and pressing Return there raises CloseRequested so the host can close the
 * popup. When the control unloads it calls Model.Apply and ignores any exception from it.
 * AuxiliaryModel holds a recording depth and a list of suggested depths for the markup to bind to.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Dravidor.Core.Tools;

namespace Dravidor.IDE.GUI.Debugging
{
	//Interaction logic for DebugBreakpointPopupContent.xaml
	public partial class DebugBreakpointPopupContent : UserControl, ICloseRequestable, IComponentConnector
	{
		public IBreakpointRecord Model { get; }

		public DebugBreakpointPopupContent.AuxiliaryModelImpl AuxiliaryModel { get; }

		public event EventHandler CloseRequested;

		public DebugBreakpointPopupContent(IBreakpointRecord model)
		{
			this.AuxiliaryModel = new DebugBreakpointPopupContent.AuxiliaryModelImpl();
			// Model is assigned before InitializeComponent runs, so it is already set when the
			// markup is loaded.
			this.Model = model;
			this.InitializeComponent();
			this.Unloaded += new RoutedEventHandler(DebugBreakpointPopupContent_Unloaded);
		}

		private void DebugBreakpointPopupContent_Unloaded(object sender,RoutedEventArgs e)
		{
			try
			{
				this.Model.Apply();
			}
			catch
			{
			}
		}

		private void CheckBox_Checked(object sender,RoutedEventArgs e)
		{
			CheckBox checkBox = sender as CheckBox;
			if (checkBox != null)
			{
				bool? isChecked = checkBox.IsChecked;
				if (isChecked.GetValueOrDefault())
				{
					// The focus call is queued at Background priority, so it runs only after the
					// dispatcher has handled the pending higher-priority work from the check.
					Dispatcher.BeginInvoke(new Action(() => {this.txtCondition.Focus();}), System.Windows.Threading.DispatcherPriority.Background);
				}
			}
		}

		private void txtCondition_KeyDown(object sender,KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Copying the handler to a local first means an unsubscribe between the null check
				// and the call cannot leave a null delegate to invoke.
				EventHandler closeRequested=CloseRequested;
				closeRequested?.Invoke(this, EventArgs.Empty);
			}
		}

		public partial class AuxiliaryModelImpl : NotifyPropertyChangedImpl
		{
			int _recordingDepth;

			public int[] SuggestedDepths { get; }

			public int RecordingDepth
			{
				get { return this._recordingDepth; }
				set
				{
					// PropertyChanged is raised only when the value really changes, so setting the
					// same depth again notifies no one.
					bool flag = this._recordingDepth == value;
					if (!flag)
					{
						this._recordingDepth = value;
						this.OnPropertyChanged("RecordingDepth");
					}
				}
			}

			public AuxiliaryModelImpl()
			{
				// Range(0, 10) gives ten depths, 0 through 9.
				this.SuggestedDepths = Enumerable.ToArray<int>(Enumerable.Range(0, 10));
			}
		}
	}
}
