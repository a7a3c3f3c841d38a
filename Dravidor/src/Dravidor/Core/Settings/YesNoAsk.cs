namespace Dravidor.Core.Settings
{
    /// <summary>
    /// A remembered answer to a yes/no question: ask each time, or always answer yes or no.
    /// </summary>
    public enum YesNoAsk
    {
        Ask,
        Yes,
        No,
    }
}
