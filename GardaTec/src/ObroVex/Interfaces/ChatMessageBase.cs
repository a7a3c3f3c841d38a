/*
 * Chat message types for a conversation stored with XmlSerializer. Each message records its origin
 * and a known token count, and text messages can carry JSON metadata.
 */
using System.Xml.Serialization;

using DravidorDevTools.FileFormats;

namespace ObroVex.Interfaces
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read both derived types through a ChatMessageBase
    /// reference.
    /// </summary>
    [XmlInclude(typeof(TextChatMessage))]
    [XmlInclude(typeof(ToolChatMessage))]
    public abstract class ChatMessageBase
    {
        public ChatMessageOrigin Origin;
        public int TokenCountIfKnown;

        public override string ToString() => GetType().Name + " [" + Origin.ToString() + "]";
    }

    public class TextChatMessage : ChatMessageBase
    {
        public string Text;

        /// <summary>
        /// Only the Metadata string is serialized; the parsed form is rebuilt from it on load.
        /// </summary>
        [XmlIgnore]
        public JSONObject.Dictionary ParsedMetadata;

        public string Metadata
        {
            get => ParsedMetadata?.Format(default(JSONObject.FormatFlags));
            set
            {
                // If parsing throws, the exception is swallowed and the previous ParsedMetadata is
                // kept. JSON that is not an object gives null through the cast.
                try
                {
                    if (value == null)
                        ParsedMetadata = null;
                    else
                        ParsedMetadata = JsonParser.Parse(value) as JSONObject.Dictionary;
                }
                catch
                {
                }
            }
        }
    }

    public class ToolChatMessage : ChatMessageBase
    {
        public string CallID;
        public string Text;
    }
}
