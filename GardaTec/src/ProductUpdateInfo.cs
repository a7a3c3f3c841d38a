using System;
using System.IO;
using System.Net.Http;
using System.Xml.Serialization;

/// <summary>
/// What the update server says about the newest version (UpdateInfo.xml, cached in the updates
/// folder): the version number, the version as shown to the user, and where the installer is.
/// </summary>
[XmlRoot("ProductUpdateInfo")]
public class ProductUpdateInfo
{
	/// <summary>The version as System.Version parses it, e.g. "6.1.2.1234".</summary>
	[XmlElement("Version")]
	public string RawVersion;

	/// <summary>The version as the product names it to the user, e.g. "6.1 R2"; may be absent.</summary>
	[XmlElement("UserFriendlyVersion")]
	public string UserFriendlyVersion;

	/// <summary>The installer (or archive) to download.</summary>
	public string URL;

	/// <summary>The version to show to the user: the friendly form when the server gives one.</summary>
	[XmlIgnore]
	public string EffectiveUserFriendlyVersion => string.IsNullOrWhiteSpace(UserFriendlyVersion) ? RawVersion : UserFriendlyVersion;

	public override string ToString() => EffectiveUserFriendlyVersion;
}

/// <summary>The version of the running program, which the update check compares against.</summary>
public interface IVersionInfo
{
	Version GetVersion();
}

/// <summary>
/// Downloads over HTTP for the update check: a small reply as text, and an installer as a stream
/// (the stream's Length is the download size when the server tells it, else reading Length throws).
/// </summary>
public interface IWebTools
{
	string DownloadString(string url, CancelFlag cancel);
	Stream DownloadStream(HttpRequest request, CancelFlag cancel);
}

/// <summary>
/// IWebTools over HttpClient. The URL is the one the caller passes (from the product's settings);
/// a cancelled flag stops a download in progress.
/// </summary>
public class HttpWebTools : IWebTools
{
	static readonly HttpClient _Client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

	static HttpRequestMessage CreateMessage(HttpRequest request)
	{
		var msg = new HttpRequestMessage(request.PostBody == null ? HttpMethod.Get : HttpMethod.Post, request.Url);
		if (request.PostBody != null)
			msg.Content = new StringContent(request.PostBody);
		foreach (var h in request.Headers)
			msg.Headers.TryAddWithoutValidation(h.Name, h.Value);
		return msg;
	}

	public string DownloadString(string url, CancelFlag cancel)
	{
		using (var stream = DownloadStream(new HttpRequest(url, null), cancel))
		using (var reader = new StreamReader(stream))
			return reader.ReadToEnd();
	}

	public Stream DownloadStream(HttpRequest request, CancelFlag cancel)
	{
		var response = _Client.Send(CreateMessage(request), HttpCompletionOption.ResponseHeadersRead);
		response.EnsureSuccessStatusCode();
		return new DownloadedStream(response, cancel);
	}

	/// <summary>The body of a response, with the size the server announced and the caller's cancel flag.</summary>
	sealed class DownloadedStream : Stream
	{
		readonly HttpResponseMessage _Response;
		readonly Stream _Inner;
		readonly CancelFlag _Cancel;
		readonly long? _Length;
		long _Position;

		public DownloadedStream(HttpResponseMessage response, CancelFlag cancel)
		{
			_Response = response;
			_Inner = response.Content.ReadAsStream();
			_Cancel = cancel;
			_Length = response.Content.Headers.ContentLength;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => _Length ?? throw new NotSupportedException("The server did not announce the download size");
		public override long Position { get => _Position; set => throw new NotSupportedException(); }

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_Cancel?.WasCancelled() == true)
				throw new OperationCanceledException();
			int done = _Inner.Read(buffer, offset, count);
			_Position += done;
			return done;
		}

		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_Inner.Dispose();
				_Response.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}

/// <summary>Helpers for copying binary data.</summary>
public static class BinaryTools
{
	/// <summary>
	/// Copies the rest of source to destination, reporting (bytes copied, total size) after each
	/// block; the total is -1 when the source does not know its length.
	/// </summary>
	public static long CopyData(Stream source, Stream destination, Action<long, long> progress = null, int blockSize = 65536)
	{
		long total;
		try
		{
			total = source.Length;
		}
		catch (NotSupportedException)
		{
			total = -1;
		}
		var buffer = new byte[blockSize];
		long done = 0;
		int n;
		while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
		{
			destination.Write(buffer, 0, n);
			done += n;
			progress?.Invoke(done, total);
		}
		return done;
	}
}
