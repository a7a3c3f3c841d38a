/// <summary>A tree node that shows a check box; the tree lets the user tick several nodes at once.</summary>
public interface ICheckableNode
{
}

/// <summary>A tree node whose text the tree's Copy command puts on the clipboard.</summary>
public interface ICopyableNode
{
}
