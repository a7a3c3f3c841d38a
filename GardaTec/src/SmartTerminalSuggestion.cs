/*
 * Immutable suggestion with a kind and a hint; ToString gives Text, so displays show the
 * suggestion itself.
 */
using GardaTec.Terminal;

public class SmartTerminalSuggestion
{
	private readonly string _text;
	private readonly SmartTerminalSuggestionKind _kind;
	private readonly string _hint;

	public string Text => _text;
	public SmartTerminalSuggestionKind Kind => _kind;
	public string Hint => _hint;

	public SmartTerminalSuggestion(string text, SmartTerminalSuggestionKind kind, string hint)
	{
		_text = text;
		_kind = kind;
		_hint = hint;
	}

	public override string ToString() => Text;
}
