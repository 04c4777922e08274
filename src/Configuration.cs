/*
 * Gives the launcher read and write access to three INI files in its own folder, through IniFile,
 * which keeps every line as read and rewrites only the lines it changes. Each Config or State call
 * opens a fresh IniFile and reads the whole file, so nothing is cached between calls. Each setter
 * saves at once. Constructing a Launcher first asks Game to write default settings and only then
 * creates its GameRunner with itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Yktk3Launcher {
    /// <summary>
    /// 게임 옆에서 설정을 읽고 쓰는 진입점입니다. 설정은 config.ini, 컨트롤러는 controls.ini, 런처의 기록은 launcher.ini에 둡니다.
    /// </summary>
    public class Launcher {
        public readonly string Dir;
        public readonly GameRunner Runner;

        public Launcher(string dir) {
            Dir = dir;
            // Runs before anything reads the files. Game.WriteDefaultSettings returns at once when
            // both config.ini and controls.ini already exist.
            Game.WriteDefaultSettings(dir);
            Runner = new GameRunner(this);
        }

        public string ConfigPath { get { return Path.Combine(Dir, "config.ini"); } }
        public string ControlsPath { get { return Path.Combine(Dir, "controls.ini"); } }
        public string StatePath { get { return Path.Combine(Dir, "launcher.ini"); } }
        public string ModsDir { get { return Path.Combine(Dir, "mods"); } }
        public string LogsDir { get { return Path.Combine(Dir, "logs"); } }
        public string CardsDir { get { return Path.Combine(Dir, "memcards"); } }
        public string Exe { get { return Path.Combine(Dir, Game.Exe); } }

        /// <summary>
        /// Reparses config.ini on every call. The fallback comes back when the section or the key
        /// is absent.
        /// </summary>
        public string Config(string section, string key, string fallback = "") { return new IniFile(ConfigPath).Get(section, key, fallback); }
        /// <summary>
        /// This is a read-modify-write. It reloads the file just before changing one line and
        /// writes every line back.
        /// </summary>
        public void SetConfig(string section, string key, string value) { var f = new IniFile(ConfigPath); f.Set(section, key, value); f.Save(); }

        public string State(string key, string fallback = "") { return new IniFile(StatePath).Get("Launcher", key, fallback); }
        public void SetState(string key, string value) { var f = new IniFile(StatePath); f.Set("Launcher", key, value); f.Save(); }

        /// <summary>
        /// A non-empty Iso setting wins. Otherwise Disc.Find searches game folders and may return
        /// null.
        /// </summary>
        public string DiscImage { get { return Config("Game", "Iso", "").Length > 0 ? Config("Game", "Iso", "") : Disc.Find(Dir); } }

        public void AddPlayTime(TimeSpan time) {
            // A missing or unparsable count leaves seconds at 0 through TryParse, so the total
            // restarts instead of throwing.
            long seconds; long.TryParse(State("PlayTimeSeconds", "0"), out seconds);
            // Fractions are truncated. For example, 100 stored seconds plus a 90.7-second session
            // store 190.
            SetState("PlayTimeSeconds", (seconds + (long)time.TotalSeconds).ToString());
            SetState("LastPlayed", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        }
    }

    /// <summary>
    /// PCSX2의 INI와 같은 모양 — [Section]과 Key=Value가 줄 단위로 있다. 바꾸지 않은 줄은 그대로 두고 저장한다.
    /// 파일은 시스템 기본 코드 페이지로 읽고 저장한다(UTF-8이면 BOM 없이).
    /// </summary>
    public class IniFile {
        public readonly static Encoding FileEncoding = Encoding.Default.CodePage == 65001 ? (Encoding)new UTF8Encoding(false) : Encoding.Default;
        private readonly string path;
        public readonly List<string> Lines = new List<string>();
        private string newline = "\r\n";

        public IniFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path, FileEncoding);
            // CRLF is kept if the file contains any CRLF or has no LF at all. Only a file with LF
            // and no CRLF is saved with LF.
            newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
            Lines.AddRange(text.Split('\n').Select(line => line.TrimEnd('\r')));
            // A trailing newline leaves an empty last element after the split. It is dropped here
            // because Save appends one newline again.
            if (Lines.Count > 0 && Lines[Lines.Count - 1].Length == 0) Lines.RemoveAt(Lines.Count - 1);
        }

        public static string SectionName(string line) {
            string t = line.Trim();
            // Returns the trimmed text between the brackets, or null for any other line. For
            // example, "[ Pad1 ]" gives "Pad1".
            return t.StartsWith("[") && t.EndsWith("]") ? t.Substring(1, t.Length - 2).Trim() : null;
        }

        /// <summary>섹션의 값이 있는 줄 범위 [start, end). 값이 한 줄도 없으면 start는 제목 다음 줄이다.</summary>
        public void SectionRange(string section, out int start, out int end) {
            // Both values stay -1 when the section is absent. The scan stops at the first header
            // after a match, so only the first of duplicate sections is seen.
            start = end = -1;
            for (int i = 0; i < Lines.Count; i++) {
                string name = SectionName(Lines[i]);
                if (name != null) {
                    if (start >= 0) { end = i; return; }
                    if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase)) start = i + 1;
                }
            }
            if (start >= 0) end = Lines.Count;
        }

        public static bool KeyValue(string line, out string key, out string value) {
            key = value = null;
            string t = line.Trim();
            int eq = t.IndexOf('=');
            // Blank lines, lines starting with # or ;, and lines with no '=' or a leading '=' are
            // rejected. For example, " Up = Keyboard/W " gives key "Up" and value "Keyboard/W".
            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";") || eq <= 0) return false;
            key = t.Substring(0, eq).Trim(); value = t.Substring(eq + 1).Trim();
            return true;
        }

        private int Find(string section, string key, out int insertAt) {
            int start, end; SectionRange(section, out start, out end);
            // insertAt starts at the line after the header and moves past each key/value line. A
            // new key therefore lands after the last value, not after trailing comments or blanks.
            // It stays -1 when the section is absent, and the i >= 0 guard skips the loop.
            insertAt = start;
            for (int i = start; i >= 0 && i < end; i++) {
                string k, v;
                if (KeyValue(Lines[i], out k, out v)) {
                    insertAt = i + 1;
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            return -1;
        }

        public string Get(string section, string key, string fallback) {
            int at; int line = Find(section, key, out at); string k, v;
            return line < 0 || !KeyValue(Lines[line], out k, out v) ? fallback : v;
        }

        /// <summary>값을 바꾼다 — 이미 있으면 그 줄만, 없으면 섹션의 마지막 값 뒤에 한 줄을 넣는다.</summary>
        public void Set(string section, string key, string value) {
            int at; int line = Find(section, key, out at);
            if (line >= 0) {
                int eq = Lines[line].IndexOf('=');
                // An unchanged value leaves the line untouched, so its spacing and formatting
                // survive.
                if (Lines[line].Substring(eq + 1).Trim() != value) {
                    // Keeps everything up to '=' and copies a single space after it when the
                    // character before '=' is a space. So "Key = old" becomes "Key = new", and
                    // "Key=old" becomes "Key=new".
                    Lines[line] = Lines[line].Substring(0, eq + 1) + (Lines[line].Substring(eq - 1, 1) == " " ? " " : "") + value;
                }
                return;
            }
            // A missing section gets its header appended at the end of the file. A blank separator
            // line goes first unless the last line is already blank.
            if (at < 0) {
                if (Lines.Count > 0 && Lines[Lines.Count - 1].Trim().Length > 0) Lines.Add("");
                Lines.Add("[" + section + "]"); at = Lines.Count;
            }
            Lines.Insert(at, key + "=" + value);
        }

        /// <summary>
        /// Always ends the file with one newline, in the style detected on load.
        /// </summary>
        public void Save() { File.WriteAllText(path, string.Join(newline, Lines) + newline, FileEncoding); }
    }
}
