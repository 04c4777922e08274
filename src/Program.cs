/*
 * Starts the WPF app: it loads the theme, creates a Launcher for the exe's folder, and either
 * opens the main window or, with --play, starts the game directly. The window is created only when
 * first needed. The app ends only on an explicit Shutdown, when the window closes or when a run
 * finishes with no window open and nothing to report.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;

namespace Yktk3Launcher {
    /// <summary>
    /// 시작점. --play를 주면 창 없이 바로 게임을 켜고, 끝난 뒤 알릴 것이 있을 때만 창을 띄운다.
    /// </summary>
    internal static class Program {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args) {
            try { SetProcessDPIAware(); } catch (Exception) { }
            // Explicit shutdown keeps the app alive with --play, while no window exists and the
            // game runs.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            using (Stream theme = typeof(Program).Assembly.GetManifestResourceStream("Theme.xaml")) {
                app.Resources = (ResourceDictionary)XamlReader.Load(theme);
            }
            // The trailing separator is trimmed so Path.Combine and Disc.Find see a plain folder
            // path.
            Launcher launcher = new Launcher(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
            bool play = args.Any(arg => arg.Equals("--play", StringComparison.OrdinalIgnoreCase));

            MainWindow window = null;
            Func<MainWindow> showWindow = delegate {
                if (window == null) {
                    window = new MainWindow(launcher);
                    window.Closed += delegate { app.Shutdown(); };
                }
                window.Show();
                window.Activate();
                return window;
            };
            launcher.Runner.Finished += delegate(RunResult result) {
                // With no window open and no diagnosis, the app exits without showing anything.
                if (window == null && result.Diagnosis == null) {
                    app.Shutdown();
                    return;
                }
                showWindow().GameFinished(result);
            };

            if (play) {
                string problem = launcher.Runner.Start(false);
                if (problem != null) showWindow().ShowProblem(problem);
            } else {
                showWindow();
            }
            return app.Run();
        }
    }
}
