using System;

/// <summary>An author of edits that groups them into one undo step (a replace-all, an edit of a text view, an undone prompt).</summary>
public interface IEditTransaction
{
}

/// <summary>Marks the author of the edits of one transaction of a text view.</summary>
public interface ITransactionTag
{
}
