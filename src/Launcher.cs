/*
 * Launches the game executable as a child process and captures its standard output and error into
 * a timestamped log, optionally overriding graphics settings through environment variables and
 * backing up the memory card first. When the process exits, the exit handler appends the exit code
 * and play time to the log and closes it. It then builds a diagnosis from the exit code and the
 * log's last lines and passes the result to the UI thread, where runner state is cleared and
 * Finished is raised. Logs reads those header and footer lines back to list past sessions and
 * prunes old files. CardStore keeps rotated card copies, and PcInfo reads hardware details from
 * the registry and Win32 to recommend a render scale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Yktk3Launcher {
public class GameRunner {
    // Fixed safe-mode graphics overrides (skip HD textures / overlay filters).
    public static readonly string[,] SafeSettings = new string[,] {
        {"PS2X_GS_SCALE", "1"}, {"PS2X_PCSX2_TEXTURES", "0"}, {"PS2X_PCSX2_CAS", "0"},
        {"PS2X_PCSX2_SHADEBOOST", "0"}, {"PS2X_PCSX2_TV_SHADER", "0"}, {"PS2X_PCSX2_ANISOTROPY", "0"},
        {"PS2X_PCSX2_BLENDING", "1"}, {"PS2X_PCSX2_FXAA", "0"},
        {"URBAN_START_FULLSCREEN", "0"}, {"URBAN_MODS", ";"}, {"URBAN_MOD_DLLS", ";"},
    };
    private readonly Launcher launcher;
    private Process process;
    private StreamWriter log;
    private string logPath;
    private DateTime started;
    private bool safeMode;
    private System.Windows.Threading.DispatcherTimer flush;
    public event Action<RunResult> Finished;
    public GameRunner(Launcher launcher) { this.launcher = launcher; }

    /// <summary>
    /// A non-null process marks a run. It stays set until the dispatcher callback queued by
    /// OnExited clears it, so Running is still true while the exit result is being built.
    /// </summary>
    public bool Running { get { return process != null; } }

    // Returns null on success, or the reason the game could not be started.
    public string Start(bool safe) {
        if (process != null) return "게임이 이미 실행 중입니다.";
        var problem = Game.Problem(launcher);
        if (problem != null) return problem;
        // Save card backup (auto) before the game gets a chance to write to it.
        if (launcher.State("AutoBackup", "1") == "1") {
            try { CardStore.Backup(launcher, "auto"); } catch (Exception) { }
        }
        Directory.CreateDirectory(launcher.LogsDir);
        // Trimming runs before the new log is created, so up to 21 logs exist during a run. The
        // fixed-width yyyyMMdd-HHmmss names make ordinal descending order newest first.
        Logs.Trim(launcher.LogsDir, 20);
        logPath = Path.Combine(launcher.LogsDir, "yktk3-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        // UseShellExecute must be false for stream redirection and for EnvironmentVariables to
        // apply to the child.
        var psi = new ProcessStartInfo {
            FileName = launcher.Exe, WorkingDirectory = launcher.Dir, UseShellExecute = false,
            CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.Default, StandardErrorEncoding = Encoding.Default,
        };
        if (safe) {
            for (int i = 0; i < SafeSettings.GetLength(0); i++) psi.EnvironmentVariables[SafeSettings[i, 0]] = SafeSettings[i, 1];
        }
        // Output is decoded from the system ANSI code page and re-encoded here as UTF-8 without a
        // BOM, which is how Tail reads it back.
        var writer = new StreamWriter(logPath, false, new UTF8Encoding(false));
        writer.WriteLine("# YKTK3 launcher log");
        // Logs.List parses this exact "# started:" format and the "(safe settings)" marker from
        // the first 400 characters, so the two must change together.
        writer.WriteLine("# started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (safe ? " (safe settings)" : ""));
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // One handler serves both streams on thread pool threads. The lock serialises those writes
        // with each other, with the flush tick and with the footer and dispose in OnExited. Null
        // Data marks end of stream.
        DataReceivedEventHandler handler = delegate(object sender, DataReceivedEventArgs e) {
            if (e.Data != null) lock (writer) writer.WriteLine(e.Data);
        };
        p.OutputDataReceived += handler;
        p.ErrorDataReceived += handler;
        // The closure captures the local p and writer rather than the fields, and Exited only
        // fires because EnableRaisingEvents is set.
        p.Exited += delegate { OnExited(p, writer); };
        // Set before Start, because a game that exits at once can reach OnExited before Start returns.
        started = DateTime.Now;
        safeMode = safe;
        try { p.Start(); }
        catch (Exception ex) {
            // On failure only the two header lines remain in the file, and process stays null, so
            // Running stays false.
            writer.Dispose();
            return "게임을 시작하지 못했습니다: " + ex.Message;
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The exit callback is queued on the dispatcher. When Start runs on the UI thread,
        // process, log and flush are therefore set before that callback reads or clears them.
        process = p;
        log = writer;
        // The periodic flush keeps the log readable on disk while the game runs, because the
        // writer buffers. A tick that comes after OnExited disposed the writer (BaseStream is then
        // null) flushes nothing.
        flush = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        flush.Tick += delegate { lock (writer) if (writer.BaseStream != null) writer.Flush(); };
        flush.Start();
        return null;
    }

    private void OnExited(Process p, StreamWriter writer) {
        // The parameterless WaitForExit also waits for the redirected streams to reach end of
        // file, so every output line is written before the footer.
        p.WaitForExit();
        int code = p.ExitCode;
        TimeSpan ran = DateTime.Now - started;
        lock (writer) {
            // For example, code -1073741819 is logged as "-1073741819 (0xC0000005)". Logs.List
            // parses only the signed decimal.
            writer.WriteLine("# exit code: " + code + " (0x" + code.ToString("X8") + ")");
            writer.WriteLine("# play time: " + ran.ToString("hh\\:mm\\:ss"));
            writer.Dispose();
        }
        var result = new RunResult { ExitCode = code, Ran = ran, LogPath = logPath, SafeMode = safeMode };
        // The tail is read only after the writer is disposed, so the 300 lines include the footer.
        result.Diagnosis = Diagnosis.Of(code, Logs.Tail(logPath, 300));
        // State is cleared before Finished is raised, so a handler sees Running as false and may
        // call Start again.
        Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
            flush.Stop();
            log = null;
            process = null;
            p.Dispose();
            launcher.AddPlayTime(ran);
            if (Finished != null) Finished(result);
        }));
    }
}

// Turns an exit code + log into something a player can act on.
public class Diagnosis {
    public string Title;
    public string Detail;
    public string Advice;
    public bool SafeModeHelps;

    static Diagnosis Make(string title, string detail, string advice, bool safeModeHelps) {
        return new Diagnosis { Title = title, Detail = detail, Advice = advice, SafeModeHelps = safeModeHelps };
    }

    /// <summary>
    /// Checks run in order and the first match wins: log text first, then exit-code ranges. Null
    /// means a zero exit with no matching log text. SafeModeHelps tells the caller whether a
    /// safe-settings retry is worth offering.
    /// </summary>
    public static Diagnosis Of(int code, string log) {
        string text = log ?? "";
        // Viewed unsigned, negative codes compare as NTSTATUS values, so -1073741819 becomes
        // 0xC0000005.
        uint u = (uint)code;
        if (text.Contains("no disc image found")) {
            return Make("디스크 이미지를 찾지 못했습니다",
                "게임이 game 폴더에서 SLPM-65853 디스크 이미지를 찾지 못했습니다.",
                "홈에서 디스크 이미지를 직접 고르거나, game 폴더에 .iso 파일을 넣어 주세요.", false);
        }
        // This must come before the broader "boot executable" test below, which also matches this
        // text.
        if (text.Contains("boot executable hash mismatch")) {
            return Make("다른 판의 디스크 이미지입니다",
                "디스크 안의 SLPM_658.53이 이 포트를 만든 디스크와 다릅니다.",
                "SLPM-65853(일본판) 디스크에서 이미지를 다시 만들어 보세요.", false);
        }
        if (text.Contains("cannot mount") || text.Contains("SYSTEM.CNF") || text.Contains("boot executable")) {
            return Make("디스크 이미지를 읽지 못했습니다",
                LastError(text, "디스크 이미지가 손상되었거나 PS2 디스크가 아닙니다."),
                "디스크에서 이미지를 다시 만들어 보세요.", false);
        }
        if (Regex.IsMatch(text, "DXGI|D3D11|device removed|DEVICE_REMOVED|DEVICE_HUNG", RegexOptions.IgnoreCase)) {
            return Make("그래픽카드 오류로 끝났습니다",
                LastError(text, "그래픽 드라이버가 응답하지 않았습니다."),
                "그래픽 드라이버를 최신으로 업데이트하고, 안전 설정(1배 해상도, HD 텍스처·필터 끔)으로 실행해 보세요.", true);
        }
        if (text.Contains("bad_alloc") || u == 0xC0000017) {
            return Make("메모리가 부족했습니다", "게임이 메모리를 더 받지 못했습니다.",
                "다른 프로그램을 닫고, 내부 해상도를 낮추거나 HD 텍스처를 꺼 보세요.", true);
        }
        // These are the NTSTATUS values for DLL not found, entry point not found and bad image
        // format.
        if (u == 0xC0000135 || u == 0xC0000139 || u == 0xC000007B) {
            return Make("필요한 DLL이 없습니다", "게임 폴더의 DLL 또는 Visual C++ 런타임을 찾지 못했습니다 (0x" + u.ToString("X8") + ").",
                "Microsoft Visual C++ 재배포 가능 패키지(x64)를 설치하고, 게임을 다시 빌드해 보세요.", false);
        }
        if (text.Contains("fatal:") || text.Contains("runtime initialization failed") || text.Contains("failed to load")) {
            return Make("게임을 시작하지 못했습니다", LastError(text, "종료 코드 " + code),
                "로그의 마지막 오류를 확인해 주세요. 안전 설정으로 다시 실행해 볼 수 있습니다.", true);
        }
        // Captures the exception code and the location text up to a line break or comma.
        var crash = Regex.Match(text, @"\[crash\] exception (0x[0-9a-fA-F]+) at ([^\r\n,]*)");
        // An exit code of 1 or -1 (0xFFFFFFFF) with no crash line is reported as an external kill.
        if (!crash.Success && (u == 0xFFFFFFFF || code == 1)) {
            return Make("게임이 강제로 종료되었습니다",
                "작업 관리자 등 밖에서 게임을 끝냈습니다 (종료 코드 " + code + ").",
                "직접 끄신 것이 아니라면 로그를 확인해 주세요.", false);
        }
        // Everything from 0xC0000000 up is the NTSTATUS error range. For example, 0xC0000005 with
        // no crash line yields the detail "종료 코드 0xC0000005".
        if (crash.Success || u >= 0xC0000000) {
            string detail = crash.Success
                ? ("예외 " + crash.Groups[1].Value + " (" + crash.Groups[2].Value.Trim() + ")")
                : ("종료 코드 0x" + u.ToString("X8"));
            return Make("게임이 오류로 멈췄습니다", detail,
                "안전 설정으로 다시 실행해 보세요. 치트를 켰다면 끄고 해 보세요. 계속되면 로그를 함께 알려 주세요.", true);
        }
        if (code != 0) {
            return Make("게임이 오류로 끝났습니다", LastError(text, "종료 코드 " + code),
                "로그에서 마지막 오류를 확인해 주세요. 안전 설정으로 다시 실행해 볼 수 있습니다.", true);
        }
        return null; // exited cleanly
    }

    /// <summary>
    /// Returns the last trimmed line containing error, fatal or fail in any case, skipping the
    /// launcher's own "#" lines. If none is found, it returns the fallback.
    /// </summary>
    static string LastError(string text, string fallback) {
        string line = text.Split('\n').Select(l => l.Trim()).LastOrDefault(
            l => Regex.IsMatch(l, "error|fatal|fail", RegexOptions.IgnoreCase) && !l.StartsWith("#"));
        return line ?? fallback;
    }
}

// One play session, read back from its log.
public class LogInfo {
    public string Path;
    public DateTime Started;
    /// <summary>
    /// Kept as text and left null when the footer is missing, for example while the game is still
    /// running.
    /// </summary>
    public string ExitCode;
    public string PlayTime;
    public bool Safe;
}

public static class Logs {
    /// <summary>
    /// Returns logs newest first by file name. Any read error leaves that entry with only its path
    /// and creation time.
    /// </summary>
    public static List<LogInfo> List(string dir) {
        var result = new List<LogInfo>();
        if (!Directory.Exists(dir)) return result;
        foreach (string file in Directory.GetFiles(dir, "yktk3-*.log").OrderByDescending(f => f, StringComparer.Ordinal)) {
            var info = new LogInfo { Path = file, Started = File.GetCreationTime(file) };
            try {
                string head = Head(file);
                var m = Regex.Match(head, @"# started: ([0-9-]+ [0-9:]+)");
                // A failed TryParse sets Started to DateTime.MinValue rather than keeping the
                // creation time.
                if (m.Success) DateTime.TryParse(m.Groups[1].Value, out info.Started);
                info.Safe = head.Contains("(safe settings)");
                // Four lines suffice because the footer is the last two lines, followed by the
                // empty element after the final newline.
                string tail = Tail(file, 4);
                var ec = Regex.Match(tail, @"# exit code: (-?[0-9]+)");
                if (ec.Success) info.ExitCode = ec.Groups[1].Value;
                var pt = Regex.Match(tail, @"# play time: ([0-9:]+)");
                if (pt.Success) info.PlayTime = pt.Groups[1].Value;
            } catch (Exception) { }
            result.Add(info);
        }
        return result;
    }

    /// <summary>
    /// FileShare.ReadWrite lets this open a log the runner still holds for writing. A single Read
    /// may return fewer than 400 characters.
    /// </summary>
    static string Head(string path) {
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
            char[] buf = new char[400];
            int read = reader.Read(buf, 0, buf.Length);
            return new string(buf, 0, read);
        }
    }

    /// <summary>
    /// Reads at most the last 256 KiB and returns "" on any error.
    /// </summary>
    public static string Tail(string path, int lines) {
        try {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                long start = Math.Max(0, fs.Length - 256 * 1024);
                fs.Position = start;
                string text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                var all = text.Split('\n');
                // When reading began mid-file, the first piece is a partial line and is always
                // skipped. With a 10-line file and lines = 300, Skip(max(0, -290)) returns
                // everything.
                return string.Join("\n", all.Skip(Math.Max(start > 0 ? 1 : 0, all.Length - lines)));
            }
        } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Keeps the newest keep files by name. Deletion errors such as a file in use are ignored.
    /// </summary>
    public static void Trim(string dir, int keep) {
        foreach (string f in Directory.GetFiles(dir, "yktk3-*.log").OrderByDescending(x => x, StringComparer.Ordinal).Skip(keep)) {
            try { File.Delete(f); } catch (Exception) { }
        }
    }
}

public static class CardStore {
    public static string CardPath(Launcher launcher) {
        return Path.Combine(launcher.CardsDir, "Mcd001.ps2");
    }
    public static string BackupsDir(Launcher launcher) {
        return Path.Combine(launcher.CardsDir, "backups");
    }
    // Copies the card into backups/ (oldest trimmed to BackupsToKeep). Returns the backup path, or null if there is no card.
    public static string Backup(Launcher launcher, string why) {
        string card = CardPath(launcher);
        if (!File.Exists(card)) return null;
        string dir = BackupsDir(launcher);
        Directory.CreateDirectory(dir);
        string dest = Path.Combine(dir, "Mcd001-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + why + ".ps2");
        File.Copy(card, dest, true);
        int keep; if (!int.TryParse(launcher.State("BackupsToKeep", "10"), out keep) || keep < 1) keep = 10;
        foreach (string f in Directory.GetFiles(dir, "Mcd001-*.ps2").OrderByDescending(x => x, StringComparer.Ordinal).Skip(keep)) File.Delete(f);
        return dest;
    }
}

public class PcInfo {
    /// <summary>
    /// A class is passed by reference to the API. Length 64 is the struct size: two uints (8 bytes)
    /// plus seven ulongs (56 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MemoryStatus {
        public uint Length = 64;
        public uint Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public long Ram = 0;
    public long Vram = 0;
    public string Cpu = "알 수 없음";
    public int Threads = Environment.ProcessorCount;
    public string Gpu = "알 수 없음";
    public int ScreenWidth = 0;
    public int ScreenHeight = 0;

    public static PcInfo Read() {
        var info = new PcInfo();
        try {
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
                if (key != null && key.GetValue("ProcessorNameString") != null) info.Cpu = Regex.Replace(key.GetValue("ProcessorNameString").ToString(), @"\s+", " ").Trim();
            }
        } catch (Exception) { }
        var memory = new MemoryStatus();
        if (GlobalMemoryStatusEx(memory)) info.Ram = (long)memory.TotalPhys;
        // Indexes 0 and 1 are SM_CXSCREEN and SM_CYSCREEN, the primary screen size.
        info.ScreenWidth = GetSystemMetrics(0);
        info.ScreenHeight = GetSystemMetrics(1);

        try {
            // This is the display adapter device class key. Subkeys that fail to open or lack
            // DriverDesc are skipped, as are adapters whose names contain Basic or Remote.
            using (var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                foreach (string name in adapters.GetSubKeyNames()) {
                    try {
                        using (var sub = adapters.OpenSubKey(name)) {
                            object desc = sub == null ? null : sub.GetValue("DriverDesc");
                            if (desc == null || desc.ToString().Contains("Basic") || desc.ToString().Contains("Remote")) continue;
                            long vram = 0;
                            object qword = sub.GetValue("HardwareInformation.qwMemorySize");
                            object dword = sub.GetValue("HardwareInformation.MemorySize");
                            // MemorySize as a DWORD arrives as int and is reinterpreted unsigned,
                            // so 0x80000000 counts as 2 GiB rather than a negative value.
                            if (qword is long) vram = (long)qword;
                            else if (dword is int) vram = (uint)(int)dword;
                            else if (dword is byte[] && ((byte[])dword).Length >= 4) vram = BitConverter.ToUInt32((byte[])dword, 0);
                            // The "unknown" test records the first usable adapter even with zero
                            // VRAM, and later adapters replace it only with more memory.
                            if (vram > info.Vram || info.Gpu == "알 수 없음") { info.Gpu = desc.ToString(); info.Vram = vram; }
                        }
                    } catch (Exception) { }
                }
            }
        } catch (Exception) { }
        return info;
    }

    // Low-memory or integrated (non-Arc Intel) graphics
    public bool WeakGpu {
        // 2684354560 bytes is 2.5 GiB. Any Intel name without Arc counts as weak regardless of
        // VRAM.
        get { return Vram < 2684354560L || (Gpu.Contains("Intel") && !Gpu.Contains("Arc")); }
    }

    // Recommended internal resolution: enough to render the monitor, capped by how much GPU memory can hold
    public int RecommendedScale(out string why) {
        // The screen height is divided by 448 and rounded up: 1080 gives 3 and 2160 gives 5. A
        // zero height still gives 1.
        int forScreen = Math.Max(1, (int)Math.Ceiling(ScreenHeight / 448.0));
        // The caps are 2 for weak GPUs, 3 below 4.5 GiB, 4 below 7 GiB and 6 otherwise. A
        // 1440-line screen gives 4, which a 4 GiB card caps to 3, and the message then names the
        // card.
        int cap = WeakGpu ? 2 : (Vram < 4831838208L ? 3 : (Vram < 7516192768L ? 4 : 6));
        int scale = Math.Min(8, Math.Min(forScreen, cap));
        why = "모니터 " + ScreenWidth + "×" + ScreenHeight + "에는 " + forScreen + "배" + (forScreen > cap ? ", 그래픽카드(" + Size(Vram) + ")에 맞춰 " + scale + "배" : "") + "가 알맞습니다.";
        return scale;
    }

    /// <summary>
    /// Sizes below 1 GiB show whole MB by shifting right 20 bits. Larger sizes show GB to one
    /// decimal, so 2684354560 becomes "2.5 GB".
    /// </summary>
    public static string Size(long bytes) {
        if (bytes <= 0) return "?";
        if (bytes < 1024L * 1024 * 1024) return (bytes >> 20) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB";
    }
}

public class SaveInfo {
    public string Folder;
    public string Title;
    public DateTime Modified;
    public long Bytes;
    public int Files;
}

}
