/// <summary>
/// The body of a server's reply and its content type, attached to the status report of a request
/// that failed (StatusReport.ExtraObject), so that an error the server described can be shown
/// with its details (ErrorHint).
/// </summary>
public class ResponseContent
{
	public readonly string ContentType;
	public readonly string Response;

	public ResponseContent(string contentType, string response)
	{
		ContentType = contentType;
		Response = response;
	}
}
