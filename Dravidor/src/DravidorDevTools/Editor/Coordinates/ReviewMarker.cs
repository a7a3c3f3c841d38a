using Dravidor.GUI.Portable.AdvancedEditor;

namespace DravidorDevTools.Editor.Coordinates
{
	/// <summary>
	/// A place in a reviewed document that follows its line while the text is edited: the line
	/// object, a position inside it, and an offset into the line.
	/// </summary>
	public class ReviewMarker
	{
		public ReviewMarker(object line, object position, int offset)
		{
			Source = line;
			Position = position;
			Offset = offset;
		}

		/// <summary>The line object the marker is attached to (the editor's TextLine).</summary>
		public object Source { get; }
		public object Position { get; }
		public int Offset { get; }

		/// <summary>The index of the line the marker is on; -1 when it has no line.</summary>
		public int Line => (Source as TextLine)?.Index ?? -1;

		public bool IsValid() => Line >= 0;

		public override string ToString() => IsValid() ? (Line + 1) + ":" + Offset : "(invalid)";
	}
}
