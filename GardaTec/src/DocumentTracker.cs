/*
 * Event argument types: a document change carrying a path, a kind and an optional container, with
 * writable Location and Presenter, plus two argument classes that carry no data.
 */
using System;
using DravidorDevTools.Documents;

public class DocumentChangedEventArgs2 : EventArgs
{
	public DocumentPath Location;
	public readonly IDocumentContainer Options;
	public readonly DocumentKind Kind;

	public IDockableDocumentView Presenter { get; set; }

	public DocumentChangedEventArgs2(DocumentPath location, DocumentKind kind, IDocumentContainer options = null)
	{
		Location = location;
		Kind = kind;
		Options = options;
	}
}

public abstract class NotificationArgsBase : EventArgs
{
	public class DefaultNotificationArgs : NotificationArgsBase
	{
	}
}

public class EmptyEventArgs : EventArgs
{
}
