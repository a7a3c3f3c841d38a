using System.Windows.Media;

/// <summary>The colours of the tokens of a WPF text view; Generation changes when the colours do.</summary>
public interface ITokenColors
{
	int Generation { get; }
	/// <summary>The colour of a token, or null for the default colour.</summary>
	Color? GetTokenColor(object token);
}
