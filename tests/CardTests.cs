using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class CardTests {
        [Fact]
        public void CardBuiltFromSaveFoldersReadsBack() {
            using (var folder = new LauncherFolder()) {
                // The card lists saves by folder name, so OPT comes before YKTK3.
                string game = folder.PathOf("saves", "BISLPM-65853YKTK3"), options = folder.PathOf("saves", "BISLPM-65853OPT");
                Directory.CreateDirectory(game);
                Directory.CreateDirectory(options);
                // icon.sys: "PS2D", the second title line's offset at 6, the Shift-JIS title at 192.
                Encoding sjis = Encoding.GetEncoding(932);
                // The 964 bytes are the whole icon.sys, and its size counts toward the save's
                // bytes below.
                byte[] icon = new byte[964];
                Encoding.ASCII.GetBytes("PS2D").CopyTo(icon, 0);
                // Shift-JIS gives each of these four full-width characters two bytes, so the
                // second line starts at 8.
                icon[6] = (byte)sjis.GetBytes("プロ野球").Length;
                sjis.GetBytes("プロ野球ＴＥＡＭ").CopyTo(icon, 192);
                File.WriteAllBytes(Path.Combine(game, "icon.sys"), icon);
                File.WriteAllBytes(Path.Combine(game, "data.bin"), new byte[3000]);
                File.WriteAllBytes(Path.Combine(options, "empty.dat"), new byte[0]);

                int free;
                string path = folder.PathOf("Mcd001.ps2");
                File.WriteAllBytes(path, Ps2Card.Build(folder.PathOf("saves"), out free));
                Ps2Card card = Ps2Card.Load(path);
                Assert.True(card.Valid);
                var saves = card.Saves();
                Assert.Equal(new[] { "BISLPM-65853OPT", "BISLPM-65853YKTK3" }, saves.Select(s => s.Folder));
                // An empty file still counts as a file, and a folder without icon.sys has no
                // title.
                Assert.Equal(1, saves[0].Files);
                Assert.Equal(0, saves[0].Bytes);
                Assert.Null(saves[0].Title);
                Assert.Equal(2, saves[1].Files);
                Assert.Equal(964 + 3000, saves[1].Bytes);
                // The two title lines come back joined by a space, with the full-width ＴＥＡＭ as
                // plain letters.
                Assert.Equal("プロ野球 TEAM", saves[1].Title);
                Assert.Equal(free, card.FreeClusters());

                int blankFree;
                Ps2Card blank = new Ps2Card(Ps2Card.Build(null, out blankFree));
                Assert.True(blank.Valid);
                Assert.Empty(blank.Saves());
                Assert.Equal(blankFree, blank.FreeClusters());
                // The two saves take a root cluster more, two for each save folder (two entries a
                // cluster), one for icon.sys and three for data.bin.
                Assert.Equal(blankFree - 9, free);

                // Zero bytes are no card, and Saves gives an empty list rather than throwing.
                Ps2Card notACard = new Ps2Card(new byte[4096]);
                Assert.False(notACard.Valid);
                Assert.Empty(notACard.Saves());
            }
        }

        [Fact]
        public void BackupKeepsTheNewestCopies() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                // With no card file there is nothing to copy, so no path comes back.
                Assert.Null(CardStore.Backup(launcher, "auto"));
                Directory.CreateDirectory(launcher.CardsDir);
                File.WriteAllText(CardStore.CardPath(launcher), "card");
                string backups = CardStore.BackupsDir(launcher);
                Directory.CreateDirectory(backups);
                for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(backups, "Mcd001-20200101-0000" + i.ToString("00") + "-auto.ps2"), "old");

                // A value that is no count keeps 10.
                launcher.SetState("BackupsToKeep", "0");
                string made = CardStore.Backup(launcher, "manual");
                Assert.Equal("card", File.ReadAllText(made));
                // Twelve old copies plus the new one make 13, and ten are kept whatever their
                // label.
                Assert.Equal(10, Directory.GetFiles(backups).Length);

                launcher.SetState("BackupsToKeep", "3");
                CardStore.Backup(launcher, "auto");
                var kept = Directory.GetFiles(backups).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(3, kept.Length);
                // The two new copies and the newest old name are left, because the older names go
                // first.
                Assert.Equal("Mcd001-20200101-000011-auto.ps2", kept[0]);
                Assert.Contains(Path.GetFileName(made), kept);
            }
        }
    }
}
