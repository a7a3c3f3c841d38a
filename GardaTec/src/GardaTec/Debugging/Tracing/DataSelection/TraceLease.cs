using Dravidor.Core.Tools;


/// <summary>
/// What a tracepoint can record: the values in scope where it is (ITracedDataSource is this name).
/// </summary>
public interface ITraceableModel
{
	/// <summary>The name of the place the data is taken at (the function, the file and line).</summary>
	string Location { get; }
}

/// <summary>
/// A value that a tracepoint can record, as a node of the data selection tree: its children are
/// its fields. IsSelected tells whether the tracepoint records it (ITracedDataSelectionHost is
/// this name).
/// </summary>
public abstract class TraceLease : TreeNodeBase<TraceLease>
{
	bool _IsSelected;

	protected TraceLease(string name) : base(name)
	{
	}

	public bool IsSelected
	{
		get => _IsSelected;
		set
		{
			if (_IsSelected == value)
				return;
			_IsSelected = value;
			OnPropertyChanged(nameof(IsSelected));
		}
	}
}
