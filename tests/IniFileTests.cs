using System.IO;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class IniFileTests {
        [Fact]
        public void ChangesKeepEveryOtherLineAndTheLineEndings() {
            using (var folder = new LauncherFolder()) {
                string path = folder.PathOf("config.ini");
                File.WriteAllText(path, "; settings\r\n[Video]\r\nFXAA = 0\r\nInternalResolution=1\r\n# note\r\n\r\n[Game]\r\nIso=\r\n");
                var ini = new IniFile(path);
                // Section and key names match without regard to case.
                Assert.Equal("0", ini.Get("video", "fxaa", "x"));
                Assert.Equal("x", ini.Get("Video", "Missing", "x"));
                ini.Set("Video", "FXAA", "1");
                ini.Set("Video", "InternalResolution", "1");
                // A new key goes after the section's last key, ahead of its comment and blank
                // line.
                ini.Set("Video", "AnisotropicFiltering", "4");
                // A new section is appended after one blank line, in the file's CRLF endings.
                ini.Set("Mods", "Enabled", "a.pnach");
                ini.Save();
                Assert.Equal("; settings\r\n[Video]\r\nFXAA = 1\r\nInternalResolution=1\r\nAnisotropicFiltering=4\r\n# note\r\n\r\n[Game]\r\nIso=\r\n\r\n[Mods]\r\nEnabled=a.pnach\r\n",
                    File.ReadAllText(path));

                // Even with LF endings and a trailing blank line, the new section gets only one
                // blank line before it.
                File.WriteAllText(path, "[A]\nx=1\n\n");
                ini = new IniFile(path);
                ini.Set("A", "y", "2");
                ini.Set("B", "k", "v");
                ini.Save();
                Assert.Equal("[A]\nx=1\ny=2\n\n[B]\nk=v\n", File.ReadAllText(path));
            }
        }
    }
}
