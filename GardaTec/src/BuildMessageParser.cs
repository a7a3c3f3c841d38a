/*
 * Builds a parser for build-output lines from a sheet of regular-expression rules. CreateParser
 * walks the main sheet and any auxiliary sheets. Each enabled build-message rule becomes a
 * single-line parser, and each enabled fixed rule set that has all four multi-line roles becomes a
 * multi-line parser. All of them are wrapped in a composite that hands a line to the first parser
 * that accepts it. The accepting parser returns a matcher, which is fed lines through Process and
 * yields a record through Finish. Each rule's mappings choose which capture groups supply path,
 * line, column, type, ID and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.RegularExpressions;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.BuildLog;
using Path = System.IO.Path;
using File = System.IO.File;
using Dravidor.Core.Tools;

/// <summary>
/// Loads the build-message rule sheet from the data directory and turns its enabled rules into a
/// composite line parser. If the file is missing or fails to load, the sheet stays null and
/// only auxiliary sheets contribute rules.
/// </summary>
public class BuildMessageParser
{
    const string FileName = "BuildMessageRegexes.xml";
    /// <summary>
    /// Only rules carrying this schema ID become single-line parsers; other standalone rules are
    /// skipped.
    /// </summary>
    const string BuildMessageSchemaID = "BuildMessage";
    /// <summary>
    /// Set before the existence check, so SaveSheet still has a target when the file was absent.
    /// </summary>
    string _Path;
    RegularExpressionSheet _Sheet;
    /// <summary>
    /// Receives one line for each rule whose single-line parser fails to build.
    /// </summary>
    readonly ChangeListener<DefaultKind> _Logger;

    public BuildMessageParser(string dataDirectory, ChangeListener<DefaultKind> logger)
    {
        _Logger = logger;
        // Any failure, whether combining the path or deserialising the file, leaves _Sheet null,
        // and CreateParser then draws only on the auxiliary sheets.
        try
        {
            var path = Path.Combine(dataDirectory, FileName);
            _Path = path;
            if(File.Exists(path))
            {
                var sheet = ConfigSerializer.Load<RegularExpressionSheet>(path, Array.Empty<Type>());
                _Path = path;
                _Sheet = sheet;
            }
        }
        catch
        {
            //Ignore errors
        }
    }

    /// <summary>
    /// Null when the file was missing or failed to load and nothing has been saved since.
    /// </summary>
    public RegularExpressionSheet GetSheet() => _Sheet;
    /// <summary>
    /// Writes to the rule file path in the data directory captured at construction, creating the
    /// file if it did not exist then.
    /// </summary>
    public void SaveSheet(RegularExpressionSheet value)
    {
        // Replaces the in-memory sheet before the write, so it is kept even if the save throws;
        // parsers already returned by CreateParser are not rebuilt.
        _Sheet = value;
        ConfigSerializer.Save(_Sheet, _Path, Array.Empty<Type>());
    }

    /// <summary>
    /// Returns null when the index is 0 or out of range. Index 0 is the whole match, and it is also
    /// the default for any field a rule leaves unmapped, so unmapped fields come back null rather
    /// than as the full line. Otherwise the capture is trimmed of whitespace.
    /// </summary>
    static string GetGroupValue(Match match, int groupIndex)
    {
        if (groupIndex <= 0 || groupIndex >= match.Groups.Count)
            return null;
        return match.Groups[groupIndex].Value.Trim();
    }

    /// <summary>
    /// Strips spaces, commas, colons and parentheses from both ends before parsing, so a capture of
    /// "(42," gives 42; an unmapped group or non-numeric text gives null.
    /// </summary>
    static int? ParseInt(Match match, int groupIndex)
    {
        string val = GetGroupValue(match, groupIndex)?.Trim(' ', ',', ':', '(', ')');
        if (Int32.TryParse(val, out var result))
            return result;
        return null;
    }

    /// <summary>
    /// Appends parsers to list in sheet order, recursing into rule groups at any depth; path only
    /// labels log lines. A rule that throws while its parser is built is logged and skipped, so one
    /// bad rule does not stop the rest from loading.
    /// </summary>
    void InitializeRulesFromSheetItems(List<MessageParser> list, RegularExpressionSheet.Item[] items, ChangeListener<DefaultKind> logger, string path)
    {
        // A null item array is treated as empty.
        foreach(var item in items ?? Array.Empty<RegularExpressionSheet.Item>())
        {
            if(item is RegularExpressionSheet.Rule rule && rule.IsEnabled)
            {
                try
                {
                    // Enabled rules with any other schema ID are ignored here without logging.
                    if(rule.SchemaID == BuildMessageSchemaID)
                        list.Add(new SingleLineMessageParser(RegexRule<FullMessageGroups>.Create(rule, FullMessageGroups.FromRule(rule))));
                }
                catch(Exception ex)
                {
                    logger.Log(DefaultKind.Default, "failed to load " + rule.Name + " from " + path + ": " + ex.Message);
                }
            }
            else if(item is RegularExpressionSheet.RuleGroup group)
                InitializeRulesFromSheetItems(list, group.Children, logger, path);
            else if(item is RegularExpressionSheet.FixedRuleSet set && set.IsEnabled)
            {
                RegularExpressionSheet.Rule 
                    startRule = null, 
                    endRule = null, 
                    primaryRule = null, 
                    secondaryRule = null;
                // Each role is filled by the last rule in the set carrying that schema ID; rules
                // with other IDs are ignored.
                foreach(var rr in set.Rules ?? Array.Empty<RegularExpressionSheet.Rule>())
                    switch(rr.SchemaID)
                    {
                        case "MultiLineMessage.Start":
                            startRule = rr;
                            break;
                        case "MultiLineMessage.End":
                            endRule = rr;
                            break;
                        case "MultiLineMessage.PrimaryMessage":
                            primaryRule = rr;
                            break;
                        case "MultiLineMessage.LocationLine":
                            secondaryRule = rr;
                            break;
                    }
                        
                // A set missing any role adds nothing and logs nothing; an exception from the
                // multi-line parser's constructor is not caught here and reaches the CreateParser
                // caller.
                if (startRule != null && endRule != null && primaryRule != null && secondaryRule != null)
                    list.Add(new MultiLineMessageParser(startRule, endRule, primaryRule, secondaryRule));
            }
        }
    }

    /// <summary>
    /// Builds a new parser on every call. Main-sheet rules come first, then each auxiliary sheet's
    /// in the set's enumeration order. Because the composite stops at the first match, earlier
    /// rules win when several match a line. Auxiliary failures are logged with no path.
    /// </summary>
    public MessageParser CreateParser(HashSet<RegularExpressionSheet> auxSheets)
    {
        var list = new List<MessageParser>();
        
        InitializeRulesFromSheetItems(list, _Sheet?.Items, _Logger, _Path);

        foreach(var x in auxSheets.EnsureNotNull())
            InitializeRulesFromSheetItems(list, x.Items, _Logger, null);

        return new CompositeParser(list.ToArray());
    }

    /// <summary>
    /// Pairs a rule's compiled regex and trigger text with a group mapping of type T1.
    /// </summary>
    public struct RegexRule<T1>
    {
        public Regex Regex;
        public string TriggerChar, Triggers, RegularExpression;
        public T1 Data;

        public static RegexRule<T1> Create(RegularExpressionSheet.Rule rule, T1 data) => new RegexRule<T1> { Regex = rule.CreateRegex(), TriggerChar = rule.TriggerChar, Triggers = rule.Triggers, RegularExpression = rule.RegularExpression, Data = data };
    }

    /// <summary>
    /// Maps message fields to capture-group indexes for single-line rules. Fields a rule does not
    /// map keep 0, which GetGroupValue treats as absent; unknown field names are ignored, and a
    /// repeated field takes its last mapping.
    /// </summary>
    public struct FullMessageGroups
    {
        public int FilePathGroup, StartingLineGroup, EndingLineGroup, StartingColumnGroup, EndingColumnGroup, MessageTypeGroup, MessageIdGroup, MessageTextGroup, ProjectNameGroup;

        public static FullMessageGroups FromRule(RegularExpressionSheet.Rule rule)
        {
            var m = new FullMessageGroups();
            foreach(var map in rule.Mappings)
                switch(map.Field)
            {
                    case "FilePath":
                        m.FilePathGroup = map.GroupIndex;
                        break;
                    case "StartingLine":
                        m.StartingLineGroup = map.GroupIndex;
                        break;
                    case "EndingLine":
                        m.EndingLineGroup = map.GroupIndex;
                        break;
                    case "StartingColumn":
                        m.StartingColumnGroup = map.GroupIndex;
                        break;
                    case "EndingColumn":
                        m.EndingColumnGroup = map.GroupIndex;
                        break;
                    case "MessageType":
                        m.MessageTypeGroup = map.GroupIndex;
                        break;
                    case "MessageID":
                        m.MessageIdGroup = map.GroupIndex;
                        break;
                    case "MessageText":
                        m.MessageTextGroup = map.GroupIndex;
                        break;
                    case "ProjectName":
                        m.ProjectNameGroup = map.GroupIndex;
                        break;
            }

            return m;
        }
    }

    /// <summary>
    /// Type, ID and text only, used for the primary-message line of a multi-line message; unmapped
    /// fields stay 0 as in FullMessageGroups.
    /// </summary>
    public struct MessageGroups
    {
        public int MessageTypeGroup, MessageIdGroup, MessageTextGroup;

        public static MessageGroups FromRule(RegularExpressionSheet.Rule rule)
        {
            var m = new MessageGroups();
            foreach(var map in rule.Mappings)
            switch(map.Field)
            {
                    case "MessageType":
                        m.MessageTypeGroup = map.GroupIndex;
                        break;
                    case "MessageID":
                        m.MessageIdGroup = map.GroupIndex;
                        break;
                    case "MessageText":
                        m.MessageTextGroup = map.GroupIndex;
                        break;
            }

            return m;
        }
    }


    /// <summary>
    /// Location fields plus a symbol name, used for the location lines of a multi-line message;
    /// unmapped fields stay 0.
    /// </summary>
    public struct SymbolGroups
    {
        public int FilePathGroup, StartingLineGroup, EndingLineGroup, StartingColumnGroup, EndingColumnGroup, SymbolNameGroup;

        public static SymbolGroups FromRule(RegularExpressionSheet.Rule rule)
        {
            var m = new SymbolGroups();
            foreach(var map in rule.Mappings)
                switch(map.Field)
            {
                    case "FilePath":
                        m.FilePathGroup = map.GroupIndex;
                        break;
                    case "StartingLine":
                        m.StartingLineGroup = map.GroupIndex;
                        break;
                    case "EndingLine":
                        m.EndingLineGroup = map.GroupIndex;
                        break;
                    case "StartingColumn":
                        m.StartingColumnGroup = map.GroupIndex;
                        break;
                    case "EndingColumn":
                        m.EndingColumnGroup = map.GroupIndex;
                        break;
                    case "SymbolName":
                        m.SymbolNameGroup = map.GroupIndex;
                        break;
            }
            return m;
        }
    }

    /// <summary>
    /// Recognises a message spread over several lines. The start pattern opens it, location lines
    /// add source locations, a primary-message line supplies text and ID, and the end pattern flags
    /// the close.
    /// </summary>
    class MultiLineMessageParser : MessageParser
    {
        readonly RegularExpressionSheet.Rule _OptRuleStart, _OptRuleEnd;
        readonly RegexRule<MessageGroups> _SchemaPrimaryMessage;
        readonly RegexRule<SymbolGroups> _SchemaLocationLine;
        readonly Regex _OptRuleStartRegex, _OptRuleEndRegex;

        public MultiLineMessageParser(RegularExpressionSheet.Rule optRuleStart, RegularExpressionSheet.Rule optRuleEnd,
            RegularExpressionSheet.Rule optRuleMessage, RegularExpressionSheet.Rule optRuleLocationLine)
        {
            _OptRuleStart = optRuleStart;
            _OptRuleEnd = optRuleEnd;

            // Regexes are built once here, so a pattern that cannot be built throws from this
            // constructor.
            _OptRuleStartRegex = optRuleStart.CreateRegex();
            _OptRuleEndRegex = optRuleEnd.CreateRegex();
            _SchemaPrimaryMessage = RegexRule<MessageGroups>.Create(optRuleMessage, MessageGroups.FromRule(optRuleMessage));
            _SchemaLocationLine = RegexRule<SymbolGroups>.Create(optRuleLocationLine, SymbolGroups.FromRule(optRuleLocationLine));
        }

        public int Priority => 0;

        public LineMatch Match(string line, LineContext context)
        {
            // Declines every line if any role's rule or regex is missing.
            if(_OptRuleStart == null || _OptRuleEnd == null || _SchemaPrimaryMessage.Regex == null || _SchemaLocationLine.Regex == null)
                return null;

            // Only the start pattern opens a session, and each match gets a fresh matcher, so
            // collected state belongs to one message.
            if(_OptRuleStartRegex.IsMatch(line))
                return new MultiLineMessageMatcher(this, line, context);
            else return null;
                
        }

        class MultiLineMessageMatcher : LineMatch
        {
            readonly MultiLineMessageParser _Rule;
            readonly string _FirstLine;

            readonly LineContext _Context;

            BuildMessageRecord _Message;
            bool _HaveSeenFirstLine;
            List<SourceLocation> _Locations = new List<SourceLocation>();

            public MultiLineMessageMatcher(MultiLineMessageParser rule, string line, LineContext context)
            {
                _Rule = rule;
                _FirstLine = line;
                _Context = context;
                _Message = new BuildMessageRecord();
                _HaveSeenFirstLine = false;
                _Locations = new List<SourceLocation>();

            }

            /// <summary>
            /// The last collected location becomes the primary one and the earlier ones the
            /// secondary list. Locations A, B, C give PrimaryLocation C and Locations [A, B]; with
            /// none, both are left unset. hasAdditionalContent is not read.
            /// </summary>
            public BuildMessageRecord Finish(bool hasAdditionalContent) {
                var count = _Locations.Count;
                if(count > 0) {
                    var mostRecentLocation = _Locations[count - 1];
                    _Message.Locations = _Locations.Slice(0, _Locations.Count -1).ToArray();
                    _Message.PrimaryLocation = mostRecentLocation; 
                }
                return _Message;
            }

            public DecodeLocationStatus Process(string line, ref MatchValidationCache cache, DecodeLocationValidator validator, ref LineParseState state, out BuildMessage result, out int consumedFollowupLines)
            {
                consumedFollowupLines = 0;
                result = default;
                // The first call handles the line that matched the start pattern and only marks it
                // seen. Every later call tries the location, end and primary-message patterns
                // independently, so one line may both add a location and set the text.
                if(_HaveSeenFirstLine) {

                    var locationMatch = _Rule._SchemaLocationLine.Regex.Match(line);
                    if(locationMatch.Success) {
                        var locationGroups = _Rule._SchemaLocationLine.Data;
                        var filePath = GetGroupValue(locationMatch, locationGroups.FilePathGroup);
                        // Missing or non-numeric line and column become 0, then -1 after the shift
                        // from 1-based to 0-based; "12" becomes 11.
                        var startingLine = ParseInt(locationMatch, locationGroups.StartingLineGroup).GetValueOrDefault();
                        var startingColumn = ParseInt(locationMatch, locationGroups.StartingColumnGroup).GetValueOrDefault();
                        _Locations.Add(new SourceLocation(new DocumentPath(filePath, null, null), filePath, startingLine - 1, startingColumn - 1));
                        var group = locationMatch.Groups[locationGroups.FilePathGroup];
                        // Each location line is reported as a Message-severity entry pointing at
                        // the location just added; other lines leave result at its default.
                        result = new BuildMessage(line, BuildMessageSeverity.Message, _Locations.Last());
                        if(!string.IsNullOrEmpty(filePath)) {
                            // Index and length of the file-path capture within this line.
                            result.IndexOfLocationInSource = group.Index;
                            result.LengthOfLocationInSource = group.Length;
                        }
                    }

                    // MatchedFully is returned for every later line whether or not any pattern
                    // hit; the end flag is added only when the end pattern matches.
                    var status = DecodeLocationStatus.MatchedFully;
                    if(_Rule._OptRuleEndRegex.Match(line).Success)
                        status |= DecodeLocationStatus.MatchedEndMessagePattern;

                    var m = _Rule._SchemaPrimaryMessage.Regex.Match(line);
                    if(m.Success) {
                        var schema = _Rule._SchemaPrimaryMessage.Data;
                        // A later primary-message match overwrites the text and ID from an earlier
                        // one.
                        _Message.Text = GetGroupValue(m, schema.MessageTextGroup);
                        _Message.ID = GetGroupValue(m, schema.MessageIdGroup);
                    }
                    return status;
                }
                _HaveSeenFirstLine = true;
                return DecodeLocationStatus.MatchedFully;
            }
        }
    }

    /// <summary>
    /// Handles messages that fit on one line, reading every field from a single match of the rule's
    /// regex.
    /// </summary>
    class SingleLineMessageParser : MessageParser
    {
        RegexRule<FullMessageGroups> _Schema;

        public int Priority => 0;

        public SingleLineMessageParser(RegexRule<FullMessageGroups> schema){ _Schema = schema;}

        public LineMatch Match(string line, LineContext context)
        {
            if(_Schema.Regex == null)
                return null;
            
            // The regex runs once here, and the resulting Match is kept for Process and Finish.
            var match = _Schema.Regex.Match(line);
            if(!match.Success)
                return null;
            return new SingleLineMessageMatcher(this, line, context, match);
        }

        class SingleLineMessageMatcher : LineMatch
        {
            SingleLineMessageParser _Rule;
            string _FirstLine;
            LineContext _Context;
            SourceLocation _Location;
            readonly Match _FirstMatch;

            public SingleLineMessageMatcher(SingleLineMessageParser rule, string line, LineContext context, Match firstMatch)
            {
                _Rule = rule;
                _FirstLine = line;
                _Context = context;
                _FirstMatch = firstMatch;
            }

            public BuildMessageRecord Finish(bool hasAdditionalContent) => new BuildMessageRecord {
                PrimaryLocation = _Location,
                Text = GetGroupValue(_FirstMatch, _Rule._Schema.Data.MessageTextGroup),
                ID = GetGroupValue(_FirstMatch, _Rule._Schema.Data.MessageIdGroup),
                Type = GetMessageType()
            };


            public DecodeLocationStatus Process(string line, ref MatchValidationCache cache, DecodeLocationValidator validator, ref LineParseState state, out BuildMessage result, out int consumedFollowupLines)
            {
                consumedFollowupLines = 0;
                // Only the exact line that was matched is accepted (compared by value); any other
                // line gets NoMatch, so this matcher never takes follow-up lines.
                if(line != _FirstLine)
                {
                    result = default;
                    return DecodeLocationStatus.NoMatch;
                }

                var schema = _Rule._Schema.Data;
                var project = GetGroupValue(_FirstMatch, schema.ProjectNameGroup);
                var filePath = GetGroupValue(_FirstMatch, schema.FilePathGroup);
                // A relative file path is joined to the directory of the project name when that
                // name is an absolute path; project /src/app/app.proj with path main.c gives
                // main.c under /src/app.
                if(!NameSanitizer.IsAbsolutePath(filePath) && !string.IsNullOrEmpty(project) && NameSanitizer.IsAbsolutePath(project))
                    filePath = NameSanitizer.JoinPaths(FileNameHelper.GetDirectoryName(project), filePath, PathSemanticsFlags.DefaultForPathArguments);

                // The validator's resolution is used only when valid; otherwise the location keeps
                // an unresolved path made from the text.
                var resolvedPath = validator == null ? default(DocumentPath) : validator.Resolve(filePath);
                if(!resolvedPath.IsValid)
                    resolvedPath =  new DocumentPath(filePath, null, null);


                // Shifted from 1-based to 0-based; a missing value becomes -1.
                var startingLine = ParseInt(_FirstMatch, schema.StartingLineGroup).GetValueOrDefault() - 1;
                var startingColumn = ParseInt(_FirstMatch, schema.StartingColumnGroup).GetValueOrDefault() - 1;
                
                _Location = new SourceLocation(resolvedPath, filePath, startingLine, startingColumn);

                result = new BuildMessage(line, GetSeverity(), _Location);
                var parsedLocation = _Location.ParsedLocation;
                // Records where the file-path capture sits in the line, but only when the location
                // has parsed text.
                if(!string.IsNullOrEmpty(parsedLocation))
                {
                    var group = _FirstMatch.Groups[schema.FilePathGroup];
                    result.IndexOfLocationInSource = group.Index;
                    result.LengthOfLocationInSource = group.Length;
                }

                // A single line both begins and ends its message, so all three flags are set.
                return DecodeLocationStatus.MatchedFully | DecodeLocationStatus.MatchedEndMessagePattern | DecodeLocationStatus.MatchedBeginMessagePattern;
            }

            /// <summary>
            /// Maps the parsed type onto a severity; any type outside the three listed gives Error.
            /// </summary>
            BuildMessageSeverity GetSeverity()
            {
                switch(GetMessageType())
                {
                    case ParsedBuildMessageType.Warning:
                        return BuildMessageSeverity.Warning;
                    case ParsedBuildMessageType.Error:
                        return BuildMessageSeverity.Error;
                    case ParsedBuildMessageType.Message:
                        return BuildMessageSeverity.Message;
                    default:
                        return BuildMessageSeverity.Error;
                }
            }

            /// <summary>
            /// Classifies by case-sensitive substring tests on the type capture. "fatal error" and
            /// "error" give Error, "warning" gives Warning, and anything else gives Message,
            /// including an unmapped group or "Warning" with a capital W.
            /// </summary>
            ParsedBuildMessageType GetMessageType()
            {
                string strMessageType = (GetGroupValue(_FirstMatch, _Rule._Schema.Data.MessageTypeGroup) ?? "");
                if(strMessageType.Contains("error") || strMessageType.Contains("fatal"))
                    return ParsedBuildMessageType.Error;
                else if(strMessageType.Contains("warning"))
                    return ParsedBuildMessageType.Warning;
                else
                    return ParsedBuildMessageType.Message;
            }

            
        }

    }

    class CompositeParser : MessageParser
    {
        /// <summary>
        /// Tried in array order, which is the order CreateParser collected the rules.
        /// </summary>
        MessageParser[] _Decoders;

        public int Priority => 1000;

        public CompositeParser(MessageParser[] decoders)
        {
            _Decoders = decoders;
        }
        /// <summary>
        /// Returns the first non-null matcher, or null when no decoder accepts the line; the inner
        /// parsers' Priority values are not consulted.
        /// </summary>
        public LineMatch Match(string line, LineContext context)
        {
            foreach(var decoder in _Decoders ?? Array.Empty<MessageParser>())
               {
                    var session = decoder.Match(line, context);
                    if(session != null)
                        return session;
                }
            return null;
        }
    }
}
