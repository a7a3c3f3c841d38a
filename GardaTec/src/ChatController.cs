/*
 * Keeps a list of chat sessions and raises SessionsChanged each time StartSession adds one. Each
 * session turns the outgoing messages into MessageModel entries for display. Runs of tool results
 * are grouped into one entry, the tool schema goes after the first entry, and a streaming reply
 * entry goes last. Callers then drive the session through IExchangeReceiver: Write and Populate
 * add to the reply's buffer, Deliver sets summaries and token counts, and OnFailure marks failure.
 * Disposing a session that is still running marks it cancelled and appends a table of tool calls
 * rebuilt from the sent messages.
 */
using Dravidor.Core.Tools;
using ObroVex.Engine;
using ObroVex.Interfaces;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Tools.CallableTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class ChatController {
  private AIEditingEngine _Engine;
  /// <summary>
  /// Every read and write of this list takes a lock on the list itself.
  /// </summary>
  private readonly List<ChatModel> _Models = new List< ChatModel >();

  public ChatController(AIEditingEngine aEngine) { _Engine = aEngine; }

  public IExchangeReceiver StartSession(string aTitle, ModelSetupSnapshot aProfile,
                                        ChatMessageBase[] aSendMessages,
                                        TaskContext aBuildContext,
                                        ContextSelection aBuffer,
                                        ChatToolSettings aHeader = null) {
    var model = new ActiveChatSession(this, aProfile, aTitle, aSendMessages, aBuildContext,
                                      aBuffer, aHeader);
    lock (_Models)
      _Models.Add(model);
    // The event is raised after the lock is released, so handlers run without holding it.
    SessionsChanged?.Invoke(this, EventArgs.Empty);
    return model;
  }

  /// <summary>
  /// Returns the first non-blank line, trimmed, cut to aMaxLineLength characters with "..." added.
  /// For example, "\n  Hello world, this is long" with the default 20 gives "Hello world, this
  /// is...". Null, empty or all-blank text gives null.
  /// </summary>
  public static string FirstLineSummary(string aText, int aMaxLineLength = 20) {
    if (aText?.Length > 0) {
      var line = aText.Split('\n')
                     .Select(l => l.Trim())          // 1. Trim each line
                     .SkipWhile(l => l == "")        // 2. Skip leading empty lines
                     .FirstOrDefault();
      // When every line was blank, line is null, the comparison is false and null is returned.
      if (line?.Length > aMaxLineLength)
        line = line.Substring(0, aMaxLineLength) + "...";
      return line;
    }

    return null;
  }

  /// <summary>
  /// The array is copied under the lock, so callers can enumerate it while sessions are being
  /// added.
  /// </summary>
  public ChatModel[] SessionSnapshot {
    get {
      lock (_Models)
        return _Models.ToArray();
    }
  }

  public event EventHandler SessionsChanged;

  public class ChatModel : NotifyPropertyChangedImpl {
    private ObservableChatMessageState _ChatState;
    /// <summary>
    /// Shown until a session replaces it, first with "running..." on the first text chunk and later
    /// with the delivery summary.
    /// </summary>
    private string _Summary = "starting...";

    public ChatModel(string aTitle, string aModelName) {
      Title     = aTitle;
      ModelName = aModelName;
    }
    public ObservableChatMessageState ChatState {
      get => _ChatState;
      set {
        _ChatState = value;
        OnPropertyChanged();
      }
    }

    public override string ToString() => Title;

    public void Dump(string aOutputFile) {
      using (var w = new StreamWriter(aOutputFile)) {
        foreach (var m in Messages)
          m.Dump(w);
      }
    }

    public MessageModel[] Messages { get; protected set; }
    public string         Title { get; }
    public string         ModelName { get; }
    public string         Summary {
      get => _Summary;
      set {
        _Summary = value;
        OnPropertyChanged();
      }
    }

    public class MessageModel : NotifyPropertyChangedImpl {
      protected const string ModelReply = "Model reply";
      public readonly bool   IsHidden;
      private string         _FixedText;
      private string         _Summary;
      private ObservableChatMessageState _MessageState;
      private string _MetadataSuffix;

      /// <summary>
      /// Used by subclasses that set Title, Buffer and Origin themselves.
      /// </summary>
      protected MessageModel() {}

      public MessageModel(string aFixedText, ChatMessageOrigin aOrigin,
                          ObservableChatMessageState aState, string aSubtitle = null,
                          string aSummary = null) {
        _FixedText  = aFixedText;
        Origin      = aOrigin;
        MessageState = aState;
        Title       = aSubtitle;
        Summary     = aSummary;
      }

      /// <summary>
      /// Text messages take their title from the first line, or from an origin-based fallback. AI
      /// text is marked Completed and user text IsPrompt; any other origin keeps the default state.
      /// Any other message type is titled with its type name.
      /// </summary>
      public MessageModel(ChatMessageBase aMessage) {
        if (aMessage is TextChatMessage tm) {
          Title = FirstLineSummary(tm.Text) ?? ComputeFallbackTitle(tm);
          _FixedText = tm.Text;
          if (tm.Origin == ChatMessageOrigin.AI)
            MessageState = ObservableChatMessageState.Completed;
          if (tm.Origin==ChatMessageOrigin.User)
            MessageState = ObservableChatMessageState.IsPrompt;

          // Text then always ends with a newline and the formatted metadata, if there is any.
          _MetadataSuffix = "\n" + tm.ParsedMetadata?.Format();
        }
        else
          Title = aMessage?.GetType()?.Name;
        Origin = aMessage.Origin;
        UpdateTokenCount(aMessage?.TokenCountIfKnown);
      }

      /// <summary>
      /// Stands for a run of consecutive tool results: a count title, each result as "CallID =&gt;
      /// text" separated by "---" lines, and the summed token counts.
      /// </summary>
      public MessageModel(ToolChatMessage[] aMessages) {
        Origin            = ChatMessageOrigin.Tool;
        MessageState      = ObservableChatMessageState.IsToolCall;
        Title             = Pluralizer.Pluralize(aMessages.Length, "Tool Call Result", Pluralizer.CountFormat.Default);
        _FixedText        = string.Join("\n---\n", aMessages.ArraySelect(r => r.CallID + " => " + r.Text));
        var tokenCount    = 0;
        foreach (var a in aMessages)
          tokenCount += a.TokenCountIfKnown;
        UpdateTokenCount(tokenCount);
      }


      /// <summary>
      /// Serializes the tool settings into a JSON dictionary and shows the formatted JSON.
      /// </summary>
      public MessageModel(ChatToolSettings aSchema) {
        Origin       = ChatMessageOrigin.Tool;
        MessageState = ObservableChatMessageState.IsToolList;
        Title        = Pluralizer.Pluralize(aSchema?.Tools?.Length ?? 0, "tool schema", Pluralizer.CountFormat.Default);
        var dict     = new JSONObject.Dictionary();
        aSchema.ApplyTo(dict);
        _FixedText   = dict.Format();
      }

      private string ComputeFallbackTitle(TextChatMessage aMessage) 
      {
        if (aMessage.Origin == ChatMessageOrigin.User)
          return "Prompt";
        if (aMessage.Origin == ChatMessageOrigin.AI)
          return ModelReply;
        if (aMessage.Origin == ChatMessageOrigin.System)
          return "System instructions";
        return "???";
      }

      /// <summary>
      /// A null, zero or negative count gives null, which clears Summary.
      /// </summary>
      private static string FormatTokenCount(int? aTokenCount) =>
          aTokenCount > 0 ? $"{Pluralizer.FormatNumber(aTokenCount.Value, false)} tokens" : null;

      public string Title { get; protected set; }

      public string Summary {
        get => _Summary;
        protected set {
          _Summary = value;
          OnPropertyChanged();
        }
      }

      /// <summary>
      /// A live Buffer wins over the fixed text, so the streaming reply shows text as it arrives.
      /// </summary>
      public string Text => (Buffer?.GetText() ?? _FixedText) + _MetadataSuffix;

      public override string ToString() => Title;

      public ContextSelection Buffer { get; protected set; }

      public ObservableChatMessageState MessageState {
        get => _MessageState;
        internal set {
          _MessageState = value;
          OnPropertyChanged();
        }
      }

      public ChatMessageOrigin Origin { get; protected set; }

      /// <summary>
      /// Once the state is Failed, token updates are ignored, so they cannot overwrite the failure
      /// summary.
      /// </summary>
      public void UpdateTokenCount(int? aTokenCount)
      {
        if (_MessageState != ObservableChatMessageState.Failed)
          Summary = FormatTokenCount(aTokenCount);
      }

      /// <summary>
      /// Tool-origin entries are written with no banner line.
      /// </summary>
      public void Dump(StreamWriter aStream) {
        switch (Origin) {
        case ChatMessageOrigin.User:
          aStream.WriteLine("<<<<<<<<<<<<<<<<< [User] <<<<<<<<<<<<<<<<<");
          break;
        case ChatMessageOrigin.AI:
          aStream.WriteLine(">>>>>>>>>>>>>>>>>  [AI]  >>>>>>>>>>>>>>>>>");
          break;
        case ChatMessageOrigin.System:
          aStream.WriteLine("=================[System]=================");
          break;
        }

        aStream.WriteLine(Text);
      }
    }
  }

  private class ActiveChatSession : ChatModel, IExchangeReceiver, IJsonSettingsLoader, IDocumentSource, IDisposable {
    private ChatController             _Controller;
    private ChatMessageBase[]          _SentMessages;
    private StreamingReplyModel        _Reply;
    private readonly TaskContext       _Context;
    private bool                       _ReceivedText;

    public ActiveChatSession(ChatController aController, ModelSetupSnapshot aProfile, string aTitle,
                             ChatMessageBase[] aSendMessages, TaskContext aBuildContext,
                             ContextSelection aBuffer,
                             ChatToolSettings aHeader) : base(aTitle, aProfile.Description) {
      _Controller             = aController;
      _SentMessages           = aSendMessages;
      _Context                = aBuildContext;
      var messages = new List<MessageModel>();

      var toolResults = new List<ToolChatMessage>() ;

      // Groups consecutive tool results. For example, [System, User, Tool a, Tool b, AI, Tool c]
      // becomes System, User, Tools(2), AI, Tools(1).
      foreach (var m in aSendMessages) {
        if (m is ToolChatMessage tm)
          toolResults.Add(tm);
        else {
          if (toolResults.Count > 0) {
            messages.Add(new MessageModel(toolResults.ToArray()));
            toolResults.Clear();
          }
          messages.Add(new MessageModel(m));
        }
      }

      // Flushes a run of tool results at the end of the list that no later message closed.
      if (toolResults.Count > 0) {
        messages.Add(new MessageModel(toolResults.ToArray()));
        toolResults.Clear();
      }

      // The schema entry goes right after the first entry. In the example above it lands between
      // System and User.
      if (aHeader!=null && messages.Count>0)
        messages.Insert(1, new MessageModel(aHeader));

      // The reply entry is always last, and a null buffer is replaced so appended text has
      // somewhere to go.
      _Reply      = new StreamingReplyModel(aBuffer);
      messages.Add(_Reply);

      Messages = messages.ToArray();

      // Dispose checks for Running to decide whether the session was cut short.
      ChatState                    = ObservableChatMessageState.Running;
    }

    public TaskContext Owner => _Context;

    /// <summary>
    /// The first chunk also moves Summary from "starting..." to "running...".
    /// </summary>
    public void Write(string aText, int aTokenCount) {
      _Reply.AppendText(aText, aTokenCount);
      if (!_ReceivedText) {
        _ReceivedText = true;
        Summary = "running...";
      }
    }

    public void Populate(JSONObject.Dictionary aDict) {
      _Reply.AppendToolCallText(aDict);
    }

    public void Deliver(ChatExchange aExchange) {
      // The known token counts of the sent messages are subtracted from the prompt total, so the
      // latest user entry shows only its own share. For example, 1500 prompt tokens minus 1200
      // known gives 300.
      int intermediateTokens = _SentMessages.Sum(m=>m.TokenCountIfKnown);
      // For example, 5 messages and 2300 ms give "5 msg, <tokens> tok, 2.3 sec", plus the cost
      // when one is given.
      var summary = $"{Messages.Length} msg, " +
                    Pluralizer.FormatNumber(aExchange.Summary.TotalTokens, false) +
                    $" tok, {aExchange.Summary.TotalMilliseconds / 1000.0:f1} sec";
      if (!string.IsNullOrEmpty(aExchange.Summary.FormattedCost))
        summary = summary + ", " + aExchange.Summary.FormattedCost;
      Summary = summary;
      if (aExchange.Summary.TotalTokens>0)
      {
        bool wasUpdate = false, wasReply = false;
        // Walks backward so the newest user entry gets the prompt tokens and the newest AI entry,
        // the streaming reply, gets the response tokens. It stops once both are set.
        for (int i=Messages.Length-1;i>=0;i--) {
          var m = Messages[i];
          if (!wasUpdate && m.Origin == ChatMessageOrigin.User) {
            m.UpdateTokenCount(aExchange.Summary.PromptTokens-intermediateTokens);
            wasUpdate = true;
          } else if (!wasReply && m.Origin == ChatMessageOrigin.AI) {
            m.UpdateTokenCount(aExchange.Summary.ResponseTokens);
            wasReply = true;
          }
          if (wasUpdate & wasReply)
            break;
        }
      }
    }

    /// <summary>
    /// Only the session state changes; the summary is the first line of the message, cut to 20
    /// characters.
    /// </summary>
    public void OnFailure(Exception aEx) {
      ChatState = ObservableChatMessageState.Failed;
      Summary = FirstLineSummary(aEx.Message);
    }

    /// <summary>
    /// Acts only while still Running; a failed session is left as it is.
    /// </summary>
    public void Dispose() {
      if (ChatState == ObservableChatMessageState.Running) {
        _Reply.MessageState = ObservableChatMessageState.Cancelled;
        ChatState           = ObservableChatMessageState.Cancelled;
        AppendToolCallSummary();
      }
    }

    /// <summary>
    /// Replays the sent messages. Each user text raises the step number, and each tool_calls entry
    /// in AI metadata becomes a call. Tool results are matched to calls by CallID, and the calls
    /// are then printed as an aligned table.
    /// </summary>
    private void AppendToolCallSummary()
    {
      int stepNumber = 0;
      var calls = new List<PlacedToolCall>();
      foreach (var m in _SentMessages)
      {
        if (m is TextChatMessage t) {
          if (t.Origin==ChatMessageOrigin.User)
            stepNumber++;
          else if (t.Origin==ChatMessageOrigin.AI)
            if (t.ParsedMetadata?.TryLookupValue("tool_calls") is JSONObject.List tc)
              foreach (var tc2 in tc.Contents)
                if (tc2 is JSONObject.Dictionary d)
                  calls.Add(new PlacedToolCall(stepNumber, new IDebugCallObject(d)));
        }
        else if (m is ToolChatMessage tm) 
        {
          // Find returns a default struct when nothing matches, so a null ToolCall means the
          // result has no known call.
          var call = calls.Find(c=>c.ToolCall.CallID == tm.CallID);
          if (call.ToolCall != null)
            call.ToolCall.CompleteWithText(tm.Text, ToolCompletionStatus.Succeeded);
        }
      }

      // Pads every signature to the longest one so the arrows line up. For example, "read(a)" (7)
      // is padded to 14 beside "write(path, x)".
      int width = 0;
      foreach (var c in calls)
        width = Math.Max(width, c.ToolCall.FormatSignature()?.Length ?? 0);

      var text = new StringBuilder();
      foreach (var c in calls) {
        string signature = c.ToolCall.FormatSignature() ?? "";
        string reply     = c.ToolCall.ReplyText ?? "<no reply>";
        text.AppendLine(signature.PadRight(width) + " -> " + reply);
      }

      // An entry is added only when there was at least one call, and Messages is replaced with a
      // new array rather than changed in place.
      if (text.Length > 0) {
        var summaryModel = new MessageModel(text.ToString(), ChatMessageOrigin.Tool,
                                            ObservableChatMessageState.IsToolList, "Tool Calls",
                                            $"{calls.Count} total");
        var messages = Messages.ToList();
        messages.Add(summaryModel);
        Messages = messages.ToArray();
      }
    }

    /// <summary>
    /// Opens the stream through the controller's engine, passing this session's TaskContext.
    /// </summary>
    public System.IO.Stream Open(HttpRequest aRequest) {
      return _Controller._Engine.CreateStream(aRequest, Owner);
    }

    private class StreamingReplyModel : MessageModel {
      /// <summary>
      /// Starts at 0 and becomes null once a chunk arrives without a count. It then stays null,
      /// because null plus a number is null.
      /// </summary>
      private int? _TokenCount = 0;

      public StreamingReplyModel(ContextSelection aBuffer) {
        Title  = ModelReply;
        Buffer = aBuffer ?? new ContextSelection();
        Origin = ChatMessageOrigin.AI;
      }

      /// <summary>
      /// For example, chunk counts 3 and 5 give 8, then 0 gives null, and a later 4 still leaves it
      /// null.
      /// </summary>
      internal void AppendText(string aText, int aTokenCount) {
        Buffer?.Append(aText);
        if (aTokenCount > 0)
          _TokenCount += aTokenCount;
        else
          _TokenCount = null;
        UpdateTokenCount(_TokenCount);
      }

      /// <summary>
      /// Writes each function-type call that has a name on its own line as name(key=value, ...).
      /// Each value goes through JsonParser.QuoteString, and values that are not strings are first
      /// formatted as compact JSON.
      /// </summary>
      internal void AppendToolCallText(JSONObject.Dictionary aDict) {
        var text = new StringBuilder();
        if (aDict?.TryLookupValue("tool_calls") is JSONObject.List calls) {
          foreach (var call in calls.Contents.OfType<JSONObject.Dictionary>()) {
            if (call.TryGetString("type") == "function") {
              if (call.TryLookupValue("function") is JSONObject.Dictionary function) {
                string name      = function.TryGetString("name");
                string arguments = function.TryGetString("arguments");
                if (name != null) {
                  text.Append("\n");
                  text.Append(name).Append("(");
                  // Empty arguments, or arguments that do not parse to a JSON object, leave the
                  // parentheses empty.
                  if (!string.IsNullOrEmpty(arguments)) {
                    if (JsonParser.Parse(arguments) is JSONObject.Dictionary args) {
                      bool first = true;
                      foreach (var kv in args.Contents) {
                        if (!first)
                          text.Append(", ");
                        first = false;
                        string value = kv.Value is JSONObject.String s
                                         ? s.Value
                                         : kv.Value.Format(JSONObject.FormatFlags.Compact);
                        text.Append(kv.Key).Append("=").Append(JsonParser.QuoteString(value));
                      }
                    }
                  }
                  text.Append(")");
                }
              }
            }
          }
        }

        // Nothing is added to the buffer when no usable call was found.
        if (text.Length > 0)
          Buffer?.Append(text.ToString());
      }
    }

    /// <summary>
    /// StepNumber is how many user messages came before the call in the sent messages.
    /// </summary>
    private record struct PlacedToolCall(int StepNumber, IDebugCallObject ToolCall);
  }
}
