using System.Xml;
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
    }
}
