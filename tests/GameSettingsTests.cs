using System.IO;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class GameSettingsTests {
        [Fact]
        public void LauncherHasTheGameWriteOnlyMissingSettings() {
            // With the game copied in, making a Launcher has the game write config.ini and
            // controls.ini.
            using (var folder = new LauncherFolder(true)) {
                var launcher = new Launcher(folder.Dir);
                Assert.True(File.Exists(launcher.ConfigPath));
                Assert.True(File.Exists(launcher.ControlsPath));
            }
            using (var folder = new LauncherFolder(true)) {
                // An existing config.ini stays byte for byte, CRLF included, and only the missing
                // controls file is made.
                File.WriteAllText(folder.PathOf("config.ini"), "[Game]\r\nIso=mine.iso\r\n");
                var launcher = new Launcher(folder.Dir);
                Assert.True(File.Exists(launcher.ControlsPath));
                Assert.Equal("[Game]\r\nIso=mine.iso\r\n", File.ReadAllText(launcher.ConfigPath));
            }
        }

        [Fact]
        public void ResetBringsBackTheGamesBindingsForOnePlayer() {
            using (var folder = new LauncherFolder(true)) {
                var launcher = new Launcher(folder.Dir);
                // This is read before any change, so it holds the game's own default text.
                string original = File.ReadAllText(launcher.ControlsPath);
                var file = new ControlsFile(launcher.ControlsPath);
                file.Set(1, "Cross", true, "Keyboard/Z");
                file.Set(1, "Circle", false, "SDL-0/FaceNorth");
                file.SetSetting(1, "Deadzone", "0.30");
                file.Set(2, "Start", false, "SDL-1/Back");
                file.Save();

                file = new ControlsFile(launcher.ControlsPath);
                file.Reset(1, Defaults.Controls(launcher));
                file.Save();
                // Player 1 is back to the game's own lines; player 2 keeps its change.
                Assert.Equal(original.Replace("Start = SDL-1/Start", "Start = SDL-1/Back"), File.ReadAllText(launcher.ControlsPath));
            }
        }
    }
}
