/*
 * These tests check the order in which Game.Problem reports what stops a play, and how Disc
 * recognises and finds the game image. Each using block gets its own LauncherFolder, whose Dir and
 * PathOf give the paths the launcher reads. The launcher's answer changes as config is set step by
 * step, so each assertion depends on the steps before it.
 */
using System.IO;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class PlayTests {
        [Fact]
        public void ProblemSaysWhatStopsAPlay() {
            using (var folder = new LauncherFolder()) {
                // With a plain LauncherFolder the executable check fails first, so its message is
                // the one returned.
                Assert.Contains(Game.Exe + "가 없습니다", Game.Problem(new Launcher(folder.Dir)));
            }
            // Passing true gets past the executable check, so the next reason, no image configured
            // at all, is reported.
            using (var folder = new LauncherFolder(true)) {
                var launcher = new Launcher(folder.Dir);
                Assert.StartsWith("디스크 이미지가 없습니다", Game.Problem(launcher));
                // The runner gives the same reason and starts nothing: no log is made.
                Assert.Equal(Game.Problem(launcher), launcher.Runner.Start(false));
                Assert.False(launcher.Runner.Running);
                Assert.False(Directory.Exists(launcher.LogsDir));

                // An Iso setting that points at a file that does not exist gets its own message,
                // separate from an unset one.
                launcher.SetConfig("Game", "Iso", folder.PathOf("missing.iso"));
                Assert.StartsWith("디스크 이미지 파일이 없습니다", Game.Problem(launcher));
                // This image is readable and holds SYSTEM.CNF, but with a different id, so it is
                // rejected as the wrong disc.
                LauncherFolder.Iso(folder.PathOf("other.iso"), "SYSTEM.CNF", "SLPS_250.01");
                launcher.SetConfig("Game", "Iso", folder.PathOf("other.iso"));
                Assert.StartsWith("SLPM-65853 디스크 이미지가 아닙니다", Game.Problem(launcher));
                LauncherFolder.Iso(folder.PathOf("mine.iso"), "SYSTEM.CNF", "SLPM_658.53");
                launcher.SetConfig("Game", "Iso", folder.PathOf("mine.iso"));
                // A null problem means nothing stops a play.
                Assert.Null(Game.Problem(launcher));
            }
        }

        [Fact]
        public void DiscFindsTheGameInAGameFolderUpToThreeLevelsUp() {
            using (var folder = new LauncherFolder()) {
                // Only b.iso holds both SYSTEM.CNF and the expected id; a.iso lacks SYSTEM.CNF and
                // c.iso is plain text.
                string other = folder.PathOf("game", "a.iso"), mine = folder.PathOf("game", "b.iso"), text = folder.PathOf("game", "c.iso");
                LauncherFolder.Iso(other, "SLPS_250.01");
                LauncherFolder.Iso(mine, "SYSTEM.CNF", "SLPM_658.53");
                File.WriteAllText(text, "not an image");
                Assert.False(Disc.HasGame(other));
                Assert.True(Disc.HasGame(mine));
                Assert.False(Disc.HasGame(text));

                string three = folder.PathOf("x", "y", "z");
                Directory.CreateDirectory(Path.Combine(three, "w"));
                // From x/y/z, three steps up reach the folder root, where game/b.iso is found;
                // from x/y/z/w the root is four steps up, so Find returns null.
                Assert.Equal(mine, Disc.Find(three));
                Assert.Null(Disc.Find(Path.Combine(three, "w")));
            }
        }
    }
}
