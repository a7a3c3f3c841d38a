using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// A source document tokenized once, so its highlighting and folding can be shown later without
/// the language's tokenizer (a debug session's recorded sources, exported code): the document's
/// language (LanguageKey its key, LanguageName its name), each line's tokens (TokenizedLines) and the foldable regions
/// (Foldings; FoldingDescriptor is in FoldingRegions.cs). A token names its kind by a number; the symbol table (SymbolTable) says which token kind
/// each number stands for.
/// </summary>
public partial class Folding
{
	const int FormatVersion = 1;

	/// <summary>The key of the document's language.</summary>
	public string LanguageKey;
	/// <summary>The name of the document's language.</summary>
	public string LanguageName;
	/// <summary>The tokens of each line.</summary>
	public Line[] TokenizedLines = Array.Empty<Line>();
	/// <summary>The foldable regions.</summary>
	public FoldingDescriptor[] Foldings = Array.Empty<FoldingDescriptor>();

	public Line[] Lines => TokenizedLines;
	/// <summary>The key of the document's language (the driver that tokenized it).</summary>
	public string LanguageId => LanguageKey;
	/// <summary>The name of the document's language settings.</summary>
	public string SettingsKey => LanguageName;

	/// <summary>One line's tokens.</summary>
	public class Line
	{
		public Line(Token[] tokens) => Tokens = tokens ?? Array.Empty<Token>();

		public readonly Token[] Tokens;
	}

	/// <summary>A token: its kind's number in the symbol table (0: no kind), its start in the line, its length.</summary>
	public readonly struct Token
	{
		public Token(int symbol, int start, int length)
		{
			Symbol = symbol;
			Start = start;
			Length = length;
		}

		public readonly int Symbol;
		public readonly int Start;
		public readonly int Length;
	}

	/// <summary>
	/// A token kind as the symbol table stores it: the source that defines it (Source: the name of
	/// the enum or class of its colour value) and its name there (Name).
	/// </summary>
	public readonly struct SymbolInfo
	{
		public SymbolInfo(string source, string name)
		{
			Source = source;
			Name = name;
		}

		public readonly string Source;
		public readonly string Name;

		public static SymbolInfo Of(ChunkSource token)
		{
			var value = token?.RawValueForColorMapping;
			return new SymbolInfo(value?.GetType().FullName, value?.ToString());
		}
	}

	/// <summary>
	/// The symbol table of a tokenized document: the number of each token kind.
	/// </summary>
	public class SymbolTable
	{
		readonly Dictionary<int, SymbolInfo> _Symbols;

		public SymbolTable(Dictionary<int, SymbolInfo> symbols) => _Symbols = symbols ?? new Dictionary<int, SymbolInfo>();

		public IEnumerable<KeyValuePair<int, SymbolInfo>> GetEntries() => _Symbols;
	}

	/// <summary>
	/// Tokenizes lines and numbers the token kinds it meets (from 1), so the tokens can be stored.
	/// </summary>
	public class TokenKindTable
	{
		readonly Dictionary<ChunkSource, int> _Ids = new Dictionary<ChunkSource, int>();
		readonly Dictionary<int, SymbolInfo> _Symbols = new Dictionary<int, SymbolInfo>();

		/// <summary>The number of a token kind; 0 for none.</summary>
		public int GetId(ChunkSource token)
		{
			if (token == null)
				return 0;
			if (!_Ids.TryGetValue(token, out int id))
			{
				_Ids[token] = id = _Ids.Count + 1;
				_Symbols[id] = SymbolInfo.Of(token);
			}
			return id;
		}

		public SymbolTable GetSymbols() => new SymbolTable(new Dictionary<int, SymbolInfo>(_Symbols));

		/// <summary>
		/// Tokenizes the lines in order, carrying the lexer's state from line to line. Without a
		/// lexer every line has no tokens.
		/// </summary>
		public Line[] Tokenize(ILexer lexer, LexerLineInput template, string[] lines)
		{
			lines = lines ?? Array.Empty<string>();
			var result = new Line[lines.Length];
			LexerState state = null;
			for (int i = 0; i < lines.Length; i++)
			{
				string text = lines[i] ?? "";
				IEnumerable<LexToken> tokens = null;
				if (lexer != null)
				{
					var input = template != null ? template.ForLine(text, i) : new LexerLineInput(text, i, null, null, default(ScanFlags), default(DravidorDevTools.Documents.DocumentPath));
					try
					{
						tokens = lexer.TokenizeLine(input, ref state);
					}
					catch
					{
						tokens = null;
					}
				}
				result[i] = new Line((tokens ?? Enumerable.Empty<LexToken>()).Where(t => t.Length > 0).Select(t => new Token(GetId(t.Chunk), t.Start, t.Length)).ToArray());
			}
			return result;
		}
	}

	/// <summary>
	/// A tokenized document with its text and symbol table, as it is stored (GetBytes) and
	/// handed to the views that replay it. The default value holds nothing.
	/// </summary>
	public readonly struct DocumentData
	{
		readonly Folding _Layout;
		readonly string _Text;
		readonly SymbolTable _Symbols;

		public DocumentData(Folding layout, string text, TokenKindTable cache)
		{
			_Layout = layout;
			_Text = text;
			_Symbols = cache?.GetSymbols() ?? new SymbolTable(null);
		}

		public Folding GetLayout() => _Layout ?? new Folding { TokenizedLines = null };
		public string GetText() => _Text;
		public SymbolTable GetTokens() => _Layout == null ? null : _Symbols;

		/// <summary>The tokens, foldings and symbol table in the stored form (the text is not included).</summary>
		public byte[] GetBytes()
		{
			using (var stream = new MemoryStream())
			{
				_Layout?.Write(stream, _Symbols);
				return stream.ToArray();
			}
		}
	}

	void Write(Stream stream, SymbolTable symbols)
	{
		using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
		{
			writer.Write(FormatVersion);
			writer.Write(LanguageKey ?? "");
			writer.Write(LanguageName ?? "");
			var lines = TokenizedLines ?? Array.Empty<Line>();
			writer.Write(lines.Length);
			foreach (var line in lines)
			{
				writer.Write(line.Tokens.Length);
				foreach (var token in line.Tokens)
				{
					writer.Write(token.Symbol);
					writer.Write(token.Start);
					writer.Write(token.Length);
				}
			}
			var foldings = Foldings ?? Array.Empty<FoldingDescriptor>();
			writer.Write(foldings.Length);
			foreach (var f in foldings)
			{
				writer.Write(f.Range.InclusiveStart.Line);
				writer.Write(f.Range.InclusiveStart.CharOffset);
				writer.Write(f.Range.ExclusiveEnd.Line);
				writer.Write(f.Range.ExclusiveEnd.CharOffset);
				writer.Write(f.Label ?? "");
				writer.Write(f.IsCollapsed);
			}
			var entries = symbols?.GetEntries().ToArray() ?? Array.Empty<KeyValuePair<int, SymbolInfo>>();
			writer.Write(entries.Length);
			foreach (var entry in entries)
			{
				writer.Write(entry.Key);
				writer.Write(entry.Value.Source ?? "");
				writer.Write(entry.Value.Name ?? "");
			}
		}
	}

	/// <summary>Reads a tokenized document stored by DocumentData.GetBytes.</summary>
	public static Folding Read(Stream stream, out SymbolTable symbols)
	{
		using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
		{
			int version = reader.ReadInt32();
			if (version != FormatVersion)
				throw new InvalidDataException("Unsupported tokenized document format " + version);
			var result = new Folding { LanguageKey = reader.ReadString(), LanguageName = reader.ReadString() };
			var lines = new Line[reader.ReadInt32()];
			for (int i = 0; i < lines.Length; i++)
			{
				var tokens = new Token[reader.ReadInt32()];
				for (int t = 0; t < tokens.Length; t++)
					tokens[t] = new Token(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
				lines[i] = new Line(tokens);
			}
			result.TokenizedLines = lines;
			var foldings = new FoldingDescriptor[reader.ReadInt32()];
			for (int i = 0; i < foldings.Length; i++)
			{
				var start = new SourceCoordinates(reader.ReadInt32(), reader.ReadInt32());
				var end = new SourceCoordinates(reader.ReadInt32(), reader.ReadInt32());
				string label = reader.ReadString();
				foldings[i] = new FoldingDescriptor(new SourceRange(start, end), label.Length == 0 ? null : label, reader.ReadBoolean());
			}
			result.Foldings = foldings;
			var table = new Dictionary<int, SymbolInfo>();
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
				table[reader.ReadInt32()] = new SymbolInfo(reader.ReadString(), reader.ReadString());
			symbols = new SymbolTable(table);
			return result;
		}
	}
}
