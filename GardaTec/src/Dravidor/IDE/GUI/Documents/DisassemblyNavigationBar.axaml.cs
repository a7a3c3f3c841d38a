/*
 * Implements a navigation strip that sits above a disassembly document. When the user types an
 * address and presses Enter, the nested model asks the attached document to jump there, and the
 * control then raises a request for editor focus. The model creates and owns the bar and exposes
 * bindable properties that raise change notifications. It mirrors the attached document's selected
 * instruction as a symbol label and the document's task status as the load status. AttachDocument
 * moves event subscriptions from one document to the next, and Dispose detaches the document and
 * unsubscribes from the preferences setting.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Status;
using GardaTec;
using DravidorDevTools.Debugging;
using DravidorDevTools.Tools;
using System;
using System.ComponentModel;

namespace Dravidor.IDE.GUI.Documents
{
	public partial class DisassemblyNavigationBar : UserControl
	{
		public DisassemblyNavigationBar(ModelImpl model)
		{
			// The model is assigned before InitializeComponent, so it is already set while the
			// control's markup loads.
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		public event Action RequestEditorFocus;

		/// <summary>
		/// Only Enter acts. Exceptions from navigation are passed to ReportException instead of
		/// leaving the key handler, and focus is requested only if GoToAddress returns without
		/// throwing.
		/// </summary>
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Enter)
				{
					Model.GoToAddress();
					RequestEditorFocus?.Invoke();
				}
			}
			catch (Exception exc)
			{
				this.ReportException(exc);
			}
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IFosslessPanelEx, IDisposable
		{
			public readonly DisassemblyNavigationBar Bar;
			private WorkbenchDocument _AttachedDocument;

			BasicStatusReport _LoadStatusOverride;

			/// <summary>
			/// A warning set through SetWarning takes precedence over the attached document's task
			/// status. With neither present, the result is null.
			/// </summary>
			public BasicStatusReport LoadStatus => _LoadStatusOverride ?? _AttachedDocument?.ActiveTaskStatus;

			private readonly EditableSetting<DisassemblyViewPreferences> _Preferences;
			private string _RequestedAddress;
			private bool _IsScopeDropDownOpen;
			private SymbolScope _SelectedSymbol;
			private DisassemblySource _SelectedSource;
			private DisassemblExpressionWrapper _SelectedTarget;

			public bool ShowAutomatically
			{
				set
				{
					// The equality check keeps the setting from being marked unsaved when nothing
					// changes. After the write, NotifyValueChanged comes back through
					// HandlePreferenceChanged, which notifies bindings.
					if (_Preferences.Value.ShowAutomatically == value)
						return;
					_Preferences.MarkUnsaved().ShowAutomatically = value;
					_Preferences.NotifyValueChanged();
				}
				get => _Preferences.Value.ShowAutomatically;
			}

			/// <summary>
			/// Passing null clears the override, so LoadStatus falls back to the document's status.
			/// </summary>
			public void SetWarning(string message) { _LoadStatusOverride = message == null ? null : new BasicStatusReport(StatusReportType.Warning, message, null); OnPropertyChanged(nameof(LoadStatus)); }

			public ModelImpl(IComponentModel model)
			{
				_Preferences = model.Get<DisassemblyViewPreferences>();
				_Preferences.ValueChanged += HandlePreferenceChanged;
				// Each model builds exactly one bar and fills the selections with placeholders
				// until a document is attached.
				Bar = new DisassemblyNavigationBar(this);
				SelectedSource = new ModelImpl.DisassemblySource("Debug Session", DebuggerActionIcons.Start);
				SelectedSymbol = new SymbolScope("loading...", StatusReportType.Information);
				SelectedTarget = null;
			}

			private void HandlePreferenceChanged(object sender, EventArgs e)
			{
				OnPropertyChanged(nameof(ShowAutomatically));
			}

			public string RequestedAddress
			{
				get => _RequestedAddress;
				set
				{
					_RequestedAddress = value;
					OnPropertyChanged(nameof(RequestedAddress));
				}
			}
			public bool IsScopeDropDownOpen
			{
				get => _IsScopeDropDownOpen;
				set
				{
					_IsScopeDropDownOpen = value;
					// Opening the drop-down discards the typed address, so Enter does nothing
					// until new text is entered.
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
					// This compares references, so a new SymbolScope with an identical name still
					// raises a change.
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

			#region IFosslessPanelEx
			/// <summary>
			/// Places the panel at the top edge with order 0.
			/// </summary>
			public Control Control => Bar;
			public Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge { get; } = Dravidor.GUI.Portable.AdvancedEditor.PortableDirection.Top;
			public int Order => 0;
			#endregion

			public class SymbolScope
			{
				public string Name { get; }
				public Enum Icon { get; }
				public SymbolScope(string name, Enum icon)
				{
					this.Name = name;
					this.Icon = icon;
				}
			}

			public class DisassemblySource
			{
				public string Name { get; }
				public Enum Icon { get; }
				public DisassemblySource(string name, Enum icon)
				{
					this.Name = name;
					this.Icon = icon;
				}
			}

			public class DisassemblExpressionWrapper
			{
				public string Name { get; }
				public Enum Icon { get; }
				public DisassemblExpressionWrapper(string name, Enum icon)
				{
					this.Name = name;
					this.Icon = icon;
				}
			}

			internal void AttachDocument(WorkbenchDocument document)
			{
				// The old document is unsubscribed first, so its events stop updating this model.
				// Passing null only detaches.
				if (_AttachedDocument != null)
				{
					_AttachedDocument.SelectedInstructionChanged -= OnSelectedInstructionChanged;
					_AttachedDocument.PropertyChanged -= HandleDocumentPropertyChanged;
				}

				_AttachedDocument = document;

				if (_AttachedDocument != null)
				{
					_AttachedDocument.SelectedInstructionChanged += OnSelectedInstructionChanged;
					_AttachedDocument.PropertyChanged += HandleDocumentPropertyChanged;
					UpdateSymbolFromDocument();
				}

				OnPropertyChanged(nameof(LoadStatus));
			}

			private void HandleDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(WorkbenchDocument.ActiveTaskStatus))
					OnPropertyChanged(nameof(LoadStatus));
			}

			private void OnSelectedInstructionChanged(object sender, System.EventArgs e)
			{
				UpdateSymbolFromDocument();
			}

			private void UpdateSymbolFromDocument()
			{
				// The label is cleared when there is no document or the instruction has no parent
				// scope.
				var inst = _AttachedDocument?.SelectedInstruction ?? default;
				var ss = inst.ParentScope;
				if (ss == null)
				{
					SelectedSymbol = null;
					return;
				}

				// A resolved symbol is preferred: symbol "main" with a shift of 26 gives "main +
				// 0x1A". Otherwise the scope's start address is shown as eight hex digits, so 4096
				// gives "0x00001000". Otherwise the label is cleared.
				if (!string.IsNullOrEmpty(inst.ResolvedAddress?.LongestResolvedSymbol))
				{
					var name = $"{inst.ResolvedAddress?.LongestResolvedSymbol} + 0x{inst.ResolvedAddress?.LongestResolvedSymbolShift:X}";
					SelectedSymbol = new SymbolScope(name, GeneralizedSymbolType.Function);
					return;
				}

				if(ss.StartAddress.HasValue)
				{
					var name = $"0x{ss.StartAddress.Value:X8}";
					SelectedSymbol = new SymbolScope(name, null);
					return;
				}

				SelectedSymbol = null;
			}

			internal void GoToAddress()
			{
				// The drop-down is closed first. An empty or null address causes no navigation,
				// and nothing happens without an attached document.
				IsScopeDropDownOpen = false;
				if (!String.IsNullOrEmpty(RequestedAddress))
					_AttachedDocument?.GoToAddress(new DisassemblyNavigationTargetSpecification.Address(RequestedAddress), false);
			}

			public void Dispose()
			{
				// Releases the preference subscription, then AttachDocument(null) drops both
				// document subscriptions and notifies LoadStatus.
				_Preferences.ValueChanged -= HandlePreferenceChanged;
				AttachDocument(null);
			}
		}
	}
}
