/*
 * Runs one symbol lookup requested by a tool call and turns the outcome into a structured text
 * report and a one-line status. The constructor converts the request's search type and one-based
 * line for the LocalSymbolSet base. FormatReport and ReportStatus then read the base's
 * description, groups, cases and locations. Status starts with the token as its text, and each
 * Report call replaces what follows " => ".
 */
using System;
using System.Linq;

using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using DravidorDevTools.Tools.CallableTools;

public class SymbolLookupCommand : LocalSymbolSet
{
    public SymbolLookupCommand(RawSymbolResolutionRequest request, DocumentPath document, ToolCallBase toolCall = null) : base(Parse(request.Type), request.Token, document, request.OneBasedLine - 1, request.Disambiguation)
    {
        this.Request = request;
        this.ToolCall = toolCall;
        // A null token gives an empty initial status text.
        Status = new StatusReporter(request.Token ?? "", null);
    }

    /// <summary>
    /// Maps the tool's type strings to search types. A null or unknown string falls back to
    /// DeclarationOnly.
    /// </summary>
    static SymbolSearchType Parse(string type)
    {
        switch (type)
        {
            case "decl_only": return SymbolSearchType.DeclarationOnly;
            case "funcbody": return SymbolSearchType.FunctionDefinition;
            case "refs": return SymbolSearchType.References;
            case "overrides": return SymbolSearchType.Overrides;
            case "child_types": return SymbolSearchType.ChildTypes;
            case "var_type": return SymbolSearchType.VariableType;
            default: return SymbolSearchType.DeclarationOnly;
        }

    }




    /// <summary>
    /// Builds one object holding either an "error" string or a "results" array of symbols with
    /// their file and line locations. Lines are shown one-based again.
    /// </summary>
    public string FormatReport(DocumentRegistry documents)
    {
        FrameTextBuilder yb = new FrameTextBuilder();
        using (var root = yb.BeginObject())
        {
            var res = Description;
            if(res == null)
                res = GetGroups().Select(d => d.Description).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // With no locations, groups flagged IncorrectLocation mark where the symbol was found
            // instead. They are listed as alternativeLocations under a warning, and res is cleared
            // so a results array is still written.
            if (!GetLocations().Any())
            {
                var suggestedAlternative = GetGroups().ArrayWhere(u => u.GetFlags().HasFlag(UsageTrackingID.Flags.IncorrectLocation));
                if (suggestedAlternative.Length != 0)
                {
                    root.SetValue("warning", res ?? "symbol not found at specified location");
                    res = null;
                    using (var subList = root.BeginArray("alternativeLocations", false))
                        foreach (var usage in suggestedAlternative)
                        {
                            using (var item = subList.BeginObject())
                            {
                                item.SetValue("file", documents.GetDisplayName(usage.Document));
                                item.SetValue("line", (long)(usage.Position.Line + 1));
                            }
                        }
                }
                else if (res == null)
                    res = "could not find any results";
            }
            else
                res = null;

            if (res != null)
                root.SetValue("error", res);
            else using (var resList = root.BeginArray("results", false))
            {
                foreach (var item in GetGroups())
                {
                    foreach (var sym in item.GetCases())
                    {
                        using (var resItem = resList.BeginObject())
                        {
                            if (sym.Name != null)
                                resItem.SetValue("symbol", sym.Name);
                            // Notes that the lookup moved from the requested place to where the
                            // group resolved, for example "a.cs:12 to b.cs:30".
                            if (item.GetFlags().HasFlag(UsageTrackingID.Flags.IncorrectLocation))
                                resItem.SetValue("warning", $"reference location corrected from {documents.GetDisplayName(Document)}:{Line + 1} to {documents.GetDisplayName(item.Document)}:{item.Position.Line + 1}");

                            using (var locations = resItem.BeginArray("locations", false))
                            {
                                foreach (var location in sym.GetResults())
                                {
                                    using (var locItem = locations.BeginObject())
                                    {
                                        locItem.SetValue("file", documents.GetDisplayName(location.Path));
                                        locItem.SetValue("line", (long)(location.Position.Line + 1));

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        return yb.GetText();
    }

    /// <summary>
    /// Sets the final status. One location gives a name for it, several give a count such as "3
    /// results", and none gives a warning with the description or a default text.
    /// </summary>
    public void ReportStatus()
    {
        var locs = GetLocations().ToList();
        if(locs.Count == 1)
        {
            var loc = locs[0];
            string res = null;

            // Takes the name of the first case whose results contain the single location. The
            // inner break only leaves the case loop, so the check below stops the group loop.
            foreach (var base1 in GetGroups())
            {
                foreach (var fragment in base1.GetCases())
                    if (fragment.GetResults().Contains(loc))
                    {
                        res = fragment.Name;
                        break;
                    }
                if (res != null)
                    break;
            }

            // Without a symbol name, the outline node the location was resolved to names it.
            if (res == null && loc.IsResolved())
            {
                var symid = loc.ToResolvedReference().GetNodeLookup();
                res = symid.ToString();
            }

            // The last fallback is the file name and one-based line, for example "Foo.cs:42".
            if (string.IsNullOrEmpty(res))
            {
                res = $"{loc.Path.FileName}:{loc.Position.Line + 1}";
            }
            Status.Report(res, StatusReportType.Success);
        }
        else if (locs.Count > 1)
            Status.Report($"{locs.Count} results", StatusReportType.Success);
        else
        {
            var str = Description;
            if(str == null)
                str = GetGroups().Select(r => r.Description).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            Status.Report(string.IsNullOrEmpty(str) ? "could not find any results" : str, StatusReportType.Warning);
        }
    }

    public readonly RawSymbolResolutionRequest Request;
    public readonly StatusReporter Status;
    public readonly ToolCallBase ToolCall;

    public record struct RawSymbolResolutionRequest(string Token, string File, int OneBasedLine, string Type, string Disambiguation);

    public class StatusReporter : NotifyPropertyChangedImpl, IStatusItem
    {
        /// <summary>
        /// Icon used when the constructor is given none.
        /// </summary>
        const GeneralizedSymbolType DefaultIcon = (GeneralizedSymbolType)15;

        /// <summary>
        /// Kept so every Report builds on the original text rather than on the previous report.
        /// </summary>
        private readonly string InitialText;
        private StatusReportType _iconType;
        private string _text;
        private readonly Enum _icon;

        public Enum Icon => _icon;

        /// <summary>
        /// The setters raise PropertyChanged so bound views refresh on each report.
        /// </summary>
        public StatusReportType StatusIcon { get => _iconType; private set { _iconType = value; OnPropertyChanged(nameof(StatusIcon)); } }
        public string Text
        {
            get => _text;
            private set { _text = value; OnPropertyChanged(nameof(Text)); }
        }

        public StatusReporter(string text, Enum icon = null)
        {
            InitialText = text;
            _text = text;
            _icon = icon ?? DefaultIcon;
            StatusIcon = StatusReportType.Normal;
        }


        public void Report(string newText, StatusReportType iconType)
        {
            // For example, initial text "Parse" and a report of "2 results" give "Parse => 2
            // results".
            Text = $"{InitialText} => {newText}";
            StatusIcon = iconType;
        }
    }
}
