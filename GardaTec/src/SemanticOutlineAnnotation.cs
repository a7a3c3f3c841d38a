/*
 * Builds clickable links for an outline node from the attachments that a link provider returns.
 * Each attachment is wrapped in a handler that creates a code annotation and that annotation's
 * popup links. Handlers sit in an array whose slots line up with the provider's GetCodeLinks
 * order. Links is cached until UpdateLinks clears it and notifies the host. Setting Host turns
 * every handler's annotation on or off, and Dispose detaches from the outline node and disposes
 * all handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;

class SemanticOutlineAnnotation : IOutlineLinkedCodeAnnotation, IDisposable, IDiffTag, IAnnotationLinkHost
{
	/// <summary>
	/// The position of each attachment in the returned array is the index used by GetAnnotation and
	/// UpdateLinks.
	/// </summary>
	public interface IOutlineLinkProvider
	{
		IAttachment[] GetCodeLinks();
	}
	readonly RootedSemanticOutlineNode _file;
	readonly IOutlineLinkProvider _dataSource;

	IClickableCodeAnnotationLink[] _annotations;

	public RootedSemanticOutlineNode OutlineNode => _file;

	IAnnotationController _parent;
	public IAnnotationController Host
	{
		get => _parent;
		set
		{ 
			if (ReferenceEquals(value, _parent))
				return;
			_parent = value;
			UpdateParentState();
		}
	}

	public override string ToString() => OutlineNode.ToString();

	public SemanticOutlineAnnotation(IOutlineLinkProvider dataSource, RootedSemanticOutlineNode file)
	{
		_dataSource = dataSource;
		_file = file;
	}

	//We create the links lazily not to create too many objects unless requested
	public override IClickableCodeAnnotationLink[] Links => _annotations ?? (_annotations = CreateLinks());

	/// <summary>The label that shows this tag is its host.</summary>
	public override IAnnotationController Model { get => Host; set => Host = value; }

	/// <summary>
	/// Returns null after disposal, and also when the provider has never returned anything.
	/// </summary>
	private IClickableCodeAnnotationLink[] CreateLinks()
	{
		if (_disposed)
			return null;

		UpdateAnnotations();
		var fileAnnotations = _fileAnnotations;
		if (fileAnnotations == null)
			return null;
		// Empty slots are skipped, and links are flattened in slot order.
		return fileAnnotations.WhereNotNull().SelectMany(a => a.GetLinks()).ToArray();
	}

	AnnotationLinkHandler[] _fileAnnotations;

	/// <summary>
	/// The array only grows. A slot whose handler no longer wraps the attachment at the same index
	/// is disposed and rebuilt. For example, going from [A, B] to [A, C] keeps slot 0 and rebuilds
	/// slot 1 for C.
	/// </summary>
	private void UpdateAnnotations()
	{
		var annotations = _dataSource.GetCodeLinks() ?? Array.Empty<IAttachment>();
		if (annotations.Length == 0 && _fileAnnotations.IsNullOrEmpty())
			return;

		if (_fileAnnotations == null)
			_fileAnnotations = new AnnotationLinkHandler[annotations.Length];
		else if (_fileAnnotations.Length < annotations.Length)
			Array.Resize(ref _fileAnnotations, annotations.Length);

		for (int i = 0; i < _fileAnnotations.Length; i++)
		{
			var newAnnotation = annotations.TryGet(i);
			// The comparison is by reference, because the operands are interface-typed.
			if (_fileAnnotations[i]?.Outline != newAnnotation)
			{
				DisposeHelper.Dispose(ref _fileAnnotations[i]);
			}
			if (newAnnotation != null)
			{
				if (_fileAnnotations[i]?.Outline != newAnnotation)
					_fileAnnotations[i] = new AnnotationLinkHandler(this, newAnnotation);
			}
		}
	}

	/// <summary>
	/// The flag is set first, so a CreateLinks triggered by the host refresh in UpdateLinks returns
	/// null.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
		if (OutlineNode.AttachedAnnotation == this)
			OutlineNode.AttachedAnnotation = null;
		DisposeHelper.DisposeAll(ref _fileAnnotations);
		UpdateLinks();
	}

	bool _disposed;

	public bool IsAttached => _parent != null && !_disposed;

	void UpdateParentState()
	{
		if (_fileAnnotations == null)
			return;
		var visible = IsAttached;
		foreach (var fa in _fileAnnotations)
			fa?.SetActive(visible);
	}

	/// <summary>
	/// Always drops the cached links. For a valid index it disposes that handler and recreates it
	/// only if the annotation reported NeedsRebuild; otherwise the slot stays empty until
	/// GetAnnotation is called with create set to true.
	/// </summary>
	internal void UpdateLinks(int annotationIndexToRebuild = -1)
	{
		_annotations = null;

		if (annotationIndexToRebuild >= 0 && annotationIndexToRebuild < _fileAnnotations?.Length)
		{
			bool rebuild = _fileAnnotations[annotationIndexToRebuild]?.Annotation?.NeedsRebuild() == true;
			DisposeHelper.Dispose(ref _fileAnnotations[annotationIndexToRebuild]);
			if (rebuild)
				CreateFileAnnotation(annotationIndexToRebuild);
		}

		_parent?.OnLinksChanged(this);
	}

	public ICodeAnnotation GetAnnotation(int index, bool create)
	{
		var annotation = _fileAnnotations?.TryGet(index)?.Annotation;
		if (annotation == null && create)
			annotation = CreateFileAnnotation(index);
		return annotation;
	}

	/// <summary>
	/// Grows the array to index + 1 when needed, and reuses the existing handler if it already
	/// wraps the same attachment.
	/// </summary>
	private ICodeAnnotation CreateFileAnnotation(int index)
	{
		var attachment = _dataSource.GetCodeLinks()?.TryGet(index);
		if (attachment == null)
			return null;

		if (_fileAnnotations == null)
			_fileAnnotations = new AnnotationLinkHandler[index + 1];
		else if (_fileAnnotations.Length <= index)
			Array.Resize(ref _fileAnnotations, index + 1);

		if (_fileAnnotations[index]?.Outline == attachment)
			return _fileAnnotations[index]?.Annotation;

		DisposeHelper.Dispose(ref _fileAnnotations[index]);
		_fileAnnotations[index] = new AnnotationLinkHandler(this, attachment);
		return _fileAnnotations[index].Annotation;
	}

	private class AnnotationLinkHandler : IDisposable, IAnnotationLinkOwner
	{
		public readonly ICodeAnnotation Annotation;
		public readonly IAttachment Outline;
		readonly SemanticOutlineAnnotation _parent;
		private CodeAnnotationLinks.ContextWindowLink _keyboardHighlight;
		System.Collections.Generic.List<IClickableCodeAnnotationLink> _allLinks = new System.Collections.Generic.List<IClickableCodeAnnotationLink>();

		public AnnotationLinkHandler(SemanticOutlineAnnotation parent, IAttachment outline)
		{
			_parent = parent;
			Outline = outline;
			// The annotation may be null, and every later use checks for that.
			Annotation = outline.CreateScopeItem(parent.OutlineNode);

			if (Annotation != null)
				Annotation.DescriptionChanged += Annotation_Updated;
			CreatePopupLinks();

			// The handler starts active only if the parent is already attached.
			SetActive(parent.IsAttached);
		}

		public void Dispose()
		{
			// Deactivates first, then unsubscribes, then disposes the annotation.
			SetActive(false);

			if (Annotation != null)
				Annotation.DescriptionChanged -= Annotation_Updated;

			(Annotation as IDisposable)?.Dispose();
		}

		/// <summary>
		/// Rebuilds this handler's links and clears the parent's cached Links.
		/// </summary>
		private void Annotation_Updated(ICodeAnnotation sender, AnnotationContent2 content)
		{
			CreatePopupLinks();
			_parent.UpdateLinks();
		}

		private void CreatePopupLinks()
		{
			_allLinks.Clear();
			_keyboardHighlight = null;

			if (Annotation?.Description is AnnotationContent2.NamedCommand2 command)
			{
				// The glyph element is null when the command has the default glyph.
				_allLinks.Add(new CodeAnnotationLinks.CallbackLink(KeyboardToggleNote, new IUniversalCodeAnnotationElement[] { command.Glyph == default(CommonVectorGlyph) ? null : new GlyphAnnotationElement(command.Glyph), new TextAnnotationElement(command.Description) }));
			}
			else if (Annotation?.Description is AnnotationContent2.IContextSource contextSource)
			{
				var desc = new CodeAnnotationLinks.ContextMenuItems(contextSource, Annotation.HandleClick);
				_allLinks.AddRange(desc.Items);
			}

			// Appends a separator and a context-window link, which ShowPopup prefers for
			// HighlightCode.
			if (Annotation?.HasHighlight ?? false)
			{
				_allLinks.Add(new CodeAnnotationLinks.SeparatorLink());
				_allLinks.Add(_keyboardHighlight = new CodeAnnotationLinks.ContextWindowLink(Annotation));
			}
		}

		public IEnumerable<IClickableCodeAnnotationLink> GetLinks() => _allLinks;

		/// <summary>
		/// The handler is assigned as the annotation's Task only while it is visible.
		/// </summary>
		public void SetActive(bool visible)
		{
			if (Annotation != null)
				Annotation.Task = visible ? this : null;
		}

		public void ShowPopup(ActivationKind action, ItemsEventArgs previewObject)
		{
			IClickableCodeAnnotationLink link = _allLinks?.FirstOrDefault();
			if (action == ActivationKind.HighlightCode && _keyboardHighlight != null)
				link = _keyboardHighlight;
			// Without a host the popup request is dropped.
			_parent.Host?.ShowPopup(link, previewObject);
		}

		private void KeyboardToggleNote(PortableKeyModifiers modifiers)
		{
			Annotation.HandleClick(ActivationKind.ToggleNote, modifiers);
		}
	}
}
