/*
 * Describes a new session at one file offset, or extra offsets for an existing session; XmlInclude
 * lets XmlSerializer write both subtypes through the base type.
 */
using System.Xml.Serialization;

namespace ObroVex.Engine
{
	[XmlInclude(typeof(NewSession))]
	[XmlInclude(typeof(AddScopesToSession))]
	public abstract class RemoteScopeRequest
	{
		public class RequestedScope
		{
			public string FilePath;
			public int Offset;
		}

		public class NewSession : RemoteScopeRequest
		{
			public RequestedScope PrimaryScope;
		}

		public class AddScopesToSession : RemoteScopeRequest
		{
			public RequestedScope[] Scopes;
		}
	}
}
