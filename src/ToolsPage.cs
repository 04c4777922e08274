using System;
using System.Windows;
using System.Windows.Controls;

namespace Yktk3Launcher {
    /// <summary>
    /// 도구 페이지. 소스 저장소에서 새 버전을 받아 다시 빌드하고, Steam 라이브러리에 바로가기를 넣는다.
    /// </summary>
    public class ToolsPage : PageBase {
        public ToolsPage(MainWindow window) : base(window) { }

        protected override FrameworkElement Build() {
            return Ui.Page("도구", "런처와 게임 코드 업데이트, Steam 바로가기.", UpdateCard(), SteamCard());
        }

        private Border UpdateCard() {
            string root = Updater.RepoRoot(Launcher.Dir);
            if (root == null) return Ui.Card("업데이트", Ui.Text("이 폴더는 소스 저장소 안에 있지 않아 여기서 업데이트할 수 없습니다.", "Caption"));
            // MainWindow checks once at start-up and keeps the result here.
            UpdateInfo info = Window.LastUpdate;
            StackPanel body = new StackPanel();
            StackPanel buttons = Ui.Row();
            if (info == null) body.Children.Add(Ui.Text("아직 확인하지 않았습니다.", "Body"));
            else if (info.Error != null) body.Children.Add(Ui.Chip("\uE7BA", "확인하지 못했습니다: " + info.Error, Ui.Brush("Warn")));
            else if (info.Behind == 0) body.Children.Add(Ui.Chip("\uE73E", "최신입니다 (" + info.Local.Substring(0, Math.Min(7, info.Local.Length)) + ")", Ui.Brush("Good")));
            else {
                body.Children.Add(Ui.Text("새 커밋 " + info.Behind + "개가 있습니다.", "Body"));
                foreach (string message in info.Messages) body.Children.Add(Ui.Text("· " + message, "Caption"));
                buttons.Children.Add(Ui.Button("업데이트", delegate {
                    Window.Confirm("업데이트", "런처를 닫고, 명령 창에서 새 코드를 받아 다시 빌드합니다(몇 분). 끝나면 런처가 다시 열립니다.", "업데이트", delegate {
                        try {
                            Updater.Install(Launcher, root);
                            Application.Current.Shutdown();
                        } catch (Exception e) {
                            Window.Error("업데이트를 시작하지 못했습니다", e);
                        }
                    });
                }, "AccentButton", "\uE896", new Thickness(0, 12, 8, 0)));
            }
            buttons.Children.Add(Ui.Button("다시 확인", delegate {
                Updater.CheckAsync(Launcher, delegate(UpdateInfo result) {
                    Window.LastUpdate = result;
                    Window.ShowUpdateBadge(result);
                    Window.Refresh();
                });
            }, null, "\uE72C", new Thickness(0, 12, 0, 0)));
            body.Children.Add(buttons);
            return Ui.Card("업데이트", body);
        }

        private Border SteamCard() {
            string steam = SteamShortcut.SteamPath();
            return Ui.Card("Steam",
                Ui.Text(steam != null ? "Steam 폴더: " + steam : "Steam을 찾지 못했습니다.", "Body"),
                Ui.Button("Steam 라이브러리에 추가", delegate {
                    try {
                        int accounts = SteamShortcut.Add(Launcher);
                        Window.Toast("Steam 계정 " + accounts + "개에 추가했습니다" + (SteamShortcut.SteamRunning ? ". Steam을 다시 시작하면 보입니다." : ""));
                    } catch (Exception e) {
                        Window.Error("Steam에 추가하지 못했습니다", e);
                    }
                }, "AccentButton", "\uE710", new Thickness(0, 12, 0, 0)));
        }
    }
}
