/*
 * Lets a caller open every file with a given extension in a docked document tab whose content is
 * built lazily from that file. RegisterDocumentView adds a view factory that claims matching paths
 * and a presenter factory that wraps each resulting placeholder view in a DocumentPresenter. The
 * presenter creates its docking node, attaches itself to the view and registers a command target.
 * The file is only deserialized into T1 and handed to the caller's factory when Control is first
 * read.
 */
using MelriLor;
using Dravidor.IDE.GUI.Documents;
using Dravidor.ObjectSystem;
using Dravidor;
using System;
using System.Xml.Serialization;
using System.Diagnostics.Contracts;
using DocumentPath = DravidorDevTools.Documents.DocumentPath;

public static class DocumentViewExtensions
{
	/// <summary>
	/// The two factories meet through the shared PlaceholderView&lt;DocumentPresenter&lt;T1&gt;&gt;
	/// type: views created for matching files get their presenter from the second registration.
	/// </summary>
	public static void RegisterDocumentView<T1>(this ViewDocumentProvider helper, string extension, Func<T1, DocumentPath, object> controlFactory)
	{
		helper.AddFactory(new ExtensionViewFactory<T1>(extension));

		helper.RegisterPresenter<PlaceholderView<DocumentPresenter<T1>>>(new PresenterFactory<T1>(helper, controlFactory));
	}

	private class ExtensionViewFactory<T1> : IViewFactory
	{
		private readonly string _Extension;

		public ExtensionViewFactory(string extension) => _Extension = extension;

		public Type ViewType => typeof(PlaceholderView<DocumentPresenter<T1>>);

		/// <summary>
		/// A null doc falls back to a default path. String == is ordinal, so the extension must
		/// match exactly, including case. A mismatch returns int.MinValue so that any other factory
		/// outranks this one.
		/// </summary>
		public int ProbeDocument(ISourceView doc) => (doc?.FullPath ?? default(DocumentPath)).Extension == _Extension ? 1000 : int.MinValue;

		public IDocumentView CreateView(ISourceView doc, bool newlyCreated) => new PlaceholderView<DocumentPresenter<T1>>(doc).CreateWindow(newlyCreated);
	}

	private class PresenterFactory<T1> : IPresenterFactory<PlaceholderView<DocumentPresenter<T1>>>
	{
		private readonly ViewDocumentProvider _Helper;
		private readonly Func<T1, DocumentPath, object> _DocumentFactory;

		public PresenterFactory(ViewDocumentProvider helper, Func<T1, DocumentPath, object> documentFactory)
		{
			_Helper = helper;
			_DocumentFactory = documentFactory;
		}

		public IDockableDocumentView CreatePresenter(IDocumentView spot, PlaceholderView<DocumentPresenter<T1>> document) => new DocumentPresenter<T1>(spot, document, _DocumentFactory, _Helper);
	}

	private class DocumentPresenter<T1> : DockableContent, DockableDocument, IDockableTab, IFullyLoadableDocument, IDockableDocumentView, IActivatable, IFocusAware, IDisposable
	{
		private readonly IDocumentView _View;
		private readonly Func<T1, DocumentPath, object> _DocumentFactory;
		private readonly CommandTarget _Commands;
		private object _Document;
		private readonly IProjectDocument _Document2;

		public DocumentPresenter(IDocumentView view, PlaceholderView<DocumentPresenter<T1>> document, Func<T1, DocumentPath, object> documentFactory, ViewDocumentProvider helper) : base(
			helper.CustomDocumentNode.AddChild(document.Document.FullPath.FullPath), Dravidor.DockingFramework.DockableObjectLocation.DocumentInMainWindow())
		{
			_View = view;
			_DocumentFactory = documentFactory;

			view.Attach(this);
			_Document2 = document.Document;

			TabText = DocumentObject.FullPath.FileName;
			ErrorReporter.RegisterCommandTarget(SystematicNode, _Commands = new CommandTarget(this), CommandFlags.None);
		}

		public override void OnDockAction(DockPosition action)
		{
			base.OnDockAction(action);

			// Reaching the Linking stage disposes the presenter, and with it the attached view.
			if (action.State == LoadStage.Linking)
				Dispose();
		}

		public override void Dispose()
		{
			base.Dispose();
			_View.Dispose();
		}

		public override object Control
		{
			get
			{
				EnsureDocumentIsFullyLoaded();
				return _Document;
			}
		}

		public IProjectDocument DocumentObject => _Document2;

		public object DockableDocument => this;

		public void EnsureDocumentIsFullyLoaded()
		{
			// If the factory is missing or returns null, every later call reads the file again.
			_Document ??= _DocumentFactory?.Invoke(ReadDocument(), DocumentObject.FullPath);
		}

		private T1 ReadDocument()
		{
			var doc = DocumentObject.FullPath;
			try
			{
				return ConfigSerializer.Load<T1>(doc.FullPath);
			}
			catch
			{
				return default(T1);
			}
		}

		private class CommandTarget : IDocumentLifecycleCommands, ISystematicCommandTarget, ISystematicCommandTargetWithStatus
		{
			DocumentPresenter<T1> _Presenter;
			public CommandTarget(DocumentPresenter<T1> presenter) => _Presenter = presenter;

			/// <summary>
			/// Saving is always reported as disabled, and Save below does nothing.
			/// </summary>
			public CommandAvailability CanSave => CommandAvailability.Disabled;

			public event StatusChangedHandler<ISystematicCommandTargetWithStatus> CommandStatusChanged;

			public void RaiseIsUnsavedChanged()
			{
				var e = CommandStatusChanged;
				e?.Invoke(this, "CanSave", CanSave);
			}

			/// <summary>
			/// Closing does nothing when Spot is null.
			/// </summary>
			public void Close(CommandContext2 ctx) => _Presenter.Spot?.Close();
			public void Save(CommandContext2 ctx) {}
		}
	}
}
