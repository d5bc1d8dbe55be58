// The add-on's host files as the installer ships them: CorelDRAW applies AppUI.xslt and UserUI.xslt
// to its UI configuration.
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using GarmeLix;
using Xunit;

namespace BeldeRix.Tests
{
    public sealed class AddonTests
    {
        /// <summary>
        /// Toolbar is the guid that the add-on's command bar must carry in the output, and Standard
        /// is the guid of the toolbar it is docked after; both are matched literally in the XPath
        /// queries below.
        /// </summary>
        private const string Toolbar = "4b44d8c8-56b5-4ecb-9a9a-2e61ac972401";
        private const string Standard = "c2b44f69-6dec-444e-a37e-5dbf7ff43dae";

        /// <summary>
        /// Loads the stylesheet from the installer assembly's embedded resources, named "payload."
        /// plus the file name, so the tests check exactly what the installer ships; then it
        /// transforms the given XML with no arguments and parses the result.
        /// </summary>
        private static XmlDocument Transform(string stylesheet, string xml)
        {
            var transform = new XslCompiledTransform();
            using (Stream style = typeof(InstallerEngine).Assembly.GetManifestResourceStream("payload." + stylesheet))
            using (XmlReader reader = XmlReader.Create(style))
            {
                transform.Load(reader);
            }
            var output = new StringWriter();
            using (XmlReader input = XmlReader.Create(new StringReader(xml)))
            {
                transform.Transform(input, null, output);
            }
            var document = new XmlDocument();
            document.LoadXml(output.ToString());
            return document;
        }

        [Fact]
        public void AppUiDeclaresTheToolbarHostingToolbarHost()
        {
            // The existing itemData with guid x must still be there, so the transform adds to the
            // items instead of replacing them.
            XmlDocument ui = Transform("AppUI.xslt", "<uiConfig><items><itemData guid='x' /></items><commandBars /></uiConfig>");
            Assert.NotNull(ui.SelectSingleNode("/uiConfig/items/itemData[@guid='x']"));
            var host = (XmlElement)ui.SelectSingleNode("/uiConfig/items/itemData[@type='wpfhost']");
            Assert.Equal("Addons\\BeldeRix\\BeldeRix.dll,BeldeRix.ToolbarHost", host.GetAttribute("hostedType"));
            // The toolbar item refers to the host by the guid the transform gave it, so the test
            // reads that guid back rather than fixing it.
            Assert.NotNull(ui.SelectSingleNode("/uiConfig/commandBars/commandBarData[@guid='" + Toolbar + "']/toolbar/item[@guidRef='" + host.GetAttribute("guid") + "']"));
        }

        [Fact]
        public void UserUiDocksTheToolbarAfterTheStandardToolbarOnce()
        {
            // There are three layouts: the main frame is found by guidRef with the standard
            // toolbar inside a dock, SDI by guid with it directly inside, and Other-layout must be
            // left alone.
            string xml = "<uiConfig><frame>" +
                "<container guidRef='Framework_MainFrame-layout'><dock><toolbar guidRef='" + Standard + "' /><toolbar guidRef='other' /></dock></container>" +
                "<container guid='Framework_SDI-layout'><toolbar guidRef='" + Standard + "' /></container>" +
                "<container guid='Other-layout'><toolbar guidRef='" + Standard + "' /></container></frame></uiConfig>";
            XmlDocument ui = Transform("UserUI.xslt", xml);
            // following-sibling::toolbar[1] requires the add-on toolbar to come immediately after
            // the standard one, with the dock and size attributes exactly as written.
            XmlNodeList placed = ui.SelectNodes("//toolbar[@guidRef='" + Standard + "']/following-sibling::toolbar[1][@guidRef='" + Toolbar + "' and @dock='top' and @dockHost.size='(514,40)']");
            Assert.Equal(2, placed.Count);
            Assert.Null(ui.SelectSingleNode("//container[@guid='Other-layout']/toolbar[@guidRef='" + Toolbar + "']"));
            // Transforming the output a second time still gives two, so running the transform
            // again adds no duplicate.
            Assert.Equal(2, Transform("UserUI.xslt", ui.OuterXml).SelectNodes("//toolbar[@guidRef='" + Toolbar + "']").Count);
        }
    }
}
