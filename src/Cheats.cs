/*
 * Reads and writes the launcher's cheat patch files and the tab-separated index files kept beside
 * them. List scans the loose patch files in the mods folder, and Functions reads a tab-separated
 * index that names patch files by relative path. Both use ChangesCode to flag files whose patches
 * write into a set address range. They flag such a file as compiled only when its SHA-256 matches
 * the entry that CompiledFiles reads from cheats_native.txt. EnabledNames and SetEnabled keep the
 * enabled set as one semicolon-joined config value, and Import copies or unzips new patch files
 * into the mods folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Yktk3Launcher {
    public class CheatFile {
        public string Name, Path, Description;
        public int Patches;
        public bool Code, Compiled;
    }
    public class CheatFunction : CheatFile {
        public string Category, Title, Japanese, Note;
    }
    /// <summary>
    /// One editable value row from the value index, with the file and address it belongs to, its
    /// allowed range and its optional list of choices.
    /// </summary>
    public class CheatParam {
        public string File, Address, Label, Kind, DefaultText;
        public long Min, Max, Default;
        public bool Lockable;
        public string[] Options = new string[0];
    }
    public static class Cheats {
        /// <summary>
        /// Expected columns are file, address, label, min, max, default, kind, then an optional
        /// lockable flag and optional '|'-separated options. A missing index gives an empty list.
        /// </summary>
        public static List<CheatParam> Params(Launcher launcher) {
            var list = new List<CheatParam>();
            string file = Path.Combine(launcher.ModsDir, "기능별", "값.tsv");
            if (!File.Exists(file)) return list;
            foreach (var ln in File.ReadAllLines(file, Encoding.UTF8)) {
                if (ln.StartsWith("#") || ln.Trim().Length == 0) continue;
                var p = ln.Split('\t');
                long min, max, def;
                // A row needs seven columns and numeric min and max, or it is dropped. An
                // unparsable default becomes 0, while DefaultText keeps the raw text.
                if (p.Length >= 7 && long.TryParse(p[3], out min) && long.TryParse(p[4], out max)) {
                    if (!long.TryParse(p[5], out def)) def = 0;
                    list.Add(new CheatParam{ File = p[0], Address = p[1], Label = p[2], Min = min,
                        Max = max, Default = def, Kind = p[6], DefaultText = p[5], Lockable = p.Length > 7 && p[7] == "1",
                        Options = p.Length > 8 && p[8].Length > 0 ? p[8].Split('|') : new string[0] });
                }
            }
            return list;
        }
        public static List<string> EnabledNames(Launcher launcher) {
            // Blank entries are dropped, so "a.pnach;;b.pnach; " yields two names.
            return launcher.Config("Mods", "Enabled", "").Split(';').Select(n => n.Trim())
                .Where(n => n.Length > 0).ToList();
        }
        public static void SetEnabled(Launcher launcher, IEnumerable<string> names) {
            // Duplicates are removed case-insensitively, keeping the first spelling.
            launcher.SetConfig("Mods", "Enabled", string.Join(";", names.Distinct(StringComparer.OrdinalIgnoreCase)));
        }
        private static bool ChangesCode(string path) {
            foreach (var ln in File.ReadLines(path, Encoding.UTF8)) {
                // Drops anything after "//" and a leading byte-order mark before testing the line.
                string s = ln.Split(new []{"//"}, StringSplitOptions.None)[0].Trim().TrimStart('\uFEFF');
                if (!s.StartsWith("patch", StringComparison.OrdinalIgnoreCase) || s.IndexOf('=') < 0) continue;
                // For "patch=1,EE,20123456,extended,0" the fields after '=' are 1, EE, 20123456,
                // extended, 0, so f[2] is the hex address and f[3] the value type.
                var f = s.Substring(s.IndexOf('=') + 1).Split(',');
                if (f.Length < 5 || !f[1].Trim().Equals("EE", StringComparison.OrdinalIgnoreCase)) continue;
                uint a;
                if (!uint.TryParse(f[2].Trim(), NumberStyles.HexNumber, null, out a)) continue;
                // With the extended type only the top nibble is checked: 0x20123456 >> 28 is 2 and
                // passes.
                if (f[3].Trim().Equals("extended", StringComparison.OrdinalIgnoreCase)) {
                    uint type = a >> 28;
                    if (type > 2) continue;
                } else {
                    // Otherwise the top seven bits must be one of the listed prefixes; 0x20123456
                    // masks to 0x20000000 and passes.
                    uint type = a & 0xFE000000;
                    if (type != 0 && type != 0x20000000 && type != 0x30000000 &&
                        type != 0x80000000 && type != 0xA0000000) continue;
                }
                // The low 25 bits give the target; 0x20123456 becomes 0x00123456, which lies
                // inside the range, so the file counts as changing code.
                uint word = a & 0x01FFFFFF;
                if (word >= 0x00100000 && word < 0x0056F1B8) return true;
            }
            return false;
        }
        /// <summary>
        /// Maps a file name (third column) to its hash (first column) for lines with exactly three
        /// tab fields. A later line for the same name replaces an earlier one, and names match
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, string> CompiledFiles(Launcher launcher) {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(launcher.Dir, "cheats_native.txt");
            if (File.Exists(path))
                foreach (var ln in File.ReadAllLines(path, Encoding.UTF8)) {
                    var p = ln.Split('\t');
                    if (p.Length == 3 && !ln.StartsWith("#")) r[p[2]] = p[0];
                }
            return r;
        }
        private static string Sha256(string path) {
            // Returns 64 lowercase hex digits so it can be compared as a string with the stored
            // hashes.
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        public static List<CheatFile> List(Launcher launcher) {
            var list = new List<CheatFile>();
            if (!Directory.Exists(launcher.ModsDir)) return list;
            var compiled = CompiledFiles(launcher);
            // Files are sorted case-insensitively by current culture so the list order is stable.
            foreach (string file in Directory.GetFiles(launcher.ModsDir, "*.pnach").OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)) {
                var cf = new CheatFile { Name = Path.GetFileName(file), Path = file };
                var desc = new List<string>();
                try {
                    foreach (var ln in File.ReadLines(file, Encoding.UTF8)) {
                        string s = ln.Trim().TrimStart('\uFEFF');
                        // Only lines that start with "patch=" are counted. At most two description
                        // lines are kept, taken from non-empty "//" comments or
                        // comment=/description= values.
                        if (s.StartsWith("patch=", StringComparison.OrdinalIgnoreCase)) cf.Patches++;
                        else if (desc.Count < 2 && s.StartsWith("//") && s.Trim('/', ' ').Length > 0) desc.Add(s.Trim('/', ' '));
                        else if (desc.Count < 2 && (s.StartsWith("comment=") || s.StartsWith("description=")))
                            desc.Add(s.Substring(s.IndexOf('=') + 1).Trim());
                    }
                } catch (Exception) {}
                cf.Description = string.Join(" · ", desc);
                try {
                    cf.Code = ChangesCode(file);
                    // Compiled needs all three: the file changes code, it has an entry, and its
                    // current hash matches that entry.
                    cf.Compiled = cf.Code && compiled.TryGetValue(cf.Name, out string hash) && hash == Sha256(file);
                } catch (Exception) {}
                list.Add(cf);
            }
            return list;
        }
        public static List<CheatFunction> Functions(Launcher launcher) {
            var list = new List<CheatFunction>();
            string index = Path.Combine(launcher.ModsDir, "기능별", "목록.tsv");
            if (!File.Exists(index)) return list;
            var compiled = CompiledFiles(launcher);
            foreach (var ln in File.ReadAllLines(index, Encoding.UTF8)) {
                if (ln.StartsWith("#") || ln.Trim().Length == 0) continue;
                var p = ln.Split('\t');
                if (p.Length < 3) continue;
                // Index paths use '/' and are converted to this platform's separator before being
                // joined to the mods folder.
                string file = Path.Combine(launcher.ModsDir, p[0].Replace('/', Path.DirectorySeparatorChar));
                var f = new CheatFunction { Name = p[0], Path = file, Category = p[1], Title = p[2],
                    Japanese = p.Length > 3 ? p[3] : "", Note = p.Length > 5 ? p[5] : "", Description = "" };
                try {
                    // A listed file that does not exist is kept, with Code and Compiled left
                    // false.
                    f.Code = File.Exists(file) && ChangesCode(file);
                    f.Compiled = f.Code && compiled.TryGetValue(f.Name, out string hash) && hash == Sha256(file);
                } catch (Exception) {}
                list.Add(f);
            }
            return list;
        }
        public static List<string> Import(Launcher launcher, IEnumerable<string> files) {
            Directory.CreateDirectory(launcher.ModsDir);
            var added = new List<string>();
            foreach (string src in files) {
                if (src.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
                    // Only the entry's own name is used, so entries with the same name in
                    // different zip folders overwrite one another, and existing files are
                    // replaced.
                    using (var zip = ZipFile.OpenRead(src)) foreach (var e in zip.Entries.Where(e => e.Name.EndsWith(".pnach", StringComparison.OrdinalIgnoreCase))) {
                        e.ExtractToFile(Path.Combine(launcher.ModsDir, e.Name), true);
                        added.Add(e.Name);
                    }
                    continue;
                }
                if (src.EndsWith(".pnach", StringComparison.OrdinalIgnoreCase)) {
                    string dst = Path.Combine(launcher.ModsDir, Path.GetFileName(src));
                    // A file picked from inside the mods folder is not copied onto itself but is
                    // still reported as added.
                    if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                        File.Copy(src, dst, true);
                    added.Add(Path.GetFileName(src));
                }
            }
            return added;
        }
    }
}
