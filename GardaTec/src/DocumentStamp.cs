/*
 * Pairs a document path with its last write time, both fixed at construction.
 */
using System;
using DravidorDevTools.Documents;

public class DocumentStamp
{
	public DocumentPath Path { get; }
	public DateTime LastWriteTime { get; }

	public DocumentStamp(DocumentPath path, DateTime lastWriteTime)
	{
		Path = path;
		LastWriteTime = lastWriteTime;
	}
}
