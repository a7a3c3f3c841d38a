using System;
using System.Linq;

/// <summary>An HTTP request: the URL, the body that is posted (null for a GET), and the headers.</summary>
public class HttpRequest
{
	public HttpRequest(string url, string postBody, HttpHeader[] headers = null)
	{
		Url = url;
		PostBody = postBody;
		Headers = headers ?? Array.Empty<HttpHeader>();
	}

	public string Url { get; }
	public string PostBody { get; }
	public HttpHeader[] Headers { get; }

	/// <summary>The request as a log may show it: secret header values are left out.</summary>
	public override string ToString() => (PostBody == null ? "GET " : "POST ") + Url + string.Concat(Headers.Select(h => "\n" + h));

	public class HttpHeader
	{
		public HttpHeader(string name, string value, bool isSecret)
		{
			Name = name;
			Value = value;
			IsSecret = isSecret;
		}

		public string Name { get; }
		public string Value { get; }
		/// <summary>The value holds a key or a password and is not shown in logs.</summary>
		public bool IsSecret { get; }

		public override string ToString() => Name + ": " + (IsSecret ? "***" : Value);
	}
}

/// <summary>How the AI clients reach their services: it opens the response stream of a request.</summary>
public interface ChatClientContext
{
	System.IO.Stream OpenStream(HttpRequest request, CancellationRegistration registration);
}
