/*
 * Event arguments tied to a CommandLineOptions source that collect message strings in the order
 * they are added; only the first is readable, and it is null when none were added.
 */
using System.Collections.Generic;
using System.Linq;

public class MessageEventArgs3 : System.EventArgs
{
    public readonly CommandLineOptions Source;
    List<string> _Reasons = new List<string>();
    public MessageEventArgs3(CommandLineOptions source)
    {
        Source = source;
    }
    public void AddMessage(string reason) => _Reasons.Add(reason);
    public string FirstMessage() => _Reasons.FirstOrDefault();
}
