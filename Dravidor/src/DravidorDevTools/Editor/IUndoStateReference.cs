namespace DravidorDevTools.Editor
{
	/// <summary>A state of a text that the later edits can be undone back to.</summary>
	public interface IUndoStateReference
	{
		void RevertToState();
		/// <summary>The text was changed after the state was taken.</summary>
		bool HasEditsSince { get; }
	}
}
