using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DravidorDevTools.Editor.Interfaces;
using Xunit;

namespace Dravidor.Tests
{
    public class SettingsTests
    {
        public class Colors
        {
            public string Accent = "blue";
            public int BorderWidth = 1;
        }

        [Fact]
        public void SettingsGivenAsXmlReachTheRegisteredContainer()
        {
            var globals = new PlatformSettings();
            var colors = globals.GetThemeChunk<Colors>();
            var doc = new XmlDocument();
            doc.LoadXml("<Theme><Folder name=\"Colors\"><Accent>red</Accent><BorderWidth>3</BorderWidth></Folder></Theme>");
            globals.LoadFromNode(doc.DocumentElement);
            Assert.Equal(("red", 3), (colors.Accent, colors.BorderWidth));
        }

        [Fact]
        public void EditingParametersAreStoredAndReadBackAsXml()
        {
            var serializer = new XmlSerializer(typeof(EditingParameters));
            var text = new StringWriter();
            serializer.Serialize(text, new EditingParameters(8, true));
            var read = (EditingParameters)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal((8, true), (read.Indentation.TabSize, read.Indentation.UseTabs));
            Assert.Equal(4, EditingParameters.Default.Indentation.TabSize);
        }
    }
}
