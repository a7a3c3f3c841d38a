namespace Dravidor.GUI.Portable.Filters
{
    /// <summary>
    /// Indicates the reason why a filter suggestion was added to the suggestions list in a filtering collection.
    /// </summary>
    /// <remarks>This enumeration is typically used to distinguish whether a suggestion was added
    /// automatically when a text-changed timeout elapsed, or explicitly by the user pressing the RETURN key. It
    /// can be used for logging, analytics, or to customize suggestion handling based on user intent.</remarks>
    public enum SuggestionAddReason
    {
        /// <summary>
        /// The text-changed timeout has elapsed
        /// </summary>
        TimeThreshold,
        /// <summary>
        /// The user has pressed RETURN 
        /// </summary>
        ReturnPressed,
    }
}
