/*
 * Builds the memory card page, which shows the current card's saves and free space, lists its
 * backups, and offers several ways to replace the card. Restoring, importing, building from save
 * folders and blanking the card all go through Replace. Replace refuses while the game is running,
 * obtains the new bytes, backs up the current card with a reason tag, writes the new card and
 * rebuilds the window. Why maps tag endings in backup names to labels. The auto-backup and
 * keep-count settings are only stored through Launcher state here.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Yktk3Launcher
{
    /// <summary>
    /// Manages the PCSX2-format memory card as a whole: what it holds, which
    /// saves those are, backing it up, and swapping it for another card.
    /// </summary>
    public class CardPage : PageBase
    {
        public CardPage(MainWindow window) : base(window) { }

        /// <summary>Why a backup was taken, worked out from its name.</summary>
        static string Why(string file)
        {
            // Only these four name endings get a label; any other backup name gets an empty label,
            // so its row shows just the timestamp.
            if (file.EndsWith("-auto.ps2")) return "실행 전 자동";
            if (file.EndsWith("-manual.ps2")) return "직접 백업";
            if (file.EndsWith("-before-restore.ps2")) return "복원하기 전";
            if (file.EndsWith("-before-import.ps2")) return "가져오기 전";
            return "";
        }

        /// <summary>
        /// The contents callback runs before any backup is taken. If it returns null or throws, the
        /// current card is neither backed up nor overwritten. Errors from the callback, the backup
        /// or the write all end up in the single catch below.
        /// </summary>
        void Replace(string why, Func<byte[]> contents, string done)
        {
            // This check comes first, so a running game blocks the whole operation, including
            // reading the new source.
            if (Game.IsRunning) { Window.ShowProblem("게임이 실행 중입니다. 게임을 끈 다음에 바꿔 주세요."); return; }
            try
            {
                var data = contents();
                // A null result means the caller gave up, so the method returns with no backup,
                // toast or refresh.
                if (data == null) return;
                // The backup is taken before the write, so the card being replaced is kept; if
                // Backup throws, the card is not written.
                CardStore.Backup(Launcher, why);
                // This creates the cards folder in case no card has been made yet. It does nothing
                // if the folder already exists.
                Directory.CreateDirectory(Launcher.CardsDir);
                File.WriteAllBytes(CardStore.CardPath(Launcher), data);
                Window.Toast(done);
                Window.Refresh();
            }
            catch (Exception ex) { Window.Error("메모리카드를 바꾸지 못했습니다", ex); }
        }

        protected override FrameworkElement Build()
        {
            var path = CardStore.CardPath(Launcher);
            var stack = new StackPanel();
            if (!File.Exists(path))
                stack.Children.Add(Ui.Text("아직 카드가 없습니다. 게임을 처음 시작하면 만들어집니다.", "Caption"));
            else
            {
                Ps2Card card = null;
                // Any load failure is swallowed, which leaves card null and shows the
                // unreadable-format chip instead.
                try { card = Ps2Card.Load(path); } catch { }

                if (card == null || !card.Valid)
                    stack.Children.Add(Ui.Chip("\uE7BA", "카드 형식을 읽지 못했습니다", Ui.Brush("Warn")));
                else
                {
                    var saves = card.Saves();
                    int free = card.FreeClusters();

                    var summary = new WrapPanel();
                    summary.Children.Add(Ui.Chip("\uE73E", "PCSX2 형식 · 8 MB", Ui.Brush("Good")));
                    summary.Children.Add(Ui.Chip("\uE74E", "세이브 " + saves.Count + "개", Ui.Brush("Accent")));
                    // Free space is free clusters times ClusterBytes, computed as a long before
                    // dividing to KB. For example, 100 clusters of 1024 bytes would show 100 KB.
                    summary.Children.Add(Ui.Chip("\uE9D9", "남은 공간 " + ((long)free * card.ClusterBytes / 1024) + " KB", Ui.Brush("SubText")));
                    stack.Children.Add(summary);

                    // Newest saves come first. Saves whose Modified is DateTime.MinValue sort last
                    // and show no date.
                    foreach (var s in saves.OrderByDescending(s => s.Modified))
                    {
                        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                        row.ColumnDefinitions.Add(new ColumnDefinition());
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var left = new StackPanel();
                        // When a save has no title, its folder name is shown instead.
                        left.Children.Add(new TextBlock { Text = s.Title ?? s.Folder, FontFamily = Ui.Res<FontFamily>("TitleFont"), FontSize = 14, Foreground = Ui.Brush("Text") });
                        left.Children.Add(Ui.Text(s.Folder + " · 파일 " + s.Files + "개", "Caption"));
                        row.Children.Add(left);
                        // Sizes round up to whole KB: 1 byte gives 1 KB, 1024 bytes gives 1 KB,
                        // and 1025 bytes gives 2 KB.
                        var right = Ui.Text((s.Modified == DateTime.MinValue ? "" : s.Modified.ToString("yyyy-MM-dd HH:mm")) + "\n" + ((s.Bytes + 1023) / 1024) + " KB", "Caption");
                        right.TextAlignment = TextAlignment.Right;
                        Grid.SetColumn(right, 1);
                        row.Children.Add(right);

                        stack.Children.Add(new Border
                        {
                            Background = new SolidColorBrush(Color.FromRgb(20, 28, 46)),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(14, 10, 14, 10),
                            Margin = new Thickness(0, 0, 0, 6),
                            Child = row
                        });
                    }
                }
            }
            stack.Children.Add(Ui.Row(
                Ui.Button("지금 백업", () => { try { CardStore.Backup(Launcher, "manual"); Window.Toast("백업했습니다"); Window.Refresh(); } catch (Exception ex) { Window.Error("백업하지 못했습니다", ex); } }, "AccentButton", "\uE8F7", new Thickness(0, 10, 8, 0)),
                Ui.Button("폴더 열기", () => Ui.OpenFolder(Launcher.CardsDir), null, "\uE838", new Thickness(0, 10, 0, 0))));

            // Backups, newest first, each with a restore button.
            var backups = new StackPanel();
            var dir = CardStore.BackupsDir(Launcher);
            // Backups are ordered by full file name using ordinal comparison, not by write time. A
            // missing backups folder yields an empty list rather than an exception.
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "Mcd001-*.ps2").OrderByDescending(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
            if (files.Length == 0) backups.Children.Add(Ui.Text("아직 백업이 없습니다.", "Caption"));
            foreach (var file in files)
            {
                // Each restore button's closure keeps its own file path.
                var f = file;
                var when = File.GetLastWriteTime(f);
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = Ui.Text(when.ToString("yyyy-MM-dd HH:mm:ss") + "   " + Why(f), "Body");
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                var restore = Ui.Button("이 백업으로 복원", delegate
                {
                    // The backup file is read only after the user confirms. If it has vanished by
                    // then, the read fails inside Replace and the card is left as it was.
                    Window.Confirm("백업으로 복원", when.ToString("yyyy-MM-dd HH:mm:ss") + " 백업으로 카드를 되돌립니다. 지금 카드는 먼저 백업해 둡니다.", "복원",
                        () => Replace("before-restore", () => File.ReadAllBytes(f), "복원했습니다"));
                }, null, "\uE777");
                restore.Padding = new Thickness(12, 5, 12, 5);
                Grid.SetColumn(restore, 1);
                row.Children.Add(restore);
                backups.Children.Add(row);
            }

            // The settings below read Launcher state with defaults "1" for AutoBackup and "10" for
            // BackupsToKeep. Choices takes value and label pairs.
            return Ui.Page("메모리카드", @"memcards\Mcd001.ps2 (PCSX2와 같은 형식). 게임을 시작하기 전에 자동으로 백업할 수 있습니다.", new[]
            {
                Ui.Card("카드 1 (Mcd001.ps2)", stack),
                Ui.Card("백업", Ui.Setting("게임 시작 전 자동 백업", "시작할 때마다 카드를 backups 폴더에 복사합니다.",
                        Ui.Switch(Launcher.State("AutoBackup", "1") == "1", on => { Launcher.SetState("AutoBackup", on ? "1" : "0"); Window.Toast(on ? "자동 백업 켬" : "자동 백업 끔"); })),
                        Ui.Setting("보관할 백업 수", "넘으면 오래된 것부터 지웁니다.",
                        Ui.Choices(Launcher.State("BackupsToKeep", "10"), v => { Launcher.SetState("BackupsToKeep", v); Window.Toast("저장했습니다"); }, "5","5개","10","10개","20","20개","50","50개")),
                        backups),
                Ui.Card("가져오기", Ui.Text("가져오기 전에 지금 카드를 자동으로 백업합니다.", "Caption"),
                    Ui.Row(
                        Ui.Button("PCSX2 카드 파일 가져오기", () =>
                        {
                            var dialog = new OpenFileDialog { Title = "PCSX2 메모리카드 (.ps2)", Filter = "PS2 메모리카드 (*.ps2;*.mcd;*.bin)|*.ps2;*.mcd;*.bin|모든 파일 (*.*)|*.*" };
                            // Cancelling the file dialog returns before Replace, so nothing is
                            // backed up.
                            if (dialog.ShowDialog(Window) != true) return;
                            // The imported bytes are parsed as a card before use. An invalid file
                            // throws InvalidDataException inside Replace, before any backup, so
                            // the current card stays unchanged.
                            Replace("before-import", () => { var data = File.ReadAllBytes(dialog.FileName); if (!new Ps2Card(data).Valid) throw new InvalidDataException("PS2 메모리카드 형식이 아닙니다: " + dialog.FileName); return data; }, "카드를 가져왔습니다");
                        }, null, "\uE8B5", new Thickness(0, 12, 8, 0)),
                        Ui.Button("폴더 세이브로 새 카드 만들기", () =>
                        {
                            var folder = Ui.FolderDialog("세이브 폴더들이 들어 있는 폴더 (PCSX2 폴더형 카드, 옛 빌드의 mc0 등)");
                            // A null folder means the folder picker was cancelled.
                            if (folder == null) return;
                            // The card is built only after confirmation, and the out count from
                            // Build is discarded. The blank-card button below calls Build with
                            // null in the same way, also under the before-import tag.
                            Window.Confirm("새 카드 만들기", folder + " 안의 폴더들을 세이브로 넣은 새 카드로 지금 카드를 바꿉니다.", "만들기",
                                () => Replace("before-import", () => { int unused; return Ps2Card.Build(folder, out unused); }, "새 카드를 만들었습니다"));
                        }, null, "\uE8F4", new Thickness(0, 12, 8, 0)),
                        Ui.Button("빈 카드로 초기화", () => Window.Confirm("빈 카드로 초기화", "카드의 모든 세이브를 지우고 포맷된 빈 카드로 바꿉니다. 지금 카드는 먼저 백업해 둡니다.", "초기화",
                            () => Replace("before-import", () => { int unused; return Ps2Card.Build(null, out unused); }, "빈 카드로 초기화했습니다")), null, "\uE74D", new Thickness(0, 12, 0, 0))))
            });
        }
    }
}
