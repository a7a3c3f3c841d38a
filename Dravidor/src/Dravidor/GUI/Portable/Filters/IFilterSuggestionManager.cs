/*
 * Holds suggested filter strings with change notification. Each suggestion is added with a reason
 * and removed by its text.
 */
using System.ComponentModel;

namespace Dravidor.GUI.Portable.Filters
{
    public interface IFilterSuggestionManager : INotifyPropertyChanged
    {
        int AutoAddTimeout { get; }
        string[] SuggestedFilters { get; }
        void AddSuggestion(string text, SuggestionAddReason reason);
        void RemoveSuggestion(string suggestion);
    }
}
