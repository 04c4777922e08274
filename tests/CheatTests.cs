using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class CheatTests {
        [Fact]
        public void CheatFilesAreListedWithWhatTheyChange() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                Directory.CreateDirectory(launcher.ModsDir);
                string code = Path.Combine(launcher.ModsDir, "b_code.pnach");
                // An extended write of type 2 into the game's code words.
                File.WriteAllText(code, "// 타자 능력 최대\n// 둘째 줄\n// 셋째 줄\npatch=1,EE,20123456,extended,00000001\npatch=1,EE,00600000,word,00000002\n");
                // A comment= line gives the description. The address after // is only a comment,
                // so this file has one patch and no code write.
                File.WriteAllText(Path.Combine(launcher.ModsDir, "a_data.pnach"), "comment=데이터만 바꿈\npatch=1,EE,00600000,word,00000002 // 20123456\n");
                string hash;
                // This is the lowercase hex SHA-256 of the file's bytes, the form the first column
                // of cheats_native.txt holds.
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(code))).Replace("-", "").ToLowerInvariant();
                File.WriteAllText(folder.PathOf("cheats_native.txt"), "# hash\tgroup\tfile\n" + hash + "\tcheats\tb_code.pnach\n");

                var cheats = Cheats.List(launcher);
                // Cheats are listed in name order.
                Assert.Equal(new[] { "a_data.pnach", "b_code.pnach" }, cheats.Select(c => c.Name));
                Assert.Equal("데이터만 바꿈", cheats[0].Description);
                Assert.Equal(1, cheats[0].Patches);
                Assert.False(cheats[0].Code);
                // Only the first two comment lines make the description, joined by " · ".
                Assert.Equal("타자 능력 최대 · 둘째 줄", cheats[1].Description);
                Assert.Equal(2, cheats[1].Patches);
                Assert.True(cheats[1].Code);
                Assert.True(cheats[1].Compiled);
                // A file changed since the build no longer counts as compiled.
                File.AppendAllText(code, "patch=1,EE,00600004,word,00000003\n");
                Assert.False(Cheats.List(launcher)[1].Compiled);
            }
        }

        [Fact]
        public void FunctionsAndTheirValuesComeFromTheTables() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                string groups = Path.Combine(launcher.ModsDir, "기능별");
                Directory.CreateDirectory(groups);
                File.WriteAllText(Path.Combine(groups, "power.pnach"), "patch=1,EE,00200000,word,00000001\n");
                // The header row starts with #. The gone.pnach row is kept though its file doesn't
                // exist, and the two-field row is dropped.
                File.WriteAllText(Path.Combine(groups, "목록.tsv"), "# file\tcategory\ttitle\n기능별/power.pnach\t타격\t파워 최대\tパワー最大\t-\t메모\n기능별/gone.pnach\t타격\t없는 파일\nshort\tline\n", Encoding.UTF8);
                // A default of ? reads as 0 and keeps its text, and the last field splits on |.
                // The last two rows are dropped.
                File.WriteAllText(Path.Combine(groups, "값.tsv"), "기능별/power.pnach\t00200000\t파워\t0\t255\t100\tnumber\t1\n기능별/power.pnach\t00200004\t성격\t0\t2\t?\tmemo\t0\t조용|보통|활발\nbad\trow\nx\ty\tz\tmany\t1\t2\tnumber\n", Encoding.UTF8);

                var functions = Cheats.Functions(launcher);
                Assert.Equal(2, functions.Count);
                Assert.Equal("기능별/power.pnach", functions[0].Name);
                Assert.Equal("타격", functions[0].Category);
                Assert.Equal("파워 최대", functions[0].Title);
                Assert.Equal("パワー最大", functions[0].Japanese);
                Assert.Equal("메모", functions[0].Note);
                Assert.True(functions[0].Code);
                // No cheats_native.txt exists here, so nothing counts as compiled.
                Assert.False(functions[0].Compiled);
                // A row whose file is missing reports no code write.
                Assert.False(functions[1].Code);

                var values = Cheats.Params(launcher);
                Assert.Equal(2, values.Count);
                Assert.Equal(100, values[0].Default);
                Assert.Equal(255, values[0].Max);
                Assert.True(values[0].Lockable);
                Assert.Equal(0, values[1].Default);
                Assert.Equal("?", values[1].DefaultText);
                Assert.Equal(new[] { "조용", "보통", "활발" }, values[1].Options);
            }
        }

        [Fact]
        public void EnabledNamesAndImport() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                // Names that differ only in case count as one, and the first spelling is kept.
                Cheats.SetEnabled(launcher, new[] { "a.pnach", "A.PNACH", "b.pnach" });
                Assert.Equal("a.pnach;b.pnach", launcher.Config("Mods", "Enabled"));
                // Blank entries and the spaces around names are dropped when read.
                launcher.SetConfig("Mods", "Enabled", " ; c.pnach;;");
                Assert.Equal(new[] { "c.pnach" }, Cheats.EnabledNames(launcher));

                string outside = folder.PathOf("download");
                Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "x.pnach"), "patch=1,EE,00600000,word,1\n");
                string zip = Path.Combine(outside, "pack.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
                    using (var writer = new StreamWriter(archive.CreateEntry("sub/y.pnach").Open())) writer.Write("patch=1,EE,00600000,word,2\n");
                    using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open())) writer.Write("read me");
                }
                // Loose .pnach files and the .pnach entries of a zip are copied flat into the mods
                // folder. readme.txt and the missing notes.txt are skipped.
                Assert.Equal(new[] { "x.pnach", "y.pnach" }, Cheats.Import(launcher, new[] { Path.Combine(outside, "x.pnach"), zip, Path.Combine(outside, "notes.txt") }));
                Assert.Equal(new[] { "x.pnach", "y.pnach" }, Directory.GetFiles(launcher.ModsDir).Select(Path.GetFileName).OrderBy(n => n));
                // A file already in the mods folder is not copied onto itself.
                Assert.Equal(new[] { "x.pnach" }, Cheats.Import(launcher, new[] { Path.Combine(launcher.ModsDir, "x.pnach") }));
            }
        }
    }
}
