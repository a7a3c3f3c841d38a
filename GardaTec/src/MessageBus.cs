using System;
using System.IO;

/// <summary>
/// The IDE's access to the web: the update check's downloads and the requests of the AI clients.
/// </summary>
public interface IMessageBus
{
	/// <summary>
	/// Opens the response of the request; the registration cancels the download in progress.
	/// </summary>
	Stream OpenStream(HttpRequest request, CancellationRegistration registration);
	string DownloadText(string url, CancelFlag cancel);
}

public class MessageBus : HttpWebTools, IMessageBus
{
	public Stream OpenStream(HttpRequest request, CancellationRegistration registration)
	{
		var flag = new CancelledFlag();
		registration?.RegisterCancelCallback(flag.Set, true);
		return DownloadStream(request, flag);
	}

	public string DownloadText(string url, CancelFlag cancel) => DownloadString(url, cancel);

	class CancelledFlag : CancelFlag
	{
		volatile bool _Cancelled;
		public void Set() => _Cancelled = true;
		public bool WasCancelled() => _Cancelled;
	}
}
