using System;
using System.Linq;

using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using DravidorDevTools.Tools.CallableTools;

/// <summary>
/// A symbol lookup the model asked for. It formats results as structured text for the model and
/// reports a short status line to the editor.
/// </summary>
public class SymbolLookupCommand : LocalSymbolSet
{
    /// <summary>
    /// The request's line is one-based. Converting it here keeps every later Line + 1 in the
    /// reports consistent with what the model sent.
    /// </summary>
    public SymbolLookupCommand(RawSymbolResolutionRequest request, DocumentPath document, ToolCallBase toolCall = null) : base(Parse(request.Type), request.Token, document, request.OneBasedLine - 1, request.Disambiguation)
    {
        this.Request = request;
        this.ToolCall = toolCall;
        Status = new StatusReporter(request.Token ?? "", null);
    }

    /// <summary>
    /// Unknown or null type strings fall back to declaration-only search, not an error.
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
    /// Produces one of three outcomes: an error entry, a warning with alternativeLocations when
    /// nothing resolved but some results had a corrected location, or a results array.
    /// </summary>
    public string FormatReport(DocumentRegistry documents)
    {
        FrameTextBuilder yb = new FrameTextBuilder();
        using (var root = yb.Root())
        {
            // When the lookup gives no description, the first non-empty description from its
            // results is used instead.
            var res = DescriptionOrFoundLocation();
            if(res == null)
                res = GetSearchResults().EnsureNotNull().Select(d => d.DescriptionOrFoundLocation()).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (!GetResolvedLocations().Any())
            {
                var suggestedAlternative = GetSearchResults().ArrayWhere(u => u.GetFlags().HasFlag(UsageTrackingID.Flags.IncorrectLocation));
                if (suggestedAlternative.Length != 0)
                {
                    root.AddChild("warning", res ?? "symbol not found at specified location");
                    // Setting res to null makes the report fall through to the results array
                    // below, even though a warning was already added.
                    res = null;
                    using (var subList = root.EnterArray("alternativeLocations", false))
                        foreach (var usage in suggestedAlternative)
                        {
                            using (var item = subList.AddArrayItem())
                            {
                                item.AddChild("file", documents.GetDisplayName(usage.Document));
                                item.AddChild("line", (long)(usage.Position.Line + 1));
                            }
                        }
                }
                else if (res == null)
                    res = "could not find any results";
            }
            else
                res = null;

            if (res != null)
                root.AddChild("error", res);
            else using (var resList = root.EnterArray("results", false))
            {
                foreach (var item in GetSearchResults() ?? new SearchResult[0])
                {
                    foreach (var sym in item.GetSymbols() ?? new SymbolQuery[0])
                    {
                        using (var resItem = resList.AddArrayItem())
                        {
                            if (sym.Symbol != null)
                                resItem.AddChild("symbol", sym.Symbol);
                            // Tells the model its requested file and line were off, giving both
                            // positions one-based.
                            if (item.GetFlags().HasFlag(UsageTrackingID.Flags.IncorrectLocation))
                                resItem.AddChild("warning", $"reference location corrected from {documents.GetDisplayName(Document)}:{Line + 1} to {documents.GetDisplayName(item.Document)}:{item.Position.Line + 1}");

                            using (var locations = resItem.EnterArray("locations", false))
                            {
                                foreach (var location in sym.GetLocations() ?? new SourceLocation2[0])
                                {
                                    using (var locItem = locations.AddArrayItem())
                                    {
                                        locItem.AddChild("file", documents.GetDisplayName(location.Document));
                                        locItem.AddChild("line", (long)(location.Position.Line + 1));

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        return yb.ToText();
    }

    /// <summary>
    /// With one location, the status prefers the symbol name that owns it, then the declaration's
    /// reference, then file:line. With several, it shows a count. With none, it shows a warning.
    /// </summary>
    public void ReportStatus()
    {
        var locs = GetResolvedLocations().ToList();
        if(locs.Count == 1)
        {
            var loc = locs[0];
            string res = null;

            foreach (var base1 in GetSearchResults() ?? new SearchResult[0])
            {
                foreach (var fragment in base1.GetSymbols() ?? new SymbolQuery[0])
                    if (fragment.GetLocations().Contains(loc))
                    {
                        res = fragment.Symbol;
                        break;
                    }
                if (res != null)
                    break;
            }

            if (res == null && loc.IsDeclaration())
            {
                var symid = loc.GetReference();
                res = symid.ToString();
            }

            if (string.IsNullOrEmpty(res))
            {
                res = $"{loc.Document.FileName}:{loc.Position.Line + 1}";
            }
            Status.Report(res, StatusReportType.Success);
        }
        else if (locs.Count > 1)
            Status.Report($"{locs.Count} results", StatusReportType.Success);
        else
        {
            var str = DescriptionOrFoundLocation();
            if(str == null)
                str = GetSearchResults().Select(r => r.DescriptionOrFoundLocation()).FirstOrDefault(s => !string.IsNullOrEmpty(s));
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
        /// Icon used when the caller passes none.
        /// </summary>
        const GeneralizedSymbolType DefaultIcon = (GeneralizedSymbolType)15;

        private readonly string InitialText;
        private StatusReportType _iconType;
        private string _text;
        private readonly Enum _icon;

        public Enum Icon => _icon;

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
            // The initial text, the token, is kept so repeated reports replace the result part
            // rather than chaining arrows.
            Text = $"{InitialText} => {newText}";
            StatusIcon = iconType;
        }
    }
}
