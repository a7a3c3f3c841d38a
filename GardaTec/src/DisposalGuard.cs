using System;

/// <summary>
/// Disposes a value when the scope ends, unless the value was released first (handed on to an
/// owner that keeps it).
/// </summary>
public static class DisposalGuard
{
	public static Scope<T> Create<T>(T value) => new Scope<T>(value);

	public sealed class Scope<T> : IDisposable
	{
		readonly T _Value;
		bool _Released;

		public Scope(T value)
		{
			_Value = value;
		}

		public T GetValue() => _Value;

		public T Release()
		{
			_Released = true;
			return _Value;
		}

		public void Dispose()
		{
			if (!_Released)
				(_Value as IDisposable)?.Dispose();
		}
	}
}

public static class TextHelper
{
	/// <summary>
	/// The whitespace that the line starts with; null for a line that is empty or blank.
	/// </summary>
	public static string GetIndentation(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
			return null;
		int i = 0;
		while (char.IsWhiteSpace(line[i]))
			i++;
		return line.Substring(0, i);
	}

	/// <summary>
	/// The line without its line break ("\r\n", "\n" or "\r").
	/// </summary>
	public static string StripLineEnding(string line) => line?.TrimEnd('\r', '\n');
}

/// <summary>
/// Opens the virtual documents (views that are no files) of a kind of request: the document
/// object that the shell's virtual document window shows.
/// </summary>
public interface IVirtualDocumentProvider<TRequest>
{
	IDocument OpenVirtualDocument(TRequest request);
}
