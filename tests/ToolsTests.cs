/*
 * These tests cover SteamShortcut, which reads and writes the binary key/value maps of
 * shortcuts.vdf and adds the launcher to each Steam account found through the registry. They also
 * cover Updater, which reads the local commit straight from .git files. Map is an ordered list of
 * pairs, so entry order survives a round trip. The Steam test changes the real per-user SteamPath
 * value and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Yktk3Launcher.Tests {
    using Map = List<KeyValuePair<string, object>>;

    public class ToolsTests {
        /// <summary>
        /// Serialising with WriteMap lets two maps be compared by their encoded bytes.
        /// </summary>
        private static byte[] Bytes(Map map) {
            using (var memory = new MemoryStream()) {
                using (var writer = new BinaryWriter(memory)) SteamShortcut.WriteMap(writer, map);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// First throws when the key is absent, so a missing entry fails the test here.
        /// </summary>
        private static object Get(Map map, string key) { return map.First(e => e.Key == key).Value; }

        [Fact]
        public void SteamShortcutIsAddedOnceToEachAccount() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                string steam = folder.PathOf("Steam");
                Directory.CreateDirectory(steam);
                // SteamPath is pointed at the test folder; the old value, or its absence, is put
                // back in finally so the user's setting survives.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) {
                    object before = key.GetValue("SteamPath");
                    key.SetValue("SteamPath", steam);
                    try {
                        Assert.Equal(Path.GetFullPath(steam), SteamShortcut.SteamPath());
                        // With no userdata accounts yet there is nowhere to add a shortcut, and
                        // Add throws.
                        Assert.Throws<InvalidOperationException>(() => SteamShortcut.Add(launcher));

                        string config = Path.Combine(steam, "userdata", "12345", "config");
                        Directory.CreateDirectory(config);
                        // The accounts "0" and "anonymous" get no config folder; later checks show
                        // "0" gets none written and only one account is counted.
                        Directory.CreateDirectory(Path.Combine(steam, "userdata", "0"));
                        Directory.CreateDirectory(Path.Combine(steam, "userdata", "anonymous"));
                        var other = new Map {
                            new KeyValuePair<string, object>("appid", 1234),
                            new KeyValuePair<string, object>("AppName", "Other"),
                            new KeyValuePair<string, object>("Exe", "\"C:\\Games\\other.exe\""),
                            new KeyValuePair<string, object>("tags", new Map { new KeyValuePair<string, object>("0", "favorite") }),
                        };
                        string vdf = Path.Combine(config, "shortcuts.vdf");
                        // The existing file has one shortcut under key "0", with a nested tags
                        // map, to test that foreign entries are kept intact.
                        File.WriteAllBytes(vdf, Bytes(new Map { new KeyValuePair<string, object>("shortcuts", new Map { new KeyValuePair<string, object>("0", other) }) }));
                        File.WriteAllBytes(folder.PathOf("cover.png"), new byte[] { 1, 2, 3 });
                        launcher.SetState("CoverImage", folder.PathOf("cover.png"));

                        // Add returns the number of accounts updated, and a second call still
                        // leaves only two entries, so the launcher's shortcut is not duplicated.
                        Assert.Equal(1, SteamShortcut.Add(launcher));
                        Assert.Equal(1, SteamShortcut.Add(launcher));

                        Map shortcuts;
                        using (var reader = new BinaryReader(File.OpenRead(vdf))) shortcuts = (Map)Get(SteamShortcut.ReadMap(reader), "shortcuts");
                        Assert.Equal(new[] { "0", "1" }, shortcuts.Select(e => e.Key));
                        // The other shortcut comes back byte for byte identical.
                        Assert.Equal(Bytes(other), Bytes((Map)shortcuts[0].Value));
                        Map ours = (Map)shortcuts[1].Value;
                        Assert.Equal("\"" + Path.Combine(folder.Dir, "YKTK3 Launcher.exe") + "\"", Get(ours, "Exe"));
                        Assert.Equal("--play", Get(ours, "LaunchOptions"));
                        // Three .png files end up in the account's grid folder.
                        Assert.Equal(3, Directory.GetFiles(Path.Combine(config, "grid"), "*.png").Length);
                        Assert.False(Directory.Exists(Path.Combine(steam, "userdata", "0", "config")));
                    } finally {
                        if (before == null) key.DeleteValue("SteamPath", false);
                        else key.SetValue("SteamPath", before);
                    }
                }
            }
        }

        [Fact]
        public void UpdaterReadsTheLocalCommitWithoutGit() {
            using (var folder = new LauncherFolder()) {
                // nested sits three levels below repo, and RepoRoot walks up to the folder that
                // holds .git.
                string repo = folder.PathOf("repo"), git = Path.Combine(repo, ".git"), nested = Path.Combine(repo, "Option", "x64", "launcher");
                Directory.CreateDirectory(git);
                Directory.CreateDirectory(nested);
                Assert.Equal(repo, Updater.RepoRoot(nested));

                string detached = new string('a', 40), main = new string('b', 40);
                // A detached HEAD holding a raw 40-character hash is returned as it is.
                File.WriteAllText(Path.Combine(git, "HEAD"), detached + "\n");
                Assert.Equal(detached, Updater.LocalCommit(repo));
                File.WriteAllText(Path.Combine(git, "HEAD"), "ref: refs/heads/main\n");
                // A symbolic HEAD is resolved through packed-refs by exact ref name, so the
                // old-main line is passed over in favour of main.
                File.WriteAllText(Path.Combine(git, "packed-refs"), "# pack-refs with: peeled fully-peeled sorted\n" + new string('c', 40) + " refs/heads/old-main\n" + main + " refs/heads/main\n");
                Assert.Equal(main, Updater.LocalCommit(repo));

                // Outside any repository the check stops before asking the network.
                UpdateInfo info = Updater.Check(new Launcher(folder.PathOf("repo-less")));
                // The error comes with no local commit and a behind count of zero.
                Assert.Equal("git 저장소가 아닙니다", info.Error);
                Assert.Null(info.Local);
                Assert.Equal(0, info.Behind);
            }
        }
    }
}
