using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

/// <summary>
/// The sources of build messages that the output and error windows can show (the build, the quick
/// check, build commands, terminals), and the one selected. A source added with select shows at
/// once; removing the selected source selects the first one left.
/// </summary>
public class BuildMessageCollection : NotifyPropertyChangedImpl
{
	readonly List<PresentableBuildMessagesSource> _Sources = new List<PresentableBuildMessagesSource>();
	PresentableBuildMessagesSource _SelectedMessageSource;

	public BuildMessageCollection(PresentableBuildMessagesSource[] sources)
	{
		_Sources.AddRange(sources ?? Array.Empty<PresentableBuildMessagesSource>());
		_SelectedMessageSource = _Sources.Count > 0 ? _Sources[0] : null;
	}

	public event EventHandler SelectedMessageSourceChanged;

	public PresentableBuildMessagesSource SelectedMessageSource
	{
		get => _SelectedMessageSource;
		set
		{
			if (_SelectedMessageSource == value)
				return;
			_SelectedMessageSource = value;
			OnPropertyChanged(nameof(SelectedMessageSource));
			OnPropertyChanged(nameof(SelectedLogSource));
			SelectedMessageSourceChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>The selected source, through which the windows navigate to a message.</summary>
	public PresentableBuildMessagesSource SelectedLogSource => _SelectedMessageSource;

	public PresentableBuildMessagesSource[] GetSources()
	{
		lock (_Sources)
			return _Sources.ToArray();
	}

	/// <summary>
	/// Adds a source; disposing the returned handle removes it again.
	/// </summary>
	public IDisposable AddSource(PresentableBuildMessagesSource source, bool select)
	{
		lock (_Sources)
			_Sources.Add(source);
		if (select)
			SelectedMessageSource = source;
		return new DisposeHelper(() => RemoveSource(source));
	}

	public void RemoveSource(PresentableBuildMessagesSource source)
	{
		bool removed;
		PresentableBuildMessagesSource first;
		lock (_Sources)
		{
			removed = _Sources.Remove(source);
			first = _Sources.Count > 0 ? _Sources[0] : null;
		}
		if (!removed)
			return;
		if (_SelectedMessageSource == source)
			SelectedMessageSource = first;
	}
}
