/*
 * Splits a trace's events into scopes that start at serial numbers, and tracks a chosen scope and
 * severity level. A change to either selection raises SelectionChanged. The controller always
 * starts with one scope at serial 0, and each scope ends where the next one begins. It also builds
 * a short event-count summary. Severity levels run from 1 to 7 with fixed labels and compare by
 * number.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

public class ScopeController : NotifyPropertyChangedImpl
{
    readonly TraceViewModel _Owner;
    readonly List<Scope> _Scopes;
    public Scope[] Scopes => _Scopes.ToArray();
    Scope _SelectedScope;
    public Scope SelectedScope
    {
        get => _SelectedScope;
        set
        {
            if(_SelectedScope == value)
                return;
            _SelectedScope = value;
            OnPropertyChanged(nameof(SelectedScope));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler SelectionChanged;

    public TraceSeverity[] SuggestedLevels => _SuggestedLevels;

    /// <summary>
    /// Holds one entry for each level from 1 to MaxLevel.
    /// </summary>
    readonly TraceSeverity[] _SuggestedLevels = Enumerable.Range(1, TraceSeverity.MaxLevel).Select(l => new TraceSeverity(l)).ToArray();

    public ScopeController(TraceViewModel owner)
    {
        _Scopes = new List<Scope>();
        _Owner = owner;
        // The initial scope starts at 0 and is shown as "All Events".
        _Scopes.Add(new Scope(0));
        _SelectedScope = _Scopes[0];
    }

    TraceSeverity _SelectedLevel;
    /// <summary>
    /// The level stays null until it is set. Reset sets it to the first suggested level, which is
    /// level 1.
    /// </summary>
    public TraceSeverity SelectedLevel
    {
        get => _SelectedLevel;
        set
        {
            if(_SelectedLevel == value)
                return;
            _SelectedLevel = value;
            OnPropertyChanged(nameof(SelectedLevel));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public void AddScope()
    {
        // A new scope starts one past the newest loaded event's serial, so a last serial of 41
        // gives a scope from 42, and with no events it starts at 0. The new scope is selected at
        // once.
        var newScope = new Scope((_Owner.TraceEvents?.Events?.LastOrDefault()?.SerialNumber ?? -1) + 1);
        _Scopes.Add(newScope);
        SelectedScope = newScope;
        OnPropertyChanged(nameof(Scopes));
    }
    public void Reset()
    {
        // The list goes back to a single scope at 0, and the selection is reset to it.
        _Scopes.Clear();
        _Scopes.Add(new Scope(0));
        OnPropertyChanged(nameof(Scopes));
        SelectedScope = _Scopes[0];
        SelectedLevel = SuggestedLevels.FirstOrDefault();
    }
    string _FilterSummary;
    public string FilterSummary
    {
        get => _FilterSummary;
        private set { _FilterSummary = value; OnPropertyChanged(nameof(FilterSummary)); }
    }
    public void UpdateFilterSummary(int collectionEventsCount, int totalEventsCount, bool incomplete)
    {
        // An incomplete load adds one to the total. Example: 10 of 10 events, incomplete, gives
        // "10/11 events". Any scope starting after serial 0 gives "Last" plus the count instead.
        if(incomplete)
            totalEventsCount++;
        string eventCount = Pluralizer.Pluralize(collectionEventsCount, "event", Pluralizer.CountFormat.Default);
        if(_SelectedScope?.startSerial > 0)
            FilterSummary = "Last " + eventCount;
        else if(collectionEventsCount < totalEventsCount)
            FilterSummary = string.Format("{0}/{1} events", collectionEventsCount, totalEventsCount);
        else
            FilterSummary = eventCount;
    }

    public class Scope
    {
        public int startSerial;
        public Scope(int skipCount)
        {
            startSerial = skipCount;
        }
        /// <summary>
        /// Membership is the half-open range from startSerial up to, but not including, the next
        /// scope's start. A null next scope leaves the range open-ended.
        /// </summary>
        public bool ContainsEvent(ITraceEvent e, Scope nextScope)
        {
            if(e == null)
                return false;
            if(e.SerialNumber < startSerial)
                return false;
            if(nextScope != null && e.SerialNumber >= nextScope.startSerial)
                return false;
            return true;
        }
        public override string ToString()
        {
            if(startSerial <= 0)
                return "All Events";
            else
                return string.Format("Events after #{0}", startSerial);
        }
    }
}

public class TraceSeverity
{
    public const int MaxLevel = 7;
    public readonly int Number;
    public readonly string Label;

    /// <summary>
    /// Numbers 1 to 7 get named labels, and any other number gets "Level n".
    /// </summary>
    public TraceSeverity(int max)
    {
        Number = max;
        switch(max)
        {
            case 1: Label = "Lowest"; break;
            case 2: Label = "Low"; break;
            case 3: Label = "Medium"; break;
            case 4: Label = "High"; break;
            case 5: Label = "Warning"; break;
            case 6: Label = "Error"; break;
            case 7: Label = "Critical"; break;
            default: Label = string.Format("Level {0}", max); break;
        }
    }

    public override string ToString()
    {
        return string.Format("{0} - {1}", Number, Label);
    }
    /// <summary>
    /// Equality uses only the number, and the hash code matches it.
    /// </summary>
    public override bool Equals(object obj)
    {
        TraceSeverity o = obj as TraceSeverity;
        return o != null && o.Number == Number;
    }
    public override int GetHashCode()
    {
        return Number;
    }
}
