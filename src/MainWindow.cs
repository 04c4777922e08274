/*
 * Builds the launcher's borderless main window in code: a custom title bar, a sidebar of
 * navigation buttons, a host that shows one page at a time, a shared overlay for dialogs and a
 * corner stack of fading toasts. Each page is created from its registered factory on first visit
 * and then cached. The visible page is told when it is hidden or shown: on navigation, before a
 * game starts, after it ends and when the window closes. Play starts the game through the
 * launcher's runner and hides the window on success, and GameFinished brings it back with either
 * the play time or a diagnosis dialog. At startup an update check runs if a repository root is
 * found, and its result drives the title-bar badge.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace Yktk3Launcher
{
    public class MainWindow : Window
    {
        public readonly Launcher Launcher;

        /// <summary>
        /// Every layer shares one cell, and later children draw on top: the glows, then the frame,
        /// then the overlay, then the toasts. So a dialog covers the page, and toasts stay above an
        /// open dialog.
        /// </summary>
        private readonly Grid root = new Grid();
        private readonly Grid host = new Grid();
        /// <summary>
        /// Starts collapsed. Dialog fills and shows it, and each dialog button or CloseDialog
        /// collapses it again.
        /// </summary>
        private readonly Grid overlay = new Grid { Visibility = Visibility.Collapsed };
        private readonly StackPanel toasts = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 24)
        };
        private readonly StackPanel nav = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        /// <summary>
        /// These three maps share the same keys. Add fills factories and navButtons, and Show fills
        /// pages on demand. An unregistered key throws KeyNotFoundException in Navigate or Show.
        /// </summary>
        private readonly Dictionary<string, RadioButton> navButtons = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, IPage> pages = new Dictionary<string, IPage>();
        private readonly Dictionary<string, Func<IPage>> factories = new Dictionary<string, Func<IPage>>();
        public readonly TextBlock UpdateBadge = new TextBlock();
        /// <summary>
        /// The page last shown. It is null only until the first Navigate, which is why each use is
        /// null-checked.
        /// </summary>
        private IPage current;
        public UpdateInfo LastUpdate;

        public MainWindow(Launcher launcher)
        {
            Launcher = launcher;
            Title = "YKTK3 PC 런처";

            // Sizes are clamped to the work area. On a 1366×728 work area, for example, the window
            // opens at 1180×728 with a minimum of 980×640.
            Rect area = SystemParameters.WorkArea;
            Width = Math.Min(1180, area.Width);
            Height = Math.Min(780, area.Height);
            MinWidth = Math.Min(980, area.Width);
            MinHeight = Math.Min(640, area.Height);
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Ui.Res<FontFamily>("UiFont");
            Foreground = Ui.Brush("Text");
            Background = new SolidColorBrush(Color.FromRgb(7, 11, 20));

            // With the standard frame removed, WindowChrome treats the top 44 pixels as the
            // draggable caption, which matches the title-bar row at the top of the frame. It also
            // keeps a 6-pixel resize border.
            WindowStyle = WindowStyle.None;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 44,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // A borderless chrome window that is maximized extends slightly past the screen edges.
            // The 7-pixel inset keeps the content on screen, and it is removed again when the
            // window is restored.
            StateChanged += (s, e) => { root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0); };

            // Centers are relative to the window bounds, so one glow sits near the top-right
            // corner and the other at the bottom-left. They are added first so that all other
            // content draws over them.
            root.Children.Add(Glow(0.88, 0.05, Color.FromArgb(64, 34, 211, 238)));
            root.Children.Add(Glow(0.05, 1.00, Color.FromArgb(56, 168, 85, 247)));

            var frame = new Grid();
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            frame.RowDefinitions.Add(new RowDefinition());
            root.Children.Add(frame);

            frame.Children.Add(TitleBar());
            var body = new Grid();
            Grid.SetRow(body, 1);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            frame.Children.Add(body);

            body.Children.Add(Sidebar());
            host.Margin = new Thickness(12, 4, 28, 0);
            Grid.SetColumn(host, 1);
            body.Children.Add(host);

            root.Children.Add(overlay);
            root.Children.Add(toasts);
            Content = root;

            // The order of these calls sets the order of the sidebar entries. No factory runs
            // here; pages are built on their first visit.
            Add("home", "\uE80F", "홈", () => new HomePage(this));
            Add("video", "\uE7F4", "화면", () => new VideoPage(this));
            Add("controllers", "\uE7FC", "컨트롤러", () => new ControllerPage(this));
            Add("card", "\uE74E", "메모리카드", () => new CardPage(this));
            Add("cheats", "\uE943", "치트", () => new CheatPage(this));
            Add("logs", "\uE8A5", "로그", () => new LogPage(this));
            Add("tools", "\uE713", "도구", () => new ToolsPage(this));

            // This must come after every Add, because Navigate looks the key up in navButtons.
            Navigate("home");

            // Gives the visible page the same Hidden notification it gets when navigating away.
            Closing += (s, e) => { if (current != null) current.Hidden(); };

            // 시작 시 한 번 업데이트를 확인한다.
            if (Updater.RepoRoot(launcher.Dir) != null)
            {
                // The callback stores the result so other code can read it later, then updates the
                // badge.
                Updater.CheckAsync(launcher, info =>
                {
                    LastUpdate = info;
                    ShowUpdateBadge(info);
                });
            }
        }

        /// <summary>상단 타이틀바의 "새 버전" 배지를 갱신한다.</summary>
        public void ShowUpdateBadge(UpdateInfo info)
        {
            // The badge shows only for a check that succeeded and reported at least one commit
            // behind. A null result or an error hides it. For example, Behind = 3 shows "↑ 새 버전
            // (커밋 3개)".
            bool show = info != null && info.Error == null && info.Behind > 0;
            UpdateBadge.Text = show ? "↑ 새 버전 (커밋 " + info.Behind + "개)" : "";
            UpdateBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void CloseDialog()
        {
            // Only hides the overlay; its old card stays until the next Dialog clears it.
            overlay.Visibility = Visibility.Collapsed;
        }

        // ------------------------------------------------------------ 레이아웃

        private static Rectangle Glow(double x, double y, Color color)
        {
            // Fades from the colour at the centre to the same RGB at zero alpha. Fading to
            // Colors.Transparent would pull the edge toward white. The radii are fractions of the
            // rectangle's size.
            var brush = new RadialGradientBrush
            {
                Center = new Point(x, y),
                GradientOrigin = new Point(x, y),
                RadiusX = 0.65,
                RadiusY = 0.75
            };
            brush.GradientStops.Add(new GradientStop(color, 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            // Not hit-testable, so clicks pass through to the content above it.
            return new Rectangle { Fill = brush, IsHitTestVisible = false };
        }

        private UIElement TitleBar()
        {
            // With LastChildFill off, the badge, which is added last, keeps its natural width
            // instead of stretching across the bar.
            var bar = new DockPanel { LastChildFill = false };

            var brand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            brand.Children.Add(new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(6),
                Background = Ui.Brush("PlayGradient"),
                Child = new TextBlock
                {
                    Text = "3", FontWeight = FontWeights.Bold, FontSize = 13,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            brand.Children.Add(new TextBlock
            {
                Text = "YKTK3 PC 런처",
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("SubText"),
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(brand, Dock.Left);
            bar.Children.Add(brand);

            Button closeBtn = Chrome("\uE8BB", "CloseButton", () => Close());
            Button maximize = Chrome("\uE922", "ChromeButton", () =>
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            Button minimize = Chrome("\uE921", "ChromeButton", () => WindowState = WindowState.Minimized);
            // Swaps the maximize glyph to the restore glyph while maximized. It is wired here
            // because maximize is a local.
            StateChanged += (s, e) => maximize.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

            // Right-docked children stack inward from the right edge. Adding close, then maximize,
            // then minimize gives the on-screen order minimize, maximize, close, and the badge
            // added afterwards lands just left of minimize.
            foreach (Button btn in new[] { closeBtn, maximize, minimize })
            {
                DockPanel.SetDock(btn, Dock.Right);
                bar.Children.Add(btn);
            }

            // Styled here because TitleBar runs once, from the constructor. The badge stays
            // collapsed until ShowUpdateBadge finds an update.
            UpdateBadge.Visibility = Visibility.Collapsed;
            UpdateBadge.Foreground = Ui.Brush("Accent");
            UpdateBadge.FontSize = 12;
            UpdateBadge.VerticalAlignment = VerticalAlignment.Center;
            UpdateBadge.Margin = new Thickness(0, 0, 16, 0);
            UpdateBadge.Cursor = Cursors.Hand;
            UpdateBadge.MouseLeftButtonUp += (s, e) => Navigate("tools");
            // Elements inside the caption area get no mouse input unless marked like this. Without
            // it, a click on the badge would start a window drag instead of opening the tools
            // page.
            WindowChrome.SetIsHitTestVisibleInChrome(UpdateBadge, true);
            DockPanel.SetDock(UpdateBadge, Dock.Right);
            bar.Children.Add(UpdateBadge);

            return bar;
        }

        private Button Chrome(string glyph, string style, Action click)
        {
            var btn = new Button { Content = glyph, Style = Ui.Style(style), Height = 44 };
            btn.Click += (s, e) => click();
            // Needed for the same reason as the badge: without it, chrome buttons in the caption
            // strip would not receive clicks.
            WindowChrome.SetIsHitTestVisibleInChrome(btn, true);
            return btn;
        }

        private UIElement Sidebar()
        {
            var dock = new DockPanel();

            var version = new StackPanel { Margin = new Thickness(28, 0, 16, 20) };
            // The second caption is restyled through Children[1], which relies on Ui.Text
            // returning a TextBlock for the casts below.
            version.Children.Add(Ui.Text("プロ野球チームをつくろう！3", "Caption"));
            version.Children.Add(Ui.Text("게임 데이터 미포함\n본인 디스크 이미지 필요", "Caption"));
            ((TextBlock)version.Children[1]).Foreground = Ui.Brush("Muted");
            ((TextBlock)version.Children[1]).Margin = new Thickness(0, 4, 0, 0);
            // Docked to the bottom before nav is added, so nav, as the last child, fills the space
            // above.
            DockPanel.SetDock(version, Dock.Bottom);
            dock.Children.Add(version);

            dock.Children.Add(nav);
            return dock;
        }

        /// <summary>
        /// All buttons share GroupName "nav", so checking one unchecks the rest, and each button's
        /// Checked event drives Show. Registering a key twice replaces its factory and map entry
        /// but leaves the older button in the sidebar.
        /// </summary>
        private void Add(string key, string glyph, string label, Func<IPage> factory)
        {
            factories[key] = factory;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = glyph, Style = Ui.Style("Icon"), Width = 28 });
            content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });

            var button = new RadioButton { Content = content, Style = Ui.Style("Nav"), GroupName = "nav" };
            button.Checked += (s, e) => Show(key);
            navButtons[key] = button;
            nav.Children.Add(button);
        }

        // ------------------------------------------------------------ 화면 전환

        public void Navigate(string key)
        {
            // 이미 선택된 버튼에는 Checked 이벤트가 다시 올라오지 않으므로,
            // 그 경우 화면은 여기서 직접 갱신한다.
            if (navButtons[key].IsChecked == true) Show(key);
            else navButtons[key].IsChecked = true;
        }

        /// <summary>
        /// The outgoing page is hidden before the new one is looked up. When Navigate re-shows the
        /// same key, that page gets Hidden and then Shown in turn.
        /// </summary>
        private void Show(string key)
        {
            if (current != null) current.Hidden();

            // A factory runs once per key. For example, the first visit to "logs" builds a LogPage
            // and stores it, and later visits reuse that instance along with its state.
            IPage page = pages.TryGetValue(key, out page) ? page : (pages[key] = factories[key]());
            current = page;
            // The host holds exactly one page view at a time.
            host.Children.Clear();
            host.Children.Add(page.View);
            page.Shown();

            // Every switch fades the view in from 0 to 1 over 180 ms, and the animation holds the
            // final opacity.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            page.View.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>현재 페이지의 상태를 다시 읽는다.</summary>
        public void Refresh()
        {
            // Reuses the page's Shown hook as a way to re-read its state.
            if (current != null) current.Shown();
        }

        // ------------------------------------------------------------ 실행

        public void Play(bool safe)
        {
            // Hidden is called before the start attempt. On failure, Refresh calls Shown so that
            // the hide/show calls stay paired.
            if (current != null) current.Hidden();

            // Start returns null on success; otherwise it returns a message to show the user.
            string problem = Launcher.Runner.Start(safe);
            if (problem != null)
            {
                ShowProblem(problem);
                Refresh();
                return;
            }

            // 게임 창을 덮지 않도록 런처는 숨겨 둔다. 게임이 끝나면
            // GameFinished에서 결과와 함께 다시 나타난다.
            Hide();
        }

        public void ShowProblem(string problem)
        {
            Dialog("\uE7BA", Ui.Brush("Warn"), "게임을 시작할 수 없습니다", problem,
                new DialogAction("확인", null, true));
        }

        public void GameFinished(RunResult result)
        {
            // This is Window.Show with no arguments, not the private Show(string). It brings back
            // the window hidden in Play, and Refresh then pairs with the Hidden call made there.
            Show();
            Activate();
            Refresh();

            Diagnosis d = result.Diagnosis;
            if (d == null)
            {
                // Without a diagnosis, only the play time is reported, for example 1:05:09 after
                // 65 minutes and 9 seconds.
                Toast("플레이 시간 " + result.Ran.ToString(@"h\:mm\:ss"));
                return;
            }

            var actions = new List<DialogAction>();
            // The retry is offered, as the primary action, only when the diagnosis says safe
            // settings may help.
            if (d.SafeModeHelps)
                actions.Add(new DialogAction("안전 설정으로 다시 실행", () => Play(true), true));
            actions.Add(new DialogAction("로그 보기", () => Navigate("logs"), false));
            actions.Add(new DialogAction("닫기", null, false));

            // The message joins the detail and the advice. A note is added when this run already
            // used safe settings, so the user is not pointed back to the same attempt.
            Dialog("\uE783", Ui.Brush("Bad"), d.Title,
                d.Detail + "\n\n" + d.Advice + (result.SafeMode ? "\n\n(이번 실행은 이미 안전 설정이었습니다.)" : ""),
                actions.ToArray());
        }

        // ------------------------------------------------------------ 대화상자

        public void Dialog(string glyph, Brush glyphBrush, string title, string message, params DialogAction[] actions)
        {
            // All dialogs share this one overlay, so clearing it here replaces any open dialog.
            overlay.Children.Clear();
            // The dimmed background, about 69% opaque (176 of 255), also catches clicks, so the
            // page beneath cannot be used while a dialog is open.
            overlay.Background = new SolidColorBrush(Color.FromArgb(176, 2, 4, 10));

            var card = new Border
            {
                Style = Ui.Style("Card"),
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(28),
                Background = new SolidColorBrush(Color.FromRgb(16, 23, 40))
            };
            card.Effect = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 40, ShadowDepth = 0, Opacity = 0.6
            };

            var panel = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            head.Children.Add(new TextBlock
            {
                Text = glyph, Style = Ui.Style("Icon"), FontSize = 22,
                Foreground = glyphBrush, Margin = new Thickness(0, 0, 12, 0)
            });
            TextBlock titleText = Ui.Text(title, "H2");
            titleText.Margin = new Thickness(0);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(titleText);
            panel.Children.Add(head);
            panel.Children.Add(Ui.Text(message, "Body"));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0)
            };
            foreach (DialogAction action in actions)
            {
                DialogAction captured = action;
                // The overlay is collapsed before the action runs, so an action that opens another
                // dialog stays visible. For example, a safe retry whose Play fails shows
                // ShowProblem's dialog.
                buttons.Children.Add(Ui.Button(captured.Label,
                    () => { overlay.Visibility = Visibility.Collapsed; if (captured.Run != null) captured.Run(); },
                    captured.Primary ? "AccentButton" : null, null, new Thickness(8, 0, 0, 0)));
            }
            panel.Children.Add(buttons);

            card.Child = panel;
            overlay.Children.Add(card);
            overlay.Visibility = Visibility.Visible;

            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }

        /// <summary>
        /// The confirm button is primary and runs the action; cancel only closes the dialog.
        /// </summary>
        public void Confirm(string title, string message, string yes, Action run)
        {
            Dialog("\uE897", Ui.Brush("Accent"), title, message,
                new DialogAction(yes, run, true),
                new DialogAction("취소", null, false));
        }

        /// <summary>
        /// Only the exception's Message is shown.
        /// </summary>
        public void Error(string title, Exception error)
        {
            Dialog("\uE783", Ui.Brush("Bad"), title, error.Message,
                new DialogAction("확인", null, true));
        }

        /// <summary>
        /// Toasts pile up in the bottom-right stack, newest at the bottom. Each one removes itself
        /// after fading out.
        /// </summary>
        public void Toast(string text)
        {
            var toast = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 30, 51)),
                BorderBrush = Ui.Brush("Accent"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Ui.Brush("Text"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 640
                },
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(34, 211, 238), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.35
                }
            };
            toasts.Children.Add(toast);

            // Texts longer than 40 characters stay fully visible for 5 seconds and shorter ones
            // for 2.6 seconds, followed by a 0.5-second fade.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500))
            {
                BeginTime = TimeSpan.FromSeconds(text.Length > 40 ? 5 : 2.6)
            };
            // Removing each toast once its fade completes keeps the stack from growing without
            // limit.
            fadeOut.Completed += (s, e) => toasts.Children.Remove(toast);
            toast.BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
