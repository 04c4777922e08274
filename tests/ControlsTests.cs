using System.IO;
using System.Windows.Input;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class ControlsTests {
        [Fact]
        public void BindingsAreWrittenBesideTheSameButton() {
            using (var folder = new LauncherFolder()) {
                string path = folder.PathOf("controls.ini");
                File.WriteAllText(path, "[Pad1]\nCross = SDL-0/FaceSouth\nSquare = Keyboard/J\nDeadzone = 0.10\n\n[Pad2]\nCross = SDL-1/FaceSouth\n");
                var file = new ControlsFile(path);
                // The bool picks the keyboard line or the pad line, and both may stand under one
                // button.
                file.Set(1, "Cross", true, "Keyboard/K");
                file.Set(1, "Square", false, "SDL-0/FaceWest");
                file.Set(1, "Circle", false, "SDL-0/FaceEast");
                file.Set(1, "Cross", false, "SDL-0/FaceNorth");
                file.Set(3, "Start", true, "Keyboard/Return");
                file.Save();
                // The keyboard line goes before the pad line, a new button goes at the end of its
                // section, and a new section follows the last one with no blank line.
                Assert.Equal("[Pad1]\nCross = Keyboard/K\nCross = SDL-0/FaceNorth\nSquare = Keyboard/J\nSquare = SDL-0/FaceWest\nDeadzone = 0.10\nCircle = SDL-0/FaceEast\n\n"
                    + "[Pad2]\nCross = SDL-1/FaceSouth\n[Pad3]\nStart = Keyboard/Return\n", File.ReadAllText(path));

                // Null clears only the kind it is given.
                file.Set(1, "Cross", true, null);
                Assert.Null(file.Get(1, "Cross", true));
                Assert.Equal("SDL-0/FaceNorth", file.Get(1, "Cross", false));
                Assert.Equal("SDL-1/FaceSouth", file.Get(2, "Cross", false));
            }
        }

        [Fact]
        public void DeviceAndSettingsAreKeptPerPlayer() {
            using (var folder = new LauncherFolder()) {
                string path = folder.PathOf("controls.ini");
                File.WriteAllText(path, "[Pad1]\nUp = Keyboard/Up\nUp = SDL-1/DPadUp\nDown = SDL-1/DPadDown\nLeft = SDL-0/DPadLeft\nDeadzone = 0.10\n\n[Pad2]\nUp = Keyboard/W\n");
                var file = new ControlsFile(path);
                // Pad1 mixes SDL-1 and SDL-0 lines and reads as 1. Pad2 has only keyboard lines
                // and gives -1.
                Assert.Equal(1, file.Device(1));
                Assert.Equal(-1, file.Device(2));
                // Every SDL index in the player's pad lines is rewritten, and keyboard lines stay
                // as they are.
                file.SetDevice(1, 3);
                Assert.Equal("SDL-3/DPadLeft", file.Get(1, "Left", false));
                Assert.Equal("Keyboard/Up", file.Get(1, "Up", true));

                // A setting that is present wins over the fallback given.
                Assert.Equal("0.10", file.Setting(1, "Deadzone", "0"));
                Assert.Equal("1.33", file.Setting(1, "AxisScale", "1.33"));
                file.SetSetting(1, "Deadzone", "0.20");
                // A new setting goes right under the section header, unlike a new binding.
                file.SetSetting(1, "AxisScale", "1.50");
                // Player 4 has no section, so nothing is written for it.
                file.SetSetting(4, "AxisScale", "1.50");
                file.Save();
                Assert.Equal("[Pad1]\nAxisScale = 1.50\nUp = Keyboard/Up\nUp = SDL-3/DPadUp\nDown = SDL-3/DPadDown\nLeft = SDL-3/DPadLeft\nDeadzone = 0.20\n\n[Pad2]\nUp = Keyboard/W\n",
                    File.ReadAllText(path));
            }
        }

        [Fact]
        public void BindingsAreShownAsThePlayerKnowsThem() {
            Assert.Equal("—", ControlsFile.Show(null, null));
            Assert.Equal("Enter", ControlsFile.Show("Keyboard/Return", null));
            Assert.Equal("Q", ControlsFile.Show("Keyboard/Q", null));
            // A pad that isn't connected gets Xbox labels; another pad than the player's is named.
            Assert.Equal("A", ControlsFile.Show("SDL-0/FaceSouth", null, 0));
            // Pads are numbered from one in the label, so SDL-1 shows as 패드2.
            Assert.Equal("패드2 · LT", ControlsFile.Show("SDL-1/+LeftTrigger", null, 0));
            Assert.Equal("Mouse/Left", ControlsFile.Show("Mouse/Left", null));
            // The second argument picks the label set.
            Assert.Equal("×", PadReader.Friendly("FaceSouth", 5));
            Assert.Equal("Create", PadReader.Friendly("Back", 6));
            Assert.Equal("ZL", PadReader.Friendly("+LeftTrigger", 7));

            Assert.Equal("A", ControlsFile.KeyName(Key.A));
            Assert.Equal("5", ControlsFile.KeyName(Key.D5));
            Assert.Equal("Keypad+5", ControlsFile.KeyName(Key.NumPad5));
            Assert.Equal("F12", ControlsFile.KeyName(Key.F12));
            Assert.Equal("Comma", ControlsFile.KeyName(Key.OemComma));
            Assert.Null(ControlsFile.KeyName(Key.Escape));
        }
    }
}
