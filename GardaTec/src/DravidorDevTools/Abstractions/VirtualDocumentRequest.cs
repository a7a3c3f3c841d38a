namespace DravidorDevTools.Abstractions
{
	/// <summary>
	/// What a document that is not a file shows (a settings page, a summary of a debug session...).
	/// Requests that name the same document give the same canonical string, under which the
	/// opened document is found again. The kinds of request are nested classes.
	/// </summary>
	public abstract partial class VirtualDocumentRequest
	{
		public abstract string ToCanonicalString();

		public override string ToString() => ToCanonicalString();

		/// <summary>A document made by a factory that is registered for the whole IDE under an ID.</summary>
		public sealed class Global : VirtualDocumentRequest
		{
			public readonly string GlobalFactoryID;
			public readonly string Path;

			public Global(string globalFactoryID, string path)
			{
				GlobalFactoryID = globalFactoryID;
				Path = path;
			}

			public override string ToCanonicalString() => "global:" + GlobalFactoryID + "/" + Path;
		}
	}
}
