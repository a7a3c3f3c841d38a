/*
 * Shows a placeholder in place of a dockable tab or document whose content could not be created,
 * with an error title and details taken from an IErrorInfo model. The control gets its model
 * either directly or by wrapping an exception in SimpleExceptionModel. ModelImpl is the tab model
 * for such a failed item. Its constructor creates the stub control bound to itself, and
 * GetDefinition returns the layout definition element it was given. DocumentModelImpl adds the
 * DockableDocument role and has no behavior of its own.
 */
using Dravidor.IDE.GUI.VirtualDocuments.Controls;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Dravidor.Core.Tools;
using DravidorDevTools.SymbolIndexes;
using System.Windows.Controls.Primitives;
using DravidorDevTools.Tools;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Xml.Schema;
using System.Windows.Media.TextFormatting;
using Dravidor.IDE.GUI;
namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// Interaction logic for FailedDockableObjectStub.xaml
	/// </summary>
	public partial class FailedDockableObjectStub : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		
		// Model accessor.
		public IErrorInfo Model
		{
			get;
		}
		public FailedDockableObjectStub(IErrorInfo Model)
		{
			// Assigned before InitializeComponent so the model is already available while the XAML
			// content loads.
			this.Model = Model;
			this.InitializeComponent();
		}
		/// <summary>
		/// Convenience overload that wraps a raw exception; the error reporter is handed on to
		/// SimpleExceptionModel together with it.
		/// </summary>
		public FailedDockableObjectStub(Exception exception, ErrorReporter2 errorHandler) : this(new SimpleExceptionModel(exception, errorHandler))
		{
		}
		
		private partial class SimpleExceptionModel : IErrorInfo
		{
			Exception _Exception;

			public SimpleExceptionModel(Exception Exception, ErrorReporter2 ErrorHandler)
			{
				_Exception = Exception;
				// A null exception leaves the details null, and ErrorTitle then falls back to
				// "Load failed"; otherwise the details hold the formatted exception chain.
				ErrorDetails = Exception == null ? null : Dravidor.Core.Tools.StatusReport.FormatExceptionChain(Exception, null);
			}
			
			public string ErrorTitle
			{
				get => _Exception?.Message ?? "Load failed";
			}
			
			public string ErrorDetails
			{
				get;
			}
		}

		public class DocumentModelImpl : ModelImpl, DockableDocument, IDockableTab
		{
			public DocumentModelImpl(string TabText, XmlElement Definition, Exception Exception, ErrorReporter2 GlobalErrorHandler) : base(TabText, Definition, Exception, GlobalErrorHandler)
			{
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDockableTab, IErrorInfo
		{
			XmlElement _Definition;
			Exception _Exception;

			public ModelImpl(string TabText, XmlElement Definition, Exception Exception, ErrorReporter2 GlobalErrorHandler)
			{
				// The stub is created first, bound to this model, so Control is set even though
				// the remaining fields are assigned afterwards; it is never reassigned.
				Control = new FailedDockableObjectStub(this);
				this.TabText = TabText;
				_Definition = Definition;
				_Exception = Exception;
				// Details are computed only when an exception is given, so a null exception yields
				// null details and the "Load failed" title.
				if (Exception != null)
					ErrorDetails = Dravidor.Core.Tools.StatusReport.FormatExceptionChain(Exception, null);
			}
			
			public string ErrorTitle
			{
				get => _Exception?.Message ?? "Load failed";
			}
			
			public string ErrorDetails
			{
				get;
			}
			
			public object Control
			{
				get;
			}
			
			public object Tooltip
			{
				get => null;
			}
			
			/// <summary>
			/// Returns the definition element exactly as it was passed in, whatever registry is
			/// supplied.
			/// </summary>
			public XmlElement GetDefinition(LayoutNameRegistry DockManager)
			{
				return _Definition;
			}
			
			public string TabText
			{
				get;
			}
			
			public Enum Icon
			{
				get;
			}
			
			public Enum StatusIcon
			{
				get => null;
			}
			
			/// <summary>
			/// A failed tab contributes no context menu items.
			/// </summary>
			public void PopulateContextMenu(ContextMenu pc)
			{
			}
			
			public string LongNameForTitle
			{
				get;
			}
			
			// Spot accessor.
			public IToolWindow Spot
			{
				get;
				set;
			}
			
			/// <summary>
			/// Implement the TabTextChanged event in the interface.
			/// </summary>

			public event ValueChangedHandler<IDockableTab, string> TabTextChanged;

			/// <summary>
			/// Closing a failed placeholder tab is always allowed.
			/// </summary>
			public bool CanClose()
			{
				return true;
			}
			
			/// <summary>
			/// Dock actions need no reaction because there is no real content to update.
			/// </summary>
			public void OnDockAction(DockPosition Action)
			{
			}
		}
	}
}
