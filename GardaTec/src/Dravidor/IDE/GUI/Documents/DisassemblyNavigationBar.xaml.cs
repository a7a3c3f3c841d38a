/*
 * A navigation bar shown above a disassembly editor, made of a user control and a nested model
 * that holds the bar's selections and mirrors state from one attached DisassemblyDocument. The
 * model builds the control in its own constructor and hands it out through Control, so the model
 * owns the bar. Pressing Return in the address box asks the model to jump to the typed address and
 * then raises RequestEditorFocus. AttachDocument moves event subscriptions from the old document
 * to the new one, and Dispose detaches the document and unhooks the preference store.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.IDE.GUI.Documents;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.Core.Tools;
using Dravidor.Core;
using Dravidor.IDE.GUI;
using DravidorDevTools.Debugging;
using GardaTec;

namespace Dravidor.IDE.GUI.Documents
{
	/// <summary>
	/// Interaction logic for DisassemblyNavigationBar.xaml
	/// </summary>
	public partial class DisassemblyNavigationBar : UserControl
	{
		public ModelImpl Model{get;}
		public DisassemblyNavigationBar(ModelImpl model)
		{
			Model=model;
			InitializeComponent();
		}
		/// <summary>
		/// Raised after every Return press that does not throw, so a host can return focus to the
		/// editor, even when the address box was empty and no jump happened.
		/// </summary>
		public event Action RequestEditorFocus;
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return)
				{
					Model.GoToAddress();
					RequestEditorFocus?.Invoke();
				}
			}
			catch (Exception ex)
			{
				// Failures from the jump are reported here instead of escaping the key handler.
				AppHost.ReportException(this, ex);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IEditorBar, IDisposable
		{
			readonly PreferenceStore<DisassemblyViewPreferences> _Preferences;
			public readonly DisassemblyNavigationBar Bar;
			/// <summary>
			/// Set by SetWarning; while non-null it takes the place of the attached document's task
			/// status in LoadStatus.
			/// </summary>
			StatusReport _LoadStatusOverride;
			string _RequestedAddress;
			bool _IsScopeDropDownOpen;
			DisassemblySource _SelectedSource;
			SymbolScope _SelectedSymbol;
			DisassemblExpressionWrapper _SelectedTarget;

			DisassemblyDocument _AttachedDocument;

			public StatusReport LoadStatus
			{
				get
				{
					return _LoadStatusOverride ?? _AttachedDocument?.ActiveTaskStatus;
				}
			}

			public bool ShowAutomatically
			{
				get => _Preferences.Value.ShowAutomatically;
				set
				{
					// Skipping an unchanged value keeps the store from being marked unsaved and
					// avoids a needless change notification.
					if (_Preferences.Value.ShowAutomatically==value)
						return;
					_Preferences.MarkUnsaved().ShowAutomatically=value;
					// The notification comes back through HandlePreferenceChanged, which raises
					// ShowAutomatically for bindings.
					_Preferences.NotifyValueChanged();
				}
			}

			public void SetWarning(string warning)
			{
				// A null warning clears the override, so LoadStatus falls back to the document's
				// ActiveTaskStatus.
				_LoadStatusOverride = (warning == null) ? null : new StatusReport(StatusReportType.Warning, warning, null);
				OnPropertyChanged(nameof(LoadStatus));
			}

			public ModelImpl(IPreferencesEngine preferences)
			{
				_Preferences = preferences.GetPreferences<DisassemblyViewPreferences>();
				// The store holds this handler, and so this model, until Dispose removes it.
				_Preferences.ValueChanged+=HandlePreferenceChanged;

				Bar =new DisassemblyNavigationBar(this);

				// Placeholder values shown until a document is attached and supplies a real
				// symbol.
				SelectedSource = new DisassemblySource("Debug Session", DebuggerActionIcons.Start);
				SelectedSymbol = new SymbolScope("loading...", StatusReportType.Information);
				SelectedTarget = null;
			}

			void HandlePreferenceChanged(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(ShowAutomatically));
			}

			public string RequestedAddress
			{
				get => _RequestedAddress;
				set
				{
					_RequestedAddress=value;
					OnPropertyChanged(nameof(RequestedAddress));
				}
			}

			public bool IsScopeDropDownOpen
			{
				get => _IsScopeDropDownOpen;
				set
				{
					_IsScopeDropDownOpen = value;
					// Opening the drop-down clears the typed address; closing it leaves the
					// address as it is.
					if (value)
						RequestedAddress = null;
					OnPropertyChanged(nameof(IsScopeDropDownOpen));
				}
			}

			public SymbolScope SelectedSymbol
			{
				get => _SelectedSymbol;
				set
				{
					// SymbolScope has no equality override, so this compares references, and a new
					// instance with the same text still raises a notification.
					if (_SelectedSymbol == value)
						return;
					_SelectedSymbol = value;
					OnPropertyChanged(nameof(SelectedSymbol));
				}
			}
            
			public DisassemblySource SelectedSource
			{
				get => _SelectedSource;
				set
				{
					if (_SelectedSource == value)
						return;
					_SelectedSource = value;
					OnPropertyChanged(nameof(SelectedSource));
				}
			}
			

			public DisassemblExpressionWrapper SelectedTarget
			{
				get => _SelectedTarget;
				set
				{
					if (_SelectedTarget == value)
						return;
					_SelectedTarget = value;
					OnPropertyChanged(nameof(SelectedTarget));
				}
			}


			public class SymbolScope
			{
				public string Name
				{
					get;
				}
				
				
				public Enum Icon { get; }
				public SymbolScope(string name, Enum icon)
				{
					Name = name;
					Icon = icon;
				}
			}
			public class DisassemblySource
			{
				public string Name
				{
					get;
				}


				public Enum Icon { get; }
				public DisassemblySource(string name, Enum icon)
				{
					Name = name;
					Icon = icon;
				}
			}
			public class DisassemblExpressionWrapper
			{
				public string Name
				{
					get;
				}

				public Enum Icon { get; }
				public DisassemblExpressionWrapper(string name, Enum icon)
				{
					Name = name;
					Icon = icon;
				}
			}

			public Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge
			{
				get { return PortableDirection.Top; }
			}

			public Control Control
			{
				get { return Bar; }
			}

			public int Order
			{
				get { return 0; }
			}


			internal void AttachDocument(DisassemblyDocument newDocument)
			{
				// Old handlers are removed first so a replaced document no longer pushes updates
				// into this model.
				if (_AttachedDocument != null)
				{
					_AttachedDocument.SelectedInstructionChanged -= OnSelectedInstructionChanged;
					_AttachedDocument.PropertyChanged -= HandleDocumentPropertyChanged;
				}

				_AttachedDocument = newDocument;
				if (_AttachedDocument != null)
				{
					_AttachedDocument.SelectedInstructionChanged += OnSelectedInstructionChanged;
					_AttachedDocument.PropertyChanged+=HandleDocumentPropertyChanged;
					// Fills the symbol right away instead of waiting for the next selection
					// change.
					UpdateSymbolFromDocument();
				}

				// Raised on every attach or detach because the fallback source of LoadStatus has
				// changed.
				OnPropertyChanged(nameof(LoadStatus));
			}

			void HandleDocumentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(_AttachedDocument.ActiveTaskStatus))
					OnPropertyChanged(nameof(LoadStatus));
			}

			void OnSelectedInstructionChanged(object sender, EventArgs e)
			{
				UpdateSymbolFromDocument();
			}

			private void UpdateSymbolFromDocument()
			{
				var location=_AttachedDocument?.SelectedInstruction ?? default(DebugExpressionHelper.DocumentPosition);
				var scope=location.Scope;
				if (scope == null)
				{
					SelectedSymbol = null;
					return;
				}
				// A named symbol shows as name plus hex offset, e.g. symbol main at offset 26
				// gives "main + 0x1A"; without a name the scope's start address is padded to eight
				// hex digits, e.g. 4096 gives "0x00001000".
				if (!string.IsNullOrEmpty(location.SourceLocation?.SymbolName))
					SelectedSymbol = new SymbolScope($"{location.SourceLocation?.SymbolName} + 0x{location.SourceLocation?.SymbolOffset:X}", DravidorDevTools.Tools.GeneralizedSymbolType.Function);
				else if (scope.MinimumAddress != null)
					SelectedSymbol = new SymbolScope($"0x{scope.MinimumAddress:X8}", null);
				else
					SelectedSymbol = null;
			}

			internal void GoToAddress()
			{
				// The drop-down is closed before jumping; an empty address jumps nowhere.
				IsScopeDropDownOpen=false;
				if(!string.IsNullOrEmpty(RequestedAddress))
					_AttachedDocument?.PromptAddressChange(new AddressExpression.AddressText(RequestedAddress), false);
			}

			public void Dispose()
			{
				_Preferences.ValueChanged-=HandlePreferenceChanged;
				// Detaching through AttachDocument removes both document handlers and refreshes
				// LoadStatus.
				AttachDocument(null);
			}
		}
	}
}
