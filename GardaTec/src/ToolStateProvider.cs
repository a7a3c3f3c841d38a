/*
 * Plain data holders: a request to open a document with a title and temporary flag, a titled menu
 * entry with priority, and an empty context type.
 */
using DravidorDevTools.Documents;

public struct DocumentOpenRequest
{
  public readonly DocumentPath path;
  public readonly string title;
  public readonly bool isTemporary;
  /// <summary>
  /// Null after construction, and settable only from within the same assembly.
  /// </summary>
  public MenuEntry Details { internal set; [FeatureFlag] get; }
  public DocumentOpenRequest(DocumentPath path, string title, bool isTemporary = false)
  {
    this.path = path;
    this.title = title;
    this.isTemporary = isTemporary;
    Details = null;
  }
}

public class MenuEntry
{
  public readonly string title;
  public readonly string description;
  public readonly int priority;

  public MenuEntry(string title, string description, int priority)
  {
    this.title = title;
    this.description = description;
    this.priority = priority;
  }
}

public class EmptyContext
{
}
