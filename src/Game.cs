using System;
using System.Diagnostics;
using System.IO;

namespace Yktk3Launcher {
    /// <summary>
    /// 게임의 바탕 — yktk3.exe가 있는지, 실행 중인지 확인하고 기본 설정 파일을 만든다.
    /// </summary>
    public static class Game {
        public const string Exe = "yktk3.exe";

        /// <summary>
        /// This matches any process named yktk3, not only one started by this launcher.
        /// </summary>
        public static bool IsRunning { get { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0; } }

        /// <summary>게임을 켤 수 있는 상태인지 — 문제가 없으면 null, 있으면 그 설명을 돌려준다.</summary>
        public static string Problem(Launcher launcher) {
            if (!File.Exists(launcher.Exe)) return "이 폴더에 " + Exe + "가 없습니다. 런처는 " + Exe + "와 같은 폴더에 있어야 합니다.";
            if (IsRunning) return "게임이 이미 실행 중입니다.";
            string img = launcher.Config("Game", "Iso", "");
            if (img.Length == 0) {
                if (Disc.Find(launcher.Dir) == null) return "디스크 이미지가 없습니다. game 폴더에 본인 SLPM-65853 디스크의 이미지(.iso)를 넣거나 홈에서 직접 고르세요.";
            } else if (!File.Exists(img)) return "디스크 이미지 파일이 없습니다: " + img;
            else if (!Disc.HasGame(img)) return "SLPM-65853 디스크 이미지가 아닙니다: " + img;
            return null;
        }

        /// <summary>
        /// 설정 파일이 없으면 게임에 --write-settings로 기본값을 쓰게 한다. userDir를 주면 파일이 있어도 그 사용자 폴더로 쓰게 한다.
        /// </summary>
        public static void WriteDefaultSettings(string dir, string userDir = null) {
            // Without userDir, the game is only run when one of the two files is missing. An
            // existing configuration is never overwritten.
            if (userDir == null && File.Exists(Path.Combine(dir, "config.ini")) && File.Exists(Path.Combine(dir, "controls.ini"))) return;
            if (!File.Exists(Path.Combine(dir, Exe))) return;
            try {
                var psi = new ProcessStartInfo(Path.Combine(dir, Exe), "--write-settings") {
                    WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true
                };
                if (userDir != null) psi.EnvironmentVariables["URBAN_USER_DIR"] = userDir;
                // The wait is capped at 15 seconds so a game that hangs cannot stall launcher
                // startup. Failures are ignored, and pages fall back to their defaults.
                using (var process = Process.Start(psi)) process.WaitForExit(15000);
            } catch (Exception) { }
        }
    }

    /// <summary>게임이 정한 기본 설정 — 새 임시 폴더에 게임이 기본값을 쓰게 해서 읽는다.</summary>
    public static class Defaults {
        /// <summary>
        /// The game's own controls.ini. When the game wrote nothing the IniFile is empty, and
        /// ControlsFile.Reset then leaves the section alone.
        /// </summary>
        public static IniFile Controls(Launcher launcher) {
            string dir = Path.Combine(Path.GetTempPath(), "yktk3-defaults-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try {
                Game.WriteDefaultSettings(launcher.Dir, dir);
                // IniFile reads the whole file here, so the folder can go right after.
                return new IniFile(Path.Combine(dir, "controls.ini"));
            } finally {
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>게임이 끝난 뒤의 결과.</summary>
    public class RunResult {
        public int ExitCode;
        public TimeSpan Ran;
        public string LogPath;
        public bool SafeMode;
        public Diagnosis Diagnosis;
    }
}
