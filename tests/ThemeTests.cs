/*
 * Loads the embedded Theme.xaml and maps each x:Key to what its element is, with styles recorded
 * together with their TargetType. It then asserts that every key the code looks up exists and has
 * the expected kind.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class ThemeTests {
        [Fact]
        public void ThemeHoldsEveryKeyTheCodeLooksUp() {
            XDocument theme;
            using (Stream stream = typeof(Launcher).Assembly.GetManifestResourceStream("Theme.xaml")) theme = XDocument.Load(stream);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Assert.Equal("ResourceDictionary", theme.Root.Name.LocalName);
            // ToDictionary throws on a repeated or missing x:Key, so either one fails the test
            // before any assertion runs.
            var kinds = theme.Root.Elements().ToDictionary(e => (string)e.Attribute(x + "Key"),
                e => e.Name.LocalName == "Style" ? "Style " + (string)e.Attribute("TargetType") : e.Name.LocalName);

            foreach (string brush in new[] { "Text", "SubText", "Muted", "Line", "Accent", "Accent2", "AccentSoft", "Good", "Warn", "Bad" })
                Assert.Equal("SolidColorBrush", kinds[brush]);
            Assert.Equal("LinearGradientBrush", kinds["PlayGradient"]);
            Assert.Equal("FontFamily", kinds["UiFont"]);
            Assert.Equal("FontFamily", kinds["TitleFont"]);
            foreach (string text in new[] { "H1", "H2", "Body", "Caption", "Icon" }) Assert.Equal("Style TextBlock", kinds[text]);
            Assert.Equal("Style Border", kinds["Card"]);
            Assert.Equal("Style Border", kinds["Chip"]);
            Assert.Equal("Style RadioButton", kinds["Nav"]);
            Assert.Equal("Style CheckBox", kinds["Switch"]);
            foreach (string button in new[] { "PlayButton", "AccentButton", "ChromeButton", "CloseButton" }) Assert.Equal("Style Button", kinds[button]);
            // 10 brushes, 1 gradient, 2 fonts, 5 text styles, 2 border styles, Nav, Switch and 4
            // button styles make 26, so this proves the theme has no keys beyond those checked.
            Assert.Equal(26, kinds.Count);
        }
    }
}
