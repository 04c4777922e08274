/*
 * Adds the launcher as a non-Steam shortcut to each local Steam account by editing the binary
 * shortcuts.vdf in each account's userdata folder. Add finds the Steam install from the registry
 * and computes one appid for the shortcut. For every numeric account folder, it reads the existing
 * file with ReadMap into ordered lists of key/value pairs, inserts or replaces the launcher's
 * entry, and writes the file back with WriteMap. Fixed-size values the code does not interpret are
 * kept as Raw bytes so they survive the round trip. A configured cover image is also copied into
 * the account's grid folder, named by the appid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Yktk3Launcher
{
    // Steam에 비공식 게임을 붙이는 가짜(Non-Steam) 바로가기. Steam 안에서 플레이 시간·오버레이·큰 그림이 잡힙니다.
    public static class SteamShortcut
    {
        public const string AppName = "プロ野球チームをつくろう！3";

        /// <summary>
        /// Reads SteamPath from the current user's Valve registry key and returns it normalized by
        /// GetFullPath. It returns null when the key or value is missing, the folder does not
        /// exist, or any exception occurs.
        /// </summary>
        public static string SteamPath()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    object value = key == null ? null : key.GetValue("SteamPath");
                    if (value != null && Directory.Exists(value.ToString()))
                        return System.IO.Path.GetFullPath(value.ToString());
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// True when any process is named steam; GetProcessesByName matches the name without the
        /// .exe extension.
        /// </summary>
        public static bool SteamRunning
        {
            get { return Process.GetProcessesByName("steam").Length > 0; }
        }

        // shortcuts.vdf — Valve가 쓰는 바이너리 KeyValues
        class Raw { public byte Type; public byte[] Bytes; }

        /// <summary>
        /// Reads bytes up to and including the zero terminator and decodes them as UTF-8; a stream
        /// that ends first makes ReadByte throw EndOfStreamException.
        /// </summary>
        static string ReadString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Mirror of ReadString: the UTF-8 bytes followed by one zero byte, so a NUL character
        /// inside the text would end it early on the next read.
        /// </summary>
        static void WriteString(BinaryWriter writer, string text)
        {
            writer.Write(Encoding.UTF8.GetBytes(text));
            writer.Write((byte)0);
        }

        /// <summary>
        /// Reads entries until type byte 8 closes the current map, recursing for type 0 so nested
        /// maps come back as the same list type. A list rather than a dictionary is used, so order
        /// and duplicate keys are kept and WriteMap can reproduce the file.
        /// </summary>
        public static List<KeyValuePair<string, object>> ReadMap(BinaryReader reader)
        {
            var result = new List<KeyValuePair<string, object>>();
            while (true)
            {
                byte type = reader.ReadByte();
                if (type == 8) return result;
                string key = ReadString(reader);
                switch (type)
                {
                    case 0: result.Add(new KeyValuePair<string, object>(key, ReadMap(reader))); break;
                    case 1: result.Add(new KeyValuePair<string, object>(key, ReadString(reader))); break;
                    case 2: result.Add(new KeyValuePair<string, object>(key, reader.ReadInt32())); break;
                    // Types 3, 7 and 10 are not interpreted: type 3 carries 4 bytes and the other
                    // two carry 8, stored as Raw with their type byte so WriteMap can emit them
                    // unchanged.
                    case 3: case 7: case 10:
                        result.Add(new KeyValuePair<string, object>(key, new Raw { Type = type, Bytes = reader.ReadBytes(type == 3 ? 4 : 8) }));
                        break;
                    // Any other type byte stops the read, and Add lets this propagate, so the file
                    // is not rewritten.
                    default: throw new InvalidDataException("shortcuts.vdf: 모르는 형식 " + type);
                }
            }
        }

        /// <summary>
        /// Writes each entry as a type byte, a zero-terminated key and the value, choosing the type
        /// from the value's runtime class; a value that is none of map, string, int or Raw is
        /// skipped. Every map, the root included, ends with byte 8.
        /// </summary>
        public static void WriteMap(BinaryWriter writer, List<KeyValuePair<string, object>> map)
        {
            foreach (var item in map)
            {
                var raw = item.Value as Raw;
                if (item.Value is List<KeyValuePair<string, object>>)
                {
                    writer.Write((byte)0); WriteString(writer, item.Key); WriteMap(writer, (List<KeyValuePair<string, object>>)item.Value);
                }
                else if (item.Value is string)
                {
                    writer.Write((byte)1); WriteString(writer, item.Key); WriteString(writer, (string)item.Value);
                }
                else if (item.Value is int)
                {
                    writer.Write((byte)2); WriteString(writer, item.Key); writer.Write((int)item.Value);
                }
                else if (raw != null)
                {
                    writer.Write(raw.Type); WriteString(writer, item.Key); writer.Write(raw.Bytes);
                }
            }
            writer.Write((byte)8);
        }

        /// <summary>
        /// Returns the first value whose key matches ignoring case, or null when none does, so
        /// callers test for the expected type with an as-cast.
        /// </summary>
        static object Get(List<KeyValuePair<string, object>> map, string key)
        {
            foreach (var entry in map)
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)) return entry.Value;
            return null;
        }

        /// <summary>
        /// Standard CRC-32 with the reflected polynomial 0xEDB88320, an all-ones start value and a
        /// final inversion, computed bit by bit without a table.
        /// </summary>
        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        // 모든 Steam 계정의 라이브러리에 한 번에 추가합니다. 반환: 처리한 계정 수
        public static int Add(Launcher launcher)
        {
            string steam = SteamPath();
            if (steam == null) throw new InvalidOperationException("Steam을 찾지 못했습니다.");

            // This quoted path is both the Exe value and part of the appid input, and existing
            // entries are matched on it, so running from another folder adds a new shortcut
            // instead of replacing the old one.
            string exe = "\"" + Path.Combine(launcher.Dir, "YKTK3 Launcher.exe") + "\"";
            // Steam의 규칙: 명령줄+이름을 CRC32해서 부호 없는 값으로, 상위 비트를 1로
            uint appid = Crc32(Encoding.UTF8.GetBytes(exe + AppName)) | 0x80000000;
            // An empty CoverImage setting skips the grid artwork copy below.
            string cover = launcher.State("CoverImage", "");

            int count = 0;
            string userdata = Path.Combine(steam, "userdata");
            // Only a missing userdata folder is an error; an existing but empty one makes Add
            // return 0.
            if (!Directory.Exists(userdata)) throw new InvalidOperationException("Steam에 로그인한 사용자가 없습니다 (userdata 폴더 없음).");

            foreach (var dir in Directory.GetDirectories(userdata))
            {
                string user = Path.GetFileName(dir);
                // Only all-digit folder names count as accounts, and the folder named 0 is
                // skipped.
                if (user.Any(c => !char.IsDigit(c)) || user == "0") continue;
                string config = Path.Combine(dir, "config");
                // CreateDirectory does nothing if config already exists, and it lets an account
                // without one still get a shortcuts.vdf.
                Directory.CreateDirectory(config);
                string vdf = Path.Combine(config, "shortcuts.vdf");

                List<KeyValuePair<string, object>> root;
                if (File.Exists(vdf))
                {
                    // The backup is overwritten on every run, so it holds the file as it was just
                    // before this run.
                    File.Copy(vdf, vdf + ".yktk3-backup", true);
                    using (var reader = new BinaryReader(File.OpenRead(vdf))) root = ReadMap(reader);
                }
                else
                {
                    root = new List<KeyValuePair<string, object>>();
                }

                // A root with no shortcuts key, or one whose shortcuts value is not a map, gets a
                // new empty shortcuts map appended.
                var shortcuts = Get(root, "shortcuts") as List<KeyValuePair<string, object>>;
                if (shortcuts == null)
                {
                    shortcuts = new List<KeyValuePair<string, object>>();
                    root.Add(new KeyValuePair<string, object>("shortcuts", shortcuts));
                }

                // The appid is stored as int by the default unchecked conversion; with the high
                // bit always set, the value comes out negative, e.g. 0x92345678 is stored as
                // -1842063752.
                var entry = new List<KeyValuePair<string, object>> {
                    new KeyValuePair<string, object>("appid", (int)appid),
                    new KeyValuePair<string, object>("AppName", AppName),
                    new KeyValuePair<string, object>("Exe", exe),
                    new KeyValuePair<string, object>("StartDir", "\"" + launcher.Dir + "\\\""),
                    new KeyValuePair<string, object>("icon", launcher.Exe),
                    new KeyValuePair<string, object>("ShortcutPath", ""),
                    new KeyValuePair<string, object>("LaunchOptions", "--play"),
                    new KeyValuePair<string, object>("IsHidden", 0),
                    new KeyValuePair<string, object>("AllowDesktopConfig", 1),
                    new KeyValuePair<string, object>("AllowOverlay", 1),
                    new KeyValuePair<string, object>("OpenVR", 0),
                    new KeyValuePair<string, object>("Devkit", 0),
                    new KeyValuePair<string, object>("DevkitGameID", ""),
                    new KeyValuePair<string, object>("DevkitOverrideAppID", 0),
                    new KeyValuePair<string, object>("LastPlayTime", 0),
                    new KeyValuePair<string, object>("FlatpakAppID", ""),
                    new KeyValuePair<string, object>("tags", new List<KeyValuePair<string, object>>()),
                };

                // An entry with the same Exe, compared ignoring case, is replaced in place and
                // keeps its key, so repeated runs update it rather than add another. Otherwise the
                // new key is the current count, e.g. entries keyed 0, 1 and 2 give key 3.
                int slot = shortcuts.FindIndex(s => s.Value is List<KeyValuePair<string, object>>
                    && string.Equals(Get((List<KeyValuePair<string, object>>)s.Value, "Exe") as string, exe, StringComparison.OrdinalIgnoreCase));
                if (slot >= 0) shortcuts[slot] = new KeyValuePair<string, object>(shortcuts[slot].Key, entry);
                else shortcuts.Add(new KeyValuePair<string, object>(shortcuts.Count.ToString(), entry));

                // File.Create truncates the existing file, which only happens after parsing has
                // succeeded.
                using (var writer = new BinaryWriter(File.Create(vdf))) WriteMap(writer, root);

                // Each copy overwrites and is named by the unsigned decimal appid plus p, nothing
                // or _hero, with the cover's extension, e.g. 2452903544p.png for a .png cover.
                if (cover.Length > 0 && File.Exists(cover))
                {
                    string grid = Path.Combine(config, "grid");
                    Directory.CreateDirectory(grid);
                    string ext = Path.GetExtension(cover);
                    string[] variants = { "p", "", "_hero" };
                    foreach (var v in variants)
                        File.Copy(cover, Path.Combine(grid, appid + v + ext), true);
                }
                // Counts accounts written; an exception for one account stops the loop, and
                // accounts already written stay changed.
                count++;
            }
            return count;
        }
    }
}
