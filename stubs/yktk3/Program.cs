// A stand-in for the game (yktk3.exe), which is a host program that can't be had here. It does
// only what the launcher asks of the game: --write-settings writes the default config.ini and
// controls.ini, and any other start looks for the disc and reports what it was started with.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

namespace Yktk3Game {
    internal static class Program {
        // controls.ini: each button of ControlsFile.Buttons, its keyboard key and its pad element.
        private static readonly string[,] Bindings = {
            {"Up", "Up", "DPadUp"}, {"Right", "Right", "DPadRight"}, {"Down", "Down", "DPadDown"}, {"Left", "Left", "DPadLeft"},
            {"Triangle", "I", "FaceNorth"}, {"Circle", "L", "FaceEast"}, {"Cross", "K", "FaceSouth"}, {"Square", "J", "FaceWest"},
            {"Select", "Backspace", "Back"}, {"Start", "Return", "Start"},
            {"L1", "Q", "LeftShoulder"}, {"L2", "1", "+LeftTrigger"}, {"R1", "E", "RightShoulder"}, {"R2", "3", "+RightTrigger"},
            {"L3", "2", "LeftStick"}, {"R3", "4", "RightStick"},
            {"LUp", "W", "-LeftY"}, {"LRight", "D", "+LeftX"}, {"LDown", "S", "+LeftY"}, {"LLeft", "A", "-LeftX"},
            {"RUp", "T", "-RightY"}, {"RRight", "H", "+RightX"}, {"RDown", "G", "+RightY"}, {"RLeft", "F", "-RightX"},
        };

        private static int Main(string[] args) {
            if (args.Contains("--write-settings")) {
                string dir = Environment.GetEnvironmentVariable("URBAN_USER_DIR");
                WriteSettings(string.IsNullOrEmpty(dir) ? Environment.CurrentDirectory : dir);
                return 0;
            }
            string disc = FindDisc();
            if (disc == null) {
                Console.Error.WriteLine("no disc image found");
                return 1;
            }
            Console.WriteLine("disc: " + disc);
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables()) {
                string name = (string)variable.Key;
                if (name.StartsWith("PS2X_") || name.StartsWith("URBAN_")) Console.WriteLine(name + "=" + variable.Value);
            }
            return 0;
        }

        // An existing file is never overwritten.
        private static void WriteSettings(string dir) {
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "config.ini");
            if (!File.Exists(config)) {
                File.WriteAllText(config, "[Game]\r\nIso=\r\n\r\n[Video]\r\nInternalResolution=1\r\nAnisotropicFiltering=0\r\nFXAA=0\r\n\r\n[Mods]\r\nEnabled=\r\n");
            }
            string controls = Path.Combine(dir, "controls.ini");
            if (File.Exists(controls)) return;
            StringBuilder text = new StringBuilder();
            for (int pad = 1; pad <= 2; pad++) {
                text.Append("[Pad" + pad + "]\r\n");
                for (int i = 0; i < Bindings.GetLength(0); i++) {
                    // The keyboard drives player 1 only; each player has a pad of their own.
                    if (pad == 1) text.Append(Bindings[i, 0] + " = Keyboard/" + Bindings[i, 1] + "\r\n");
                    text.Append(Bindings[i, 0] + " = SDL-" + (pad - 1) + "/" + Bindings[i, 2] + "\r\n");
                }
                text.Append("Deadzone = 0.00\r\nAxisScale = 1.33\r\nLargeMotorScale = 1\r\nSmallMotorScale = 1\r\n\r\n");
            }
            File.WriteAllText(controls, text.ToString());
        }

        // config.ini's [Game] Iso first, else the first .iso of the game folder beside the exe.
        private static string FindDisc() {
            string section = null;
            if (File.Exists("config.ini")) {
                foreach (string line in File.ReadAllLines("config.ini")) {
                    string t = line.Trim();
                    if (t.StartsWith("[")) section = t.Trim('[', ']');
                    else if (section == "Game" && t.StartsWith("Iso=") && t.Length > 4) return File.Exists(t.Substring(4)) ? t.Substring(4) : null;
                }
            }
            if (!Directory.Exists("game")) return null;
            return Directory.GetFiles("game", "*.iso").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }
    }
}
