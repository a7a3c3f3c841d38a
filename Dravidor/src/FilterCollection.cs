/*
 * Keeps a list of named, switchable filters over items of T1, each holding a T2 value shown as its
 * icon and a predicate. Matches is true when any enabled filter has no predicate or its predicate
 * accepts the item. With no enabled filters, nothing matches. Adding, clearing or switching a
 * filter raises Changed and refreshes Summary; switching goes through the owning collection, which
 * keeps the summary in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Specialized;

public class FilterCollection<T1, T2> : NotifyPropertyChangedImpl, ICategoryBasedFilterCollection
{
    List<FilterItem> Values = new List<FilterItem>();
    public FilterCollection(string wdu1 = "types")
    {
        typeName = wdu1;
    }
    void UpdateSummary()
    {
        Changed?.Invoke(this, EventArgs.Empty);
        // Changed fires before Summary is updated, so handlers that read Summary see the old text.
        // With three filters, one of them disabled, Summary reads "2/3 types" under the default
        // name.
        Summary = $"{Filters.Where(p => p.IsEnabled != false).Count()}/{Values.Count} {typeName}";
    }
    public ICategoryBasedFilter[] Filters => Values.ToArray();
    public string Summary { get => summary; 
        private set
        {
            summary = value;
            OnPropertyChanged(nameof(Summary));
        }
    }
    public virtual ICategoryBasedFilterCommand[] GlobalCommands => null;
    public void ClearFilters()
    {
        Values.Clear();
        OnPropertyChanged(nameof(Filters));
        UpdateSummary();
    }
    public void AddFilter(string qcu1, T2 value, Predicate<T1> shouldRemove)
    {
        Values.Add(new FilterItem(this, qcu1, value, shouldRemove));
        OnPropertyChanged(nameof(Filters));
        UpdateSummary();
    }
    public void AddFilter<T3>(string qcu1, T2 value, T3 context, Func<T1, T3, bool> predicate)
    {
        // The context is captured in a closure, so the stored matcher takes only the item.
        Values.Add(new FilterItem(this, qcu1, value, v => predicate(v, context)));
        OnPropertyChanged(nameof(Filters));
        UpdateSummary();
    }
    public bool Matches(T1 ctv1)
    {
        foreach (var i in Values)
            if (i.IsEnabled != false && (i.Matcher?.Invoke(ctv1) ?? true))
                return true;
        return false;
    }
    private class FilterItem : NotifyPropertyChangedImpl, ICategoryBasedFilter
    {
        public readonly Predicate<T1> Matcher;
        FilterCollection<T1,T2> owner;
        readonly string name;
        T2 value;
        /// <summary>
        /// Filters start enabled, so a newly added filter counts at once in Summary and in Matches.
        /// </summary>
        bool? isEnabled = true;
        readonly int indent;

        public FilterItem(FilterCollection<T1,T2> y5, string name, T2 value, Predicate<T1> predicate)
        {
            this.owner = y5; this.name = name; this.value = value; Matcher = predicate;
        }

        public string Name => name;
        public bool? IsEnabled { 
            get => isEnabled;
            set
            {
                // A null assignment is stored as false.
                SetEnabled(value ?? false, true);
            }
                
        }
        public object Icon => value;

        public int Indent => indent;

        public void SetEnabled(bool e, bool suppressEvents = false)
        {
            isEnabled = e;
                OnPropertyChanged(nameof(IsEnabled));
            owner.UpdateSummary();
        }
    }

    public event EventHandler Changed;
    readonly string typeName;
    string summary;
}
