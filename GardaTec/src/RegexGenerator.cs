/*
 * Drives a language model through chat exchanges to derive a regular expression that pulls schema
 * fields out of a set of text lines, parsing each reply and sending the errors back until a reply
 * passes or the retries run out. AnalyzeLines asks which substrings of each line belong to which
 * field and turns the JSON reply into ParsedLine records. BuildRegex passes those captures on and
 * accepts a CompiledPattern only when it reproduces every capture. UpdateRegex starts from an
 * existing rule and the lines it matches. All three share the filtered originalLines, whose
 * indices act as line numbers in captures and reports, and the chat client that Dispose releases.
 */
using Dravidor.Core.Tools;
using ObroVex.Engine;
using ObroVex.Interfaces;
using DravidorDevTools.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JSONObject = DravidorDevTools.FileFormats.JSONObject;
using JsonParser = DravidorDevTools.FileFormats.JsonParser;

class RegexGenerator : IDisposable
{
    /// <summary>
    /// One analyzed line: its text, plus the field values the model located in it, with their
    /// character offsets.
    /// </summary>
    public struct ParsedLine
    {
        /// <summary>
        /// Index into the filtered originalLines array, not into the caller's full input; error
        /// reports look the text up by this index.
        /// </summary>
        public int LineNumber;
        public string Text;
        /// <summary>
        /// Ordered left to right by the way ParseLineEntry searches for them; a later capture is
        /// searched for from the end of the one before it.
        /// </summary>
        public CapturedField[] Captures;
        public struct CapturedField
        {
            /// <summary>
            /// Character offsets into Text, with End exclusive, so End - Start equals Value.Length.
            /// </summary>
            public int Start, End;
            public string Value;
            /// <summary>
            /// The JSON key the model used for this value; it is not checked against the schema at
            /// this point.
            /// </summary>
            public string FieldName;
            public override string ToString() => Value;
        }
        /// <summary>
        /// Checks that the pattern reproduces every named, non-empty capture of this line, adding
        /// one error per mismatch to errors under LineNumber. Group i+1 of the match is compared
        /// with the field named at GroupFields[i].
        /// </summary>
        internal void Validate(CompiledPattern pattern, ErrorCollector errors)
        {
            Match match = pattern.Regex.Match(Text);
            // Even when the match fails, the method carries on: groups of a failed match have
            // empty values, so every expected field is also reported as missing.
            if (!match.Success)
                errors.AddError(LineNumber, "Regex did not match line");
            Dictionary<string, string> expectedValues = new Dictionary<string, string>();
            Dictionary<string, string> actualValues = new Dictionary<string, string>();
            // When two captures share a field name, the later one is the value expected.
            foreach (CapturedField item in Captures)
                if (!string.IsNullOrEmpty(item.FieldName) && !string.IsNullOrEmpty(item.Value))
                    expectedValues[item.FieldName] = item.Value;
            // A group with no field name, or one that captured nothing, contributes nothing. If
            // two groups map to the same field, the later non-empty one wins.
            for (int i = 0; i < pattern.GroupFields.Length; i++)
            {
                string key = pattern.GroupFields[i];
                string groupValue = match.Groups[i + 1].Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(groupValue))
                    actualValues[key] = groupValue;
            }
            foreach (KeyValuePair<string, string> expected in expectedValues)
            {
                string actual;
                // When the field has no group value, actual stays null and prints as empty. For
                // example, expected Level 'WARN' but captured 'WARN ' gives "Invalid value for
                // Level: expected 'WARN', got 'WARN '".
                if (!actualValues.TryGetValue(expected.Key, out actual) || actual != expected.Value)
                    errors.AddError(LineNumber, "Invalid value for " + expected.Key + ": expected '" + expected.Value + "', got '" + actual + "'");
            }
        }
    }
    private DravidorDevTools.RegularExpressions.RegularExpressionSchema schema;
    /// <summary>
    /// Input lines after filtering in the constructor; every line index in this class points into
    /// this array.
    /// </summary>
    private string[] originalLines;
    private AIEditingEngine engine;
    private readonly IChatCompletionClient chatClient;
    private readonly ObroVex.Engine.LanguageModelSetup modelSetup;
    private readonly string instructions;
    /// <summary>
    /// Caps the number of requests each of AnalyzeLines, BuildRegex and UpdateRegex may send; it is
    /// checked before each request, so a value of 0 throws before any request is made.
    /// </summary>
    public int MaxRetries;

    /// <summary>
    /// Gathers the problems found in one reply and turns them into the follow-up message for the
    /// model.
    /// </summary>
    internal class ErrorCollector
    {
        /// <summary>
        /// Key -1 holds global errors that belong to no line; other keys are indices into
        /// originalLines.
        /// </summary>
        private Dictionary<int, List<string>> errorsByLine = new Dictionary<int, List<string>>();
        public bool HasErrors => errorsByLine.Count > 0;
        /// <summary>
        /// Appends to the list that GetOrInsertNew returns for that index, so several messages can
        /// pile up under one line.
        /// </summary>
        public void AddError(int lineIndex, string message) => errorsByLine.GetOrInsertNew(lineIndex).Add(message);
        public void AddError(string message) => AddError(-1, message);
        public string BuildErrorReport(string[] lines)
        {
            // An empty collector means no json code block produced any error, which in the retry
            // loops happens only when the reply held no json block at all.
            if (errorsByLine.Count == 0)
                return "I could not parse any JSON from your reply. Please try again.";
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Your reply contains the following errors:");
            // Sorting by key puts the global -1 group first, then lines in input order.
            foreach (KeyValuePair<int, List<string>> item in errorsByLine.OrderBy((KeyValuePair<int, List<string>> entry) => entry.Key))
            {
                if (item.Key == -1)
                    stringBuilder.AppendLine("(global):");
                else
                    stringBuilder.AppendLine("Line text: " + lines.TryGet(item.Key));
                foreach (string message in item.Value)
                    stringBuilder.AppendLine(" * " + message);
                stringBuilder.AppendLine();
            }
            stringBuilder.AppendLine("Please adjust the reply accordingly.");
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// A regex proposed by the model, together with the schema field that each numbered capture
    /// group fills.
    /// </summary>
    public struct CompiledPattern
    {
        public string Pattern;
        public Regex Regex;
        /// <summary>
        /// GroupFields[i] names the field for group i+1. Entries are null for groups the JSON left
        /// unnamed.
        /// </summary>
        public string[] GroupFields;
        /// <summary>
        /// Reads a JSON object holding "regex" and "Group1".."GroupN" strings, for example
        /// {"regex":"(\\w+) (\\d+)","Group1":"Level","Group2":"Code"}. Any failure throws, and the
        /// retry loops turn the message into an error report.
        /// </summary>
        public static CompiledPattern Parse(string json, DravidorDevTools.RegularExpressions.RegularExpressionSchema regexSchema)
        {
            HashSet<string> knownFields = regexSchema.Fields.Select((DravidorDevTools.RegularExpressions.RegularExpressionSchema.Field field) => field.Name).ToHashSet();
            DravidorDevTools.FileFormats.JSONObject.Dictionary dictionary = JsonParser.Parse(json) as DravidorDevTools.FileFormats.JSONObject.Dictionary ?? throw new Exception("JSON object is not a dictionary");
            string value = (dictionary.TryLookupValue("regex") as JSONObject.String)?.Value ?? throw new Exception("Missing regex");
            // An invalid pattern makes the Regex constructor throw ArgumentException, which
            // reaches the caller like the other parse errors.
            Regex regex = new Regex(value);
            // GetGroupNumbers includes group 0, the whole match, so for "(\w+) (\d+)" it returns
            // {0,1,2}, and two field slots are made.
            string[] array = new string[regex.GetGroupNumbers().Length - 1];
            for (int i = 0; i < array.Length; i++)
            {
                DravidorDevTools.FileFormats.JSONObject.Dictionary definition = dictionary;
                int groupNumber = i + 1;
                string text = (definition.TryLookupValue("Group" + groupNumber.ToString()) as JSONObject.String)?.Value;
                // A missing or empty GroupN entry leaves its slot null, and Validate then ignores
                // that group.
                if (!string.IsNullOrEmpty(text))
                {
                    // Only names from the schema may be assigned; one unknown name rejects the
                    // whole pattern.
                    if (!knownFields.Contains(text))
                        throw new Exception("Unknown field: " + text);
                    array[i] = text;
                }
            }
            return new CompiledPattern
            {
                Pattern = value,
                GroupFields = array,
                Regex = regex
            };
        }
    }
    /// <summary>
    /// Creates its own chat client from the engine's Annotations service for the given setup; this
    /// object owns that client and releases it in Dispose.
    /// </summary>
    public RegexGenerator(DravidorDevTools.RegularExpressions.RegularExpressionSchema regexSchema, string[] lines, AIEditingEngine editingEngine, ObroVex.Engine.LanguageModelSetup setup, string extraInstructions)
    {
        MaxRetries = 5;
        schema = regexSchema;
        // Only lines for which IsNonTrivial returns true are kept, and all later indices refer to
        // this filtered list.
        originalLines = lines.Where((string line) => line.IsNonTrivial()).ToArray();
        engine = editingEngine;
        chatClient = editingEngine.Annotations.CreateService(setup);
        modelSetup = setup;
        instructions = extraInstructions;
    }
    /// <summary>
    /// Expects a JSON list of objects, each holding OriginalLineText plus one sub-object per field.
    /// Non-object items are skipped without an error.
    /// </summary>
    private ParsedLine[] ParseAnalysisReply(string json, ErrorCollector errors)
    {
        DravidorDevTools.FileFormats.JSONObject.List obj = JsonParser.Parse(json) as DravidorDevTools.FileFormats.JSONObject.List;
        if (obj == null)
            throw new Exception("JSON object is not a list");
        List<ParsedLine> list = new List<ParsedLine>();
        foreach (DravidorDevTools.FileFormats.JSONObject.Dictionary item in obj.Contents.OfType<DravidorDevTools.FileFormats.JSONObject.Dictionary>())
            try
            {
                // The model quotes the line rather than giving an index, so the text is mapped
                // back to a position in originalLines here.
                int lineIndex = FindLineIndex((item.TryLookupValue("OriginalLineText") as JSONObject.String)?.Value);
                list.Add(ParseLineEntry(lineIndex, item, errors));
            }
            catch (Exception ex)
            {
                // A failing entry becomes a global error, and the remaining entries are still
                // parsed so the report can list them all at once.
                errors.AddError(ex.Message);
            }
        return list.ToArray();
    }
    /// <summary>
    /// Builds a ParsedLine from one reply entry. Each value that is a JSON object is a field named
    /// by its key, and string members such as OriginalLineText are passed over.
    /// </summary>
    private ParsedLine ParseLineEntry(int lineIndex, DravidorDevTools.FileFormats.JSONObject.Dictionary entry, ErrorCollector errors)
    {
        string text = originalLines[lineIndex];
        List<ParsedLine.CapturedField> list = new List<ParsedLine.CapturedField>();
        foreach (KeyValuePair<string, DravidorDevTools.FileFormats.JSONObject> content in entry.Contents)
        {
            DravidorDevTools.FileFormats.JSONObject.Dictionary dictionary = content.Value as DravidorDevTools.FileFormats.JSONObject.Dictionary;
            if (dictionary != null)
            {
                string value = (dictionary.TryLookupValue("Value") as JSONObject.String)?.Value;
                // A non-string Value aborts the whole entry; the caller records the message as a
                // global error.
                if (value == null)
                    throw new Exception("The 'Value' field must be a JSON string");
                string fieldValue = value;
                // Missing or non-integer offsets become -1, which makes the substring check below
                // fail, so the value is then searched for instead.
                int start = (int)((dictionary.TryLookupValue("StartIndex") as JSONObject.Int)?.Value ?? (-1));
                int end = (int)((dictionary.TryLookupValue("EndIndex") as JSONObject.Int)?.Value ?? (-1));
                // End of the most recently accepted capture, or 0 when none exists yet, because
                // the default struct has End 0.
                int previousEnd = list.LastOrDefault().End;
                ParsedLine.CapturedField item = default(ParsedLine.CapturedField);
                // When the stated offsets reproduce the value exactly, they are trusted as given.
                if (Pluralizer.SafeSubstring(text, start, end - start) == fieldValue)
                {
                    // An overlap is reported, but the capture is still kept, so the rest of the
                    // line can be checked too.
                    if (start < previousEnd)
                        errors.AddError(lineIndex, "'" + fieldValue + "' overlaps one of the previous column values");
                    item = new ParsedLine.CapturedField
                    {
                        Value = fieldValue,
                        Start = start,
                        End = end
                    };
                }
                else
                {
                    // Falls back to the first occurrence at or after the previous capture's end.
                    // For example, in "ERR 42 disk" after "ERR" ending at 3, "42" is found at 4
                    // and gets Start 4, End 6.
                    previousEnd = list.LastOrDefault().End;
                    int found = text.IndexOf(fieldValue, previousEnd);
                    if (found < 0)
                    {
                        errors.AddError(lineIndex, $"'{fieldValue}' is not a part of '{text}' starting at offset {previousEnd}");
                        // A value that cannot be located is dropped, and the error alone stands
                        // for it.
                        continue;
                    }
                    item = new ParsedLine.CapturedField
                    {
                        Value = fieldValue,
                        Start = found,
                        End = found + fieldValue.Length
                    };
                }
                item.FieldName = content.Key;
                list.Add(item);
            }
        }
        return new ParsedLine
        {
            Text = text,
            Captures = list.ToArray(),
            LineNumber = lineIndex
        };
    }
    /// <summary>
    /// Lines are compared with surrounding whitespace trimmed, and the first equal line wins, so
    /// duplicate lines always resolve to the earlier index.
    /// </summary>
    private int FindLineIndex(string lineText)
    {
        for (int i = 0; i < originalLines.Length; i++)
            if (originalLines[i].Trim() == lineText.Trim())
                return i;
        throw new Exception("The '" + lineText + "' line does not match any of the original lines.");
    }
    /// <summary>
    /// Releases only the chat client made in the constructor; the editing engine passed in is left
    /// untouched.
    /// </summary>
    public void Dispose()
    {
        chatClient.Dispose();
    }
    /// <summary>
    /// Step one: asks the model to split each original line into schema fields, and retries with an
    /// error report until a json block parses without errors.
    /// </summary>
    public ParsedLine[] AnalyzeLines(TaskContext context)
    {
        string text = engine.ReadPromptTemplateText("Regex/Step1");
        // $$TEXTLINES$$ gets the filtered lines without numbers, and $$COLUMNS$$ gets one "Name:
        // Description" line per schema field.
        InsertTextLines(ref text, numbered: false);
        text = text.Replace("$$COLUMNS$$", string.Join("\n", schema.Fields.ArraySelect((DravidorDevTools.RegularExpressions.RegularExpressionSchema.Field field) => field.Name + ": " + field.Description)));
        if (instructions != null)
            text = text + "\n\n" + instructions;
        List<ChatMessageBase> messages = new List<ChatMessageBase>
        {
            new TextChatMessage
            {
                Origin = ChatMessageOrigin.User,
                Text = text
            }
        };
        // One request per pass; the conversation grows with each failed reply and its error
        // report, so the model sees its earlier attempts.
        int attempt = 0;
        while (true)
        {
            if (attempt >= MaxRetries)
                throw new Exception($"Failed to analyze the original lines after {MaxRetries} retries");
            // PendingError carries the status text for this request; from the second request on it
            // adds " (retry #N)", with N counting requests, so the first retry shows #2.
            ModelSetupSnapshot snapshot = new ModelSetupSnapshot(modelSetup)
            {
                PendingError = "Analyzing lines..."
            };
            if (attempt > 0)
                snapshot.PendingError += $" (retry #{attempt + 1})";
            IExchangeReader reader = chatClient.SendMessages(snapshot, messages.ToArray(), null);
            ErrorCollector errors = new ErrorCollector();
            // The reply is read through a debug session receiver; leaving the using block, even by
            // return, disposes it.
            using (IExchangeReceiver receiver = engine.DebugRequestHandler.StartSession("Analyze log", snapshot, messages.ToArray(), context, null, null))
            {
                ChatExchange exchange = reader.Read(receiver);
                // Only the first text message of the exchange is scanned. Code blocks are tried
                // from last to first, so the reply's final json block gets the first chance.
                foreach (ResponseBlock.CodeFenceBlock block in ResponseBlockParser.ParseBlocks(exchange.Messages.OfType<TextChatMessage>().First().Text.Split('\n'), null).OfType<ResponseBlock.CodeFenceBlock>().Reverse())
                    if (block.Language == "json")
                        try
                        {
                            // Each block starts with a fresh collector, so after the loop errors
                            // holds only the problems of the last block tried, which is the
                            // earliest in the reply.
                            errors = new ErrorCollector();
                            string json = string.Join("\n", block.Lines);
                            ParsedLine[] array = ParseAnalysisReply(json, errors);
                            if (!errors.HasErrors)
                                return array;
                        }
                        catch (Exception ex)
                        {
                            errors.AddError(ex.Message);
                        }
                // The model's own messages are added before the report, keeping the user and model
                // turns in order for the next request.
                messages.AddRange(exchange.Messages);
                messages.Add(new TextChatMessage
                {
                    Origin = ChatMessageOrigin.User,
                    Text = errors.BuildErrorReport(originalLines)
                });
            }
            attempt++;
        }
    }
    /// <summary>
    /// Step two: shows the model every field value from the analysis and accepts the first proposed
    /// regex that reproduces all of them on their lines.
    /// </summary>
    public CompiledPattern BuildRegex(TaskContext context, ParsedLine[] parsedLines)
    {
        string text = engine.ReadPromptTemplateText("Regex/Step2");
        // Only fields that received at least one capture are listed, which keeps unused columns
        // out of the prompt.
        HashSet<string> usedFields = new HashSet<string>();
        ParsedLine[] scannedLines = parsedLines;
        for (int i = 0; i < scannedLines.Length; i++)
            foreach (ParsedLine.CapturedField item in scannedLines[i].Captures)
                if (!string.IsNullOrEmpty(item.FieldName))
                    usedFields.Add(item.FieldName);
        InsertTextLines(ref text, numbered: false);
        if (instructions != null)
            text = text + "\n\n" + instructions;
        StringBuilder stringBuilder = new StringBuilder();
        DravidorDevTools.RegularExpressions.RegularExpressionSchema.Field[] fields = schema.Fields;
        for (int i = 0; i < fields.Length; i++)
        {
            DravidorDevTools.RegularExpressions.RegularExpressionSchema.Field field = fields[i];
            if (usedFields.Contains(field.Name))
            {
                stringBuilder.AppendLine(field.Name + " - " + field.Description);
                ParsedLine[] listedLines = parsedLines;
                foreach (ParsedLine line in listedLines)
                {
                    // FirstOrDefault on the struct yields a default capture with a null Value when
                    // the line has no such field, which selects the empty marker.
                    string fieldValue = line.Captures.FirstOrDefault((ParsedLine.CapturedField capture) => capture.FieldName == field.Name).Value;
                    if (fieldValue != null)
                        stringBuilder.AppendLine($"Line {line.LineNumber + 1}: {fieldValue}");
                    else
                        stringBuilder.AppendLine($"(empty for line {line.LineNumber + 1})");
                }
                stringBuilder.AppendLine();
            }
        }
        text = text.Replace("$$COLUMNS$$", stringBuilder.ToString());
        List<ChatMessageBase> list = new List<ChatMessageBase>
        {
            new TextChatMessage
            {
                Origin = ChatMessageOrigin.User,
                Text = text
            }
        };
        int attempt = 0;
        while (true)
        {
            if (attempt >= MaxRetries)
                throw new Exception($"Failed to produce a viable regex after {MaxRetries} retries");
            ModelSetupSnapshot snapshot = new ModelSetupSnapshot(modelSetup)
            {
                PendingError = "Generating regex..."
            };
            if (attempt > 0)
                snapshot.PendingError += $" (retry #{attempt + 1})";
            IExchangeReader reader = chatClient.SendMessages(snapshot, list.ToArray(), null);
            // One collector serves every json block of this reply, so the report sent back holds
            // the errors from all blocks tried.
            ErrorCollector errors = new ErrorCollector();
            using (IExchangeReceiver receiver = engine.DebugRequestHandler.StartSession("Build regex", snapshot, list.ToArray(), context, null, null))
            {
                ChatExchange exchange = reader.Read(receiver);
                foreach (ResponseBlock.CodeFenceBlock block in ResponseBlockParser.ParseBlocks(exchange.Messages.OfType<TextChatMessage>().First().Text.Split('\n'), null).OfType<ResponseBlock.CodeFenceBlock>().Reverse())
                    if (block.Language == "json")
                        try
                        {
                            CompiledPattern pattern = CompiledPattern.Parse(string.Join("\n", block.Lines), schema);
                            // Validation runs on all parsed lines before the decision, so a
                            // rejected pattern is reported with every mismatching line, not only
                            // the first.
                            for (int j = 0; j < parsedLines.Length; j++)
                                parsedLines[j].Validate(pattern, errors);
                            if (!errors.HasErrors)
                                return pattern;
                        }
                        catch (Exception ex)
                        {
                            errors.AddError(ex.Message);
                        }
                list.AddRange(exchange.Messages);
                list.Add(new TextChatMessage
                {
                    Origin = ChatMessageOrigin.User,
                    Text = errors.BuildErrorReport(originalLines)
                });
            }
            attempt++;
        }
    }
    /// <summary>
    /// Replaces the $$TEXTLINES$$ placeholder with the filtered lines, one per line, and prefixes
    /// each with "Line i+1: " when numbered is true.
    /// </summary>
    private void InsertTextLines(ref string text, bool numbered)
    {
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < originalLines.Length; i++)
            if (numbered)
                stringBuilder.AppendLine($"Line {i + 1}: {originalLines[i]}");
            else
                stringBuilder.AppendLine(originalLines[i]);
        text = text.Replace("$$TEXTLINES$$", stringBuilder.ToString());
    }
    /// <summary>
    /// Writes an existing rule in the same JSON shape CompiledPattern.Parse reads, with regex and
    /// GroupN entries, plus a NumberOfGroups count.
    /// </summary>
    private static DravidorDevTools.FileFormats.JSONObject.Dictionary DescribeRule(DravidorDevTools.RegularExpressions.RegularExpressionSheet.Rule rule)
    {
        DravidorDevTools.FileFormats.JSONObject.Dictionary dictionary = new DravidorDevTools.FileFormats.JSONObject.Dictionary();
        // The group count excludes group 0, as in CompiledPattern.Parse.
        string[] array = new string[rule.CreateRegex().GetGroupNumbers().Length - 1];
        dictionary.Contents["regex"] = new JSONObject.String
        {
            Value = rule.RegularExpression
        };
        dictionary.Contents["NumberOfGroups"] = new JSONObject.Int
        {
            Value = array.Length
        };
        DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping[] mappings = rule.Mappings ?? new DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping[0];
        foreach (DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping fieldMapping in mappings)
            if (fieldMapping.GroupIndex > 0 && fieldMapping.GroupIndex <= array.Length)
                array[fieldMapping.GroupIndex - 1] = fieldMapping.Field;
        for (int j = 0; j < array.Length; j++)
            dictionary.Contents[$"Group{j + 1}"] = new JSONObject.String
            {
                Value = array[j]
            };
        return dictionary;
    }
    /// <summary>
    /// Writes the lines the existing rule already matches in the entry shape ParseAnalysisReply
    /// reads, with OriginalLineText and a Value, StartIndex, EndIndex object per field, as examples
    /// for the update prompt.
    /// </summary>
    private DravidorDevTools.FileFormats.JSONObject.List BuildExamples(DravidorDevTools.RegularExpressions.RegularExpressionSheet.Rule rule)
    {
        DravidorDevTools.FileFormats.JSONObject.List list = new DravidorDevTools.FileFormats.JSONObject.List();
        Regex regex = rule.CreateRegex();
        string[] array = originalLines;
        foreach (string text in array)
        {
            Match match = regex.Match(text);
            // Lines the rule does not match are left out of the examples entirely.
            if (!match.Success)
                continue;
            DravidorDevTools.FileFormats.JSONObject.Dictionary dictionary = new DravidorDevTools.FileFormats.JSONObject.Dictionary();
            dictionary.Contents["OriginalLineText"] = new JSONObject.String
            {
                Value = text
            };
            DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping[] mappings = rule.Mappings ?? new DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping[0];
            foreach (DravidorDevTools.RegularExpressions.RegularExpressionSheet.FieldMapping fieldMapping in mappings)
                if (!string.IsNullOrEmpty(fieldMapping.Field))
                {
                    // EndIndex is Index plus Length, exclusive, matching CapturedField.End. Two
                    // mappings to the same field keep only the later group.
                    Group group = match.Groups[fieldMapping.GroupIndex];
                    DravidorDevTools.FileFormats.JSONObject.Dictionary fieldEntry = new DravidorDevTools.FileFormats.JSONObject.Dictionary();
                    dictionary.Contents[fieldMapping.Field] = fieldEntry;
                    fieldEntry.Contents["Value"] = new JSONObject.String
                    {
                        Value = group.Value
                    };
                    fieldEntry.Contents["StartIndex"] = new JSONObject.Int
                    {
                        Value = group.Index
                    };
                    fieldEntry.Contents["EndIndex"] = new JSONObject.Int
                    {
                        Value = group.Index + group.Length
                    };
                }
            list.AddSlow(dictionary);
        }
        return list;
    }
    /// <summary>
    /// Asks the model to revise an existing rule, giving it the rule, the columns, the instructions
    /// and the current matches. The first reply block that parses is returned without being checked
    /// against any lines.
    /// </summary>
    public CompiledPattern UpdateRegex(TaskContext context, DravidorDevTools.RegularExpressions.RegularExpressionSheet.Rule rule)
    {
        string text = engine.ReadPromptTemplateText("Regex/Update");
        text = text.Replace("$$COLUMNS$$", string.Join("\n", schema.Fields.ArraySelect((DravidorDevTools.RegularExpressions.RegularExpressionSchema.Field field) => field.Name + ": " + field.Description)));
        text = text.Replace("$$REGEXDEFINITION$$", DescribeRule(rule).Format());
        // Missing instructions clear the placeholder instead of leaving it in the prompt.
        text = text.Replace("$$INSTRUCTIONS$$", instructions ?? "");
        text = text.Replace("$$EXAMPLES$$", BuildExamples(rule).Format());
        List<ChatMessageBase> messages = new List<ChatMessageBase>
        {
            new TextChatMessage
            {
                Origin = ChatMessageOrigin.User,
                Text = text
            }
        };
        int attempt = 0;
        while (true)
        {
            if (attempt >= MaxRetries)
                throw new Exception($"Failed to produce a viable regex after {MaxRetries} retries");
            ModelSetupSnapshot snapshot = new ModelSetupSnapshot(modelSetup)
            {
                PendingError = "Updating regex..."
            };
            if (attempt > 0)
                snapshot.PendingError += $" (retry #{attempt + 1})";
            IExchangeReader reader = chatClient.SendMessages(snapshot, messages.ToArray(), null);
            ErrorCollector errors = new ErrorCollector();
            using (IExchangeReceiver receiver = engine.DebugRequestHandler.StartSession("Build regex", snapshot, messages.ToArray(), context, null, null))
            {
                ChatExchange exchange = reader.Read(receiver);
                foreach (ResponseBlock.CodeFenceBlock block in ResponseBlockParser.ParseBlocks(exchange.Messages.OfType<TextChatMessage>().First().Text.Split('\n'), null).OfType<ResponseBlock.CodeFenceBlock>().Reverse())
                    if (block.Language == "json")
                        try
                        {
                            // A successful parse ends the method at once; only parse failures are
                            // collected and sent back in the report.
                            return CompiledPattern.Parse(string.Join("\n", block.Lines), schema);
                        }
                        catch (Exception ex)
                        {
                            errors.AddError(ex.Message);
                        }
                messages.AddRange(exchange.Messages);
                messages.Add(new TextChatMessage
                {
                    Origin = ChatMessageOrigin.User,
                    Text = errors.BuildErrorReport(originalLines)
                });
            }
            attempt++;
        }
    }
}
