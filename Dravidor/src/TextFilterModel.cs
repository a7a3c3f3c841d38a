using System;
using Dravidor.Core.Tools;

/// <summary>
/// Text filter that can be bound; it refilters on every assignment, even when the value is
/// unchanged.
/// </summary>
public class TextFilterModel : NotifyPropertyChangedImpl, IItemFilter
{
    private string _Text;

    public string Text
    {
        get => _Text;
        set
        {
            _Text = value;
            OnPropertyChanged(nameof(Text));
            RefilteringRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool MatchesItem(object item)
    {
        var pattern = Text;
        if (string.IsNullOrEmpty(pattern))
            return true;
        if (item == null)
            return false;
        // Matching is an ordinal, case-insensitive substring test on ToString.
        return item.ToString()?.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public void Reset()
    {
        // Clearing the text makes it match everything and raises a refilter.
        Text = null;
    }

    public bool MatchesAll => string.IsNullOrEmpty(Text);
    public event EventHandler RefilteringRequested;
}
