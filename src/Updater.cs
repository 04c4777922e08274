/*
 * Checks whether the git checkout containing the launcher is behind the main branch on GitHub, and
 * starts a visible script that pulls and rebuilds. Check walks up from the launcher folder to the
 * repository and reads the current commit straight from .git files without running git. It then
 * asks the GitHub API how far main is ahead, and UpdateInfo carries the result or an error message
 * instead of an exception. CheckAsync runs Check on a background thread and hands the result back
 * through the WPF dispatcher. Install writes and starts a batch file that rebuilds with build.py
 * and reopens the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Yktk3Launcher
{
    public class UpdateInfo
    {
        /// <summary>
        /// Commit hash read from the checkout; null when no repository or ref was found.
        /// </summary>
        public string Local;
        /// <summary>
        /// Set only by the fallback in Check that fetches the latest commit on main.
        /// </summary>
        public string Remote;
        public string Error;
        public int Behind;               // 쌓인 새 커밋
        /// <summary>
        /// First lines of the new commits' messages, newest first.
        /// </summary>
        public List<string> Messages = new List<string>();
    }

    public static class Updater
    {
        public const string Repository = "BrideTia/Make-Baseball-Team-Game-Project";

        // 게임 폴더(Option/…/launcher)에서 위로 올라가며 .git을 찾습니다
        public static string RepoRoot(string dir)
        {
            // Checks the starting folder and at most five parents, six folders in all, and
            // requires .git to be a directory.
            for (int i = 0; i <= 5 && dir != null; i++, dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, ".git"))) return dir;
            return null;
        }

        /// <summary>
        /// Resolves HEAD without git: a detached HEAD is returned as it is. For ref:
        /// refs/heads/main it first reads the loose file .git\refs\heads\main, then packed-refs,
        /// where the first 40 characters of the matching line are the hash. Any failure gives null.
        /// </summary>
        public static string LocalCommit(string root)
        {
            try
            {
                string git = Path.Combine(root, ".git");
                string head = File.ReadAllText(Path.Combine(git, "HEAD")).Trim();
                if (!head.StartsWith("ref:")) return head;
                string reference = head.Substring(4).Trim();
                string loose = Path.Combine(git, reference.Replace('/', '\\'));
                if (File.Exists(loose)) return File.ReadAllText(loose).Trim();
                string packed = Path.Combine(git, "packed-refs");
                if (File.Exists(packed))
                    foreach (string line in File.ReadAllLines(packed))
                        if (line.EndsWith(" " + reference)) return line.Substring(0, 40);
            }
            catch (Exception) { }
            return null;
        }

        static string Get(string url)
        {
            // Adds TLS 1.2 to the process-wide protocol set, which the GitHub API requires; the
            // setting stays on for later requests.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var web = new WebClient())
            {
                // The GitHub API rejects requests that have no User-Agent header.
                web.Headers[HttpRequestHeader.UserAgent] = "YKTK3-Launcher";
                web.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
                web.Encoding = Encoding.UTF8;
                return web.DownloadString(url);
            }
        }

        /// <summary>
        /// Never throws: every failure ends up in Error.
        /// </summary>
        public static UpdateInfo Check(Launcher launcher)
        {
            var info = new UpdateInfo();
            try
            {
                string root = RepoRoot(launcher.Dir);
                info.Local = root == null ? null : LocalCommit(root);
                // A folder outside any repository and an unreadable HEAD both stop here, before
                // any network call.
                if (info.Local == null) { info.Error = "git 저장소가 아닙니다"; return info; }

                var serializer = new JavaScriptSerializer();
                try
                {
                    var compare = serializer.Deserialize<Dictionary<string, object>>(
                        Get("https://api.github.com/repos/" + Repository + "/compare/" + info.Local + "...main"));
                    // In a local...main comparison, ahead_by counts the commits on main that the
                    // local commit lacks, which is how far behind the checkout is.
                    info.Behind = Convert.ToInt32(compare["ahead_by"]);
                    var list = compare["commits"] as System.Collections.ArrayList;
                    if (list != null)
                        foreach (Dictionary<string, object> c in list.Cast<Dictionary<string, object>>().Reverse())
                            info.Messages.Add(((string)((Dictionary<string, object>)c["commit"])["message"]).Split('\n')[0]);
                }
                catch (WebException)
                {
                    // Any HTTP failure of the compare, such as a local commit GitHub does not
                    // know, falls back to the tip of main. Behind then only says whether the
                    // hashes differ, 0 or 1, not how many commits. A WebException here reaches the
                    // outer catch.
                    var commit = serializer.Deserialize<Dictionary<string, object>>(
                        Get("https://api.github.com/repos/" + Repository + "/commits/main"));
                    info.Remote = (string)commit["sha"];
                    info.Behind = info.Remote == info.Local ? 0 : 1;
                    if (info.Behind > 0) info.Messages.Add(((string)((Dictionary<string, object>)commit["commit"])["message"]).Split('\n')[0]);
                }
            }
            catch (Exception e) { info.Error = e.Message; }
            return info;
        }

        public static void CheckAsync(Launcher launcher, Action<UpdateInfo> done)
        {
            // Application.Current must exist when this is called; done then runs on the
            // application dispatcher's thread, not on the worker.
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            var thread = new System.Threading.Thread(() =>
            {
                var info = Check(launcher);
                dispatcher.BeginInvoke(done, info);
            });
            // A background thread does not keep the process alive if the launcher exits during the
            // check.
            thread.IsBackground = true;
            thread.Start();
        }

        // 배치 파일 안에서 %가 변수로 풀리지 않게 합니다
        static string Batch(string value)
        {
            // Doubling % makes cmd treat it as a literal, e.g. C:\100% becomes C:\100%%; null
            // passes through.
            return value == null ? null : value.Replace("%", "%%");
        }

        // git pull과 다시 빌드를 보이는 창에서 실행합니다. 진행 로그가 보입니다.
        public static void Install(Launcher launcher, string root, bool pull = true)
        {
            // The script path is fixed, so each run overwrites the previous script.
            string script = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "yktk3-update.cmd");
            string launcherExe = Path.Combine(launcher.Dir, "YKTK3 Launcher.exe");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Switches the console to the UTF-8 code page so the Korean echo lines, which are
            // written as UTF-8, display correctly.
            sb.AppendLine("chcp 65001 > nul");
            sb.AppendLine("title YKTK3 update");
            sb.AppendLine(pull ? "echo YKTK3: GitHub에서 새 코드를 받고 다시 빌드합니다." : "echo YKTK3: 치트를 포함해 게임 코드를 다시 만들고 빌드합니다.");
            sb.AppendLine("timeout /t 2 /nobreak > nul");
            sb.AppendLine("cd /d \"" + Batch(root) + "\"");
            // --ff-only makes the pull fail instead of merging when local history has diverged,
            // and each step jumps to failed on a nonzero exit code.
            if (pull) sb.AppendLine("git pull --ff-only || goto failed");
            sb.AppendLine("py -3 build.py generate || goto failed");
            sb.AppendLine("py -3 build.py build || goto failed");
            sb.AppendLine("echo.");
            sb.AppendLine("echo 업데이트를 마쳤습니다. 런처를 다시 엽니다.");
            // On success the launcher starts again as a new process and the window closes; on
            // failure, pause keeps the log open.
            sb.AppendLine("start \"\" \"" + Batch(launcherExe) + "\"");
            sb.AppendLine("exit /b 0");
            sb.AppendLine(":failed");
            sb.AppendLine("echo.");
            sb.AppendLine("echo 업데이트 중 오류가 났습니다. 위 메시지를 확인해 주세요.");
            sb.AppendLine("pause");
            // Written as UTF-8 without a byte order mark, because cmd would read a BOM as part of
            // the first command.
            File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));
            // UseShellExecute gives the script its own visible console; Install returns without
            // waiting for it.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                UseShellExecute = true,
                WorkingDirectory = root,
            });
        }
    }
}
