/*
 * These tests check how Diagnosis turns an exit code and log text into a title and detail, and how
 * Logs lists, tails and trims run logs in a folder. The first test goes through the known log
 * patterns and exit codes. The second builds a folder of log files and reads it back.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class RunResultTests {
        [Fact]
        public void DiagnosisReadsTheExitAndTheLogInOrder() {
            Assert.Equal("디스크 이미지를 찾지 못했습니다", Diagnosis.Of(1, "no disc image found").Title);
            // The hash mismatch also names the boot executable, and still gets its own message.
            Assert.Equal("다른 판의 디스크 이미지입니다", Diagnosis.Of(1, "fatal: boot executable hash mismatch").Title);
            // Detail is the single matching log line, not the surrounding log text.
            Diagnosis mount = Diagnosis.Of(1, "loading\nerror: cannot mount disc\n# exit code: 1");
            Assert.Equal("디스크 이미지를 읽지 못했습니다", mount.Title);
            Assert.Equal("error: cannot mount disc", mount.Detail);
            // Both an exit of -1 with an empty log and an exit of 1 whose log matches no known
            // pattern get the forced-termination title.
            Assert.Equal("게임이 강제로 종료되었습니다", Diagnosis.Of(-1, "").Title);
            Assert.Equal("게임이 강제로 종료되었습니다", Diagnosis.Of(1, "playing").Title);
            // The detail is rebuilt from the exception code and its location, and SafeModeHelps is
            // set for this kind of failure.
            Diagnosis crash = Diagnosis.Of(1, "[crash] exception 0xC0000005 at game_main+0x40\n");
            Assert.Equal("게임이 오류로 멈췄습니다", crash.Title);
            Assert.Equal("예외 0xC0000005 (game_main+0x40)", crash.Detail);
            Assert.True(crash.SafeModeHelps);
            // With no log to go on, a code stored as a negative int is shown as eight unsigned hex
            // digits.
            Assert.Equal("종료 코드 0xC0000409", Diagnosis.Of(unchecked((int)0xC0000409), "").Detail);
            // A zero exit gives no diagnosis at all, so callers must handle null.
            Assert.Null(Diagnosis.Of(0, "# exit code: 0 (0x00000000)"));
        }

        [Fact]
        public void LogsAreReadBackNewestFirst() {
            using (var folder = new LauncherFolder()) {
                string dir = folder.PathOf("logs");
                Directory.CreateDirectory(dir);
                // Three files follow the run-log naming pattern; other.log does not, and List
                // skips it.
                File.WriteAllText(Path.Combine(dir, "yktk3-20261130-080000.log"), "# YKTK3 launcher log\n# started: 2026-11-30 08:00:00\n# exit code: 0 (0x00000000)\n# play time: 01:00:00\n");
                string crashed = Path.Combine(dir, "yktk3-20261201-100000.log");
                File.WriteAllText(crashed, "# YKTK3 launcher log\n# started: 2026-12-01 10:00:00 (safe settings)\nboot\n# exit code: -1073741819 (0xC0000005)\n# play time: 00:12:34\n");
                File.WriteAllText(Path.Combine(dir, "yktk3-20261202-090000.log"), "# YKTK3 launcher log\n# started: 2026-12-02 09:00:00\nstill running\n");
                File.WriteAllText(Path.Combine(dir, "other.log"), "not a run");

                var logs = Logs.List(dir);
                Assert.Equal(3, logs.Count);
                Assert.Equal(new System.DateTime(2026, 12, 2, 9, 0, 0), logs[0].Started);
                // A log with no exit code or play time lines gives nulls for both, as for a run
                // that never finished writing them.
                Assert.Null(logs[0].ExitCode);
                Assert.Null(logs[0].PlayTime);
                Assert.False(logs[0].Safe);
                Assert.Equal(crashed, logs[1].Path);
                Assert.Equal("-1073741819", logs[1].ExitCode);
                Assert.Equal("00:12:34", logs[1].PlayTime);
                // The "(safe settings)" suffix on the started line is what sets Safe.
                Assert.True(logs[1].Safe);

                // The text ends with a newline, so the empty piece after it counts as the last of
                // the three lines, and only the final two real lines come back.
                Assert.Equal("# exit code: -1073741819 (0xC0000005)\n# play time: 00:12:34\n", Logs.Tail(crashed, 3));
                // A file that does not exist gives an empty string rather than an exception.
                Assert.Equal("", Logs.Tail(Path.Combine(dir, "gone.log"), 3));

                // Trim keeps the two newest run logs and deletes the oldest; other.log stays
                // because it is not a run log.
                Logs.Trim(dir, 2);
                Assert.Equal(new[] { "other.log", "yktk3-20261201-100000.log", "yktk3-20261202-090000.log" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
        }
    }
}
