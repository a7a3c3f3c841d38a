using System;
using System.IO;
using System.Linq;
using Dravidor.Core.Tasks;
using GardaTec.Terminal;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

public partial class CommandCompletionSession : IDisposable
{
  private readonly CommandLineEditor _Editor;
  private readonly IDocumentStatus _Status;
  private readonly EditorDocument4 _Document;
  private readonly UiDispatcher _Dispatcher;
  private readonly DocumentPath _WorkingDirectory;
  private readonly NamedEnvironment _Environment;
  /// <summary>
  /// When true, a single filtered match still opens the popup instead of being inserted at once.
  /// </summary>
  private readonly bool _AlwaysShowPopup;
  private readonly bool _IncludeMetadata;
  private IRunningTask _InProgressSearchTask;
  /// <summary>The popup model shown for the current search, if any.</summary>
  private CommandCompletionPopup.ModelImpl _PopupModel;

  public CommandCompletionSession(CommandLineEditor editor, IDocumentStatus status, EditorDocument4 document, UiDispatcher dispatcher, DocumentPath workingDirectory, NamedEnvironment environment, bool alwaysShowPopup, bool includeMetadata)
  {
    _Editor = editor;
    _Status = status;
    _Document = document;
    _Dispatcher = dispatcher;
    _WorkingDirectory = workingDirectory;
    _Environment = environment;
    _AlwaysShowPopup = alwaysShowPopup;
    _IncludeMetadata = includeMetadata;
  }

  /// <summary>
  /// Set when a search starts and cleared only by the model's Disposed handler or by the catch
  /// block.
  /// </summary>
  public bool IsSearching
  {
    get;
    private set;
  }

  /// <summary>
  /// Cancels the background search only; a popup already shown is left to its own dismissal.
  /// </summary>
  public void Dispose()
  {
    _InProgressSearchTask?.Cancel();
  }

  public event Action<JobState2> PopupClosed;

  public void BeginCompletion()
  {
    // Once a task has been stored, any further call throws.
    if (_InProgressSearchTask != null)
      throw new Exception("The search task is already running");
    var line = _Document.GetTextBuffer().GetContents(false).FirstOrDefault();
    var caret = _Document.GetView().GetCaret();
    if (line == null || caret.Line != 0)
      return;
    // IsDirty is passed to both SplitWords and CommandCompleter, where it acts as the POSIX-path
    // switch.
    var tokens = Pluralizer.SplitWords(line, _Status.IsDirty);
    // Used when the caret is past every token, e.g. caret 5 on "ls a " yields an empty token at 5.
    var currentToken = new Pluralizer.CompletionContext(caret.CharOffset, caret.CharOffset, "");
    foreach (var token in tokens)
    {
      // Takes the first token whose End is not less than the caret offset.
      if (caret.CharOffset <= token.End)
      {
        currentToken = token;
        break;
      }
    }
    // IsReadOnly selects case-sensitive matching; otherwise case is ignored.
    var comparison = _Status.IsReadOnly ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
    var completer = new CommandCompleter(line, caret, currentToken, _Document, _Status.IsDirty);
    var workingDirectory = _WorkingDirectory.FullPath;
    var launchEnvironment = _Environment;
    IsSearching = true;
    _InProgressSearchTask = _Dispatcher.InvokeBackground(ctx =>
    {
      try
      {
        var flags = ExportFlags.None;
        var searchFlags = TriggerState.Disabled;
        // Headers and Values are exported only for the first word and only when it has no
        // directory part; Metadata also needs _IncludeMetadata.
        if (currentToken.Start == 0 && completer.directoryPrefix == null)
        {
          flags |= ExportFlags.Headers | ExportFlags.Values;
          if (_IncludeMetadata)
            flags |= ExportFlags.Metadata;
        }
        if (completer.directoryPrefix != null)
        {
          // Example: "C:\work" and prefix "src/" combine to "C:\work\src/", which is then trimmed
          // to "C:\work\src".
          workingDirectory = Path.Combine(workingDirectory, completer.UnescapeText(completer.directoryPrefix));
          string trimmed = workingDirectory.TrimEnd('\\', '/');
          // Trailing separators stay when trimming would leave nothing or a drive root such as
          // "C:", so "/" stays "/".
          if (trimmed != "" && !trimmed.EndsWith(":"))
            workingDirectory = trimmed;
          flags &= ~ExportFlags.Headers;
        }
        // After "cd", Comments are exported and the model is built with TriggerState.Enabled.
        if (tokens.FirstOrDefault().Text == "cd")
        {
          flags |= ExportFlags.Comments;
          searchFlags |= TriggerState.Enabled;
        }
        // The query keeps the original TargetID but uses the adjusted directory.
        var results = _Status.GetSymbols(new CommandContext(new DocumentPath(workingDirectory, _WorkingDirectory.TargetID, null), launchEnvironment, ctx, flags));
        // The model and popup are built on the dispatcher, not on the background task.
        _Dispatcher.Async(() =>
        {
          var model = new CommandCompletionPopup.ModelImpl(results, completer, comparison, searchFlags);
          // Disposing the model ends the search; PopupClosed fires only for a close reason other
          // than None.
          model.Disposed += (sender, args) =>
          {
            IsSearching = false;
            if (model.CloseReason != JobState2.None)
              PopupClosed?.Invoke(model.CloseReason);
          };
          // Disposing here also clears IsSearching through the handler above.
          if (model.ShouldClose)
          {
            model.Dispose();
            return;
          }
          // A single filtered match is inserted directly unless the popup must always be shown.
          if (model.FilteredResults?.Length == 1 && !_AlwaysShowPopup)
          {
            completer.ApplyCompletion(model.FilteredResults[0].Text);
            model.Dispose();
            return;
          }
          _PopupModel = model;
          _Editor.ShowCompletionPopup(new CompletionPopupRequest(model, caret));
        }, DispatchPriority.Normal);
      }
      catch
      {
        // Only exceptions from the background part reach here; they are swallowed after clearing
        // IsSearching.
        IsSearching = false;
      }
    }, null);
  }

  public void DismissPopup()
  {
    // Does nothing when no popup has been shown.
    _PopupModel?.DismissProgrammatically();
  }
}

internal class CommandCompleter
{
  private readonly string _FullLine;
  private readonly SourceCoordinates _Cursor;
  private readonly Pluralizer.CompletionContext _Token;
  private readonly EditorDocument4 _Document;
  public readonly bool isPosixPath;
  private int pathSeparatorPosition;
  public readonly string directoryPrefix;

  public CommandCompleter(string fullLine, SourceCoordinates cursor, Pluralizer.CompletionContext token, EditorDocument4 document, bool isPosixPath)
  {
    _FullLine = fullLine;
    _Cursor = cursor;
    _Token = token;
    _Document = document;
    this.isPosixPath = isPosixPath;
    // POSIX paths split only on '/'; otherwise '\' also separates. For example, token "src/ma"
    // gives the prefix "src/".
    if (isPosixPath)
      pathSeparatorPosition = _Token.Text.LastIndexOf('/');
    else
      pathSeparatorPosition = _Token.Text.LastIndexOfAny(new[] { '/', '\\' });
    if (pathSeparatorPosition >= 0)
      directoryPrefix = _Token.Text.Substring(0, pathSeparatorPosition + 1);
  }

  public void ApplyCompletion(string s)
  {
    // Re-locates the token in the current text, because the line may have changed during the
    // search; makes no edit when the token is not found.
    var token = FindMatchingToken(out var tokenOffset);
    if (!token.HasValue)
      return;
    // For example, prefix "src/" plus "main.c" gives "src/main.c".
    if (directoryPrefix != null)
      s = UnescapeText(directoryPrefix) + s;
    // A token that began with a quote is re-quoted; otherwise spaces are quoted for non-POSIX
    // paths and escaped on POSIX, e.g. "my file" becomes my\ file.
    if (token.Value.Text.StartsWith("\""))
      s = '"' + s + '"';
    else if (s.IndexOf(' ') != -1)
    {
      if (!isPosixPath)
        s = '"' + s + '"';
      else
        s = s.Replace(" ", "\\ ");
    }

    // Replaces the whole token range, not just the part before the caret.
    _Document.GetTextBuffer().ApplyEditBatch(null, new[] { new TextEdit(SourceRange.MakeSingleLine(0, token.Value.Start, token.Value.End), s, ReplaceMode.Normal) });
  }

  /// <summary>
  /// Returns the token that starts where the original did, as long as the text before and after it
  /// is unchanged and the caret lies within it.
  /// </summary>
  public Pluralizer.CompletionContext? FindMatchingToken(out int tokenOffset)
  {
    tokenOffset = 0;
    string fullLine = _Document.GetTextBuffer().GetContents(false).FirstOrDefault();
    var Cursor = _Document.GetView().GetCaret();

    var splitTokens = Pluralizer.SplitWords(fullLine, isPosixPath); int i = fullLine.Length;

    foreach (var cmdWord in splitTokens)
    {
      // Tokens come in order, so passing the original start means no token begins there.
      if (cmdWord.Start > _Token.Start)
        return null;

      if (cmdWord.Start == _Token.Start)
      {
        i = cmdWord.Start;
        if (fullLine.Substring(cmdWord.End) != _FullLine.Substring(_Token.End))
          return null;
        if (fullLine.Substring(0, i) != _FullLine.Substring(0, _Token.Start))
          return null;
        tokenOffset = Cursor.CharOffset - cmdWord.Start;
        if (tokenOffset > cmdWord.Text.Length || tokenOffset < 0)
          return null;
        return cmdWord;
      }

    }
    // With no token at the old start, an empty end-of-line token is accepted only when the whole
    // line equals the original text before the token and the caret is at the end.
    if (fullLine.Substring(0, i) != _FullLine.Substring(0, _Token.Start))
      return null;
    if (Cursor.CharOffset == fullLine.Length)
      return new Pluralizer.CompletionContext(fullLine.Length, fullLine.Length, "");
    return null;
  }

  /// <summary>
  /// Strips every double quote; on POSIX, "\\" becomes "\" and backslash-space becomes a space, so
  /// "my\ dir/" gives "my dir/".
  /// </summary>
  public string UnescapeText(string s)
  {
    s = s.Replace("\"", "");
    if (isPosixPath)
      s = s.Replace("\\\\", "\\").Replace("\\ ", " ");
    return s;
  }
}
