using DravidorDevTools.Parsing.BuildLog;

public partial class MessageTracker
{
	// A message the document's own source (the quick background check) already holds: its
	// record is built from the message, so it matches the log's messages by file, line and kind.
	partial class ExistingMessage
	{
		public ExistingMessage(SourceMessage message)
			: base(new BuildMessageRecord
			{
				PrimaryLocation = new SourceLocation(message.Path, null, message.Range.InclusiveStart.Line, message.Range.InclusiveStart.CharOffset),
				Text = message.Text,
				Type = ConvertToType(message.Kind),
			}, message.Range)
		{
		}
	}
}
