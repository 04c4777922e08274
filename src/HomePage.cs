/*
 * Builds the launcher's home screen. Build reads the disc image path and the PC info once and
 * passes the same values to each section. The sections are a hero banner with a field drawing, an
 * optional cover picture, status chips and play buttons; then a one-time recommendation banner;
 * then disc, play-record and PC cards. Buttons write launcher config or state and then call
 * Window.Refresh so the page shows the new values. Recommendation.Apply is shared by the banner
 * and the PC card, so both write the same three video settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Yktk3Launcher {
public class HomePage : PageBase {

  public HomePage(MainWindow window) : base(window) { }

  /// <summary>
  /// The disc path and PcInfo are read once here and handed to every section, so the hero chips,
  /// banner and cards all describe the same snapshot within one build.
  /// </summary>
  protected override FrameworkElement Build() {
    string disc = Launcher.DiscImage;
    PcInfo pc = PcInfo.Read();

    StackPanel stack = new StackPanel() { Margin = new Thickness(16, 8, 16, 24) };
    stack.Children.Add(Hero(disc));

    FrameworkElement rec = RecommendationBanner(pc);
    // RecommendationBanner returns null once the user has answered it for this GPU and screen
    // size, so nothing is added then.
    if (rec != null) stack.Children.Add(rec);

    Border discCard = DiscCard(disc);
    Border recordCard = RecordCard();
    Border pcCard = PcCard(pc);
    // Only the first two cards get a right margin, which spaces the three columns while the last
    // card stays flush with the right edge.
    discCard.Margin = recordCard.Margin = new Thickness(0, 0, 16, 16);
    stack.Children.Add(Ui.Columns(3, discCard, recordCard, pcCard));
    return new ScrollViewer() { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
  }

  // ---------- 히어로: 구장 일러스트 + 시작 버튼 ----------
  FrameworkElement Hero(string disc) {
    Grid hero = new Grid() { Height = 370, Margin = new Thickness(0, 0, 0, 18) };
    // The clip is rebuilt on every size change because a RectangleGeometry holds fixed sizes.
    // Radius 24 matches the background border, so the drawing with its negative margin and the
    // cover picture are trimmed to the rounded corners.
    hero.SizeChanged += delegate {
      hero.Clip = new RectangleGeometry(new Rect(0, 0, hero.ActualWidth, hero.ActualHeight), 24, 24);
    };

    LinearGradientBrush bg = new LinearGradientBrush() { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
    bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x0E, 0x1B, 0x3C), 0.0));
    bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x16, 0x10, 0x36), 0.62));
    bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x0A, 0x12, 0x24), 1.0));
    hero.Children.Add(new Border() { Background = bg, CornerRadius = new CornerRadius(24), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1) });

    FrameworkElement art = FieldArt();
    art.HorizontalAlignment = HorizontalAlignment.Right;
    art.VerticalAlignment = VerticalAlignment.Bottom;
    art.Margin = new Thickness(0, 0, 10, -6);
    hero.Children.Add(art);

    string cover = Launcher.State("CoverImage");
    // An empty state value or a missing file skips the cover. A file that fails to decode is
    // caught below, so the hero simply shows no cover instead of failing the whole page.
    if (cover.Length > 0 && File.Exists(cover)) {
      try {
        BitmapImage img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open. That lets
        // PickCover overwrite the same launcher-cover file later. IgnoreImageCache makes a new
        // cover written under the same name show instead of the cached old one.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        img.UriSource = new Uri(cover);
        img.EndInit();
        hero.Children.Add(new Border() {
          Width = 228, Height = 310, CornerRadius = new CornerRadius(16),
          HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(0, 0, 48, 0),
          Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill },
          BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1),
          Effect = new DropShadowEffect() { Color = Color.FromRgb(0x22, 0xD3, 0xEE), BlurRadius = 36, ShadowDepth = 0, Opacity = 0.45 }
        });
      } catch (Exception) { }
    }

    StackPanel left = new StackPanel() { Margin = new Thickness(44, 30, 40, 30), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
    TextBlock eyebrow = Ui.Text("PLAYSTATION 2  ·  SEGA  ·  2005", "Caption");
    eyebrow.Foreground = Ui.Brush("Accent");
    eyebrow.FontWeight = FontWeights.SemiBold;
    left.Children.Add(eyebrow);
    left.Children.Add(new TextBlock() {
      Text = "プロ野球チームを\nつくろう！3", FontFamily = Ui.Res<FontFamily>("TitleFont"), FontSize = 44, FontWeight = FontWeights.Bold,
      Foreground = Brushes.White, LineHeight = 54, Margin = new Thickness(0, 10, 0, 0),
      Effect = new DropShadowEffect() { Color = Color.FromRgb(0x63, 0x66, 0xF1), BlurRadius = 26, ShadowDepth = 0, Opacity = 0.7 }
    });
    TextBlock sub = Ui.Text("Make Baseball Team Game Project  ·  PC 포트", "Caption");
    sub.FontSize = 14;
    sub.Margin = new Thickness(0, 10, 0, 18);
    left.Children.Add(sub);

    WrapPanel chips = new WrapPanel() { MaxWidth = 560, Margin = new Thickness(0, 0, 0, 18) };
    chips.Children.Add(disc != null
      ? Ui.Chip("\uE73E", "디스크 확인됨", Ui.Brush("Good"))
      : Ui.Chip("\uE7BA", "디스크 없음", Ui.Brush("Warn")));
    string cardPath = CardStore.CardPath(Launcher);
    if (File.Exists(cardPath)) {
      // A value of -1 marks a card that could not be loaded or parsed; the chip is then shown
      // without a count, while a readable card with no saves shows 0.
      int saves = -1;
      try { saves = Ps2Card.Load(cardPath).Saves().Count; } catch (Exception) { }
      chips.Children.Add(Ui.Chip("\uE74E", saves >= 0 ? "메모리카드 · 세이브 " + saves + "개" : "메모리카드", Ui.Brush("Accent")));
    }
    int cheatCount = Cheats.EnabledNames(Launcher).Count;
    if (cheatCount > 0) chips.Children.Add(Ui.Chip("\uE943", "치트 " + cheatCount + "개 켜짐", Ui.Brush("Accent2")));
    // AutoBackup counts as "1" when the state is absent, so this chip appears unless the state
    // holds another value.
    if (Launcher.State("AutoBackup", "1") == "1") chips.Children.Add(Ui.Chip("\uE8F7", "시작 전 자동 백업", Ui.Brush("SubText")));
    left.Children.Add(chips);

    Button play = new Button() { Style = Ui.Style("PlayButton"), Content = Ui.Row(Ui.Icon("\uE768", 20, Brushes.White), new TextBlock() { Text = "  플레이", VerticalAlignment = VerticalAlignment.Center }) };
    // Play(false) is the normal start; the second button passes true for the one-run safe start
    // described in its tooltip.
    play.Click += delegate { Window.Play(false); };
    Button safe = Ui.Button("안전 설정으로 실행", delegate { Window.Play(true); }, null, "\uE83D", new Thickness(16, 0, 0, 0));
    safe.ToolTip = "이번 한 번만 1배 해상도, HD 텍스처·필터·치트 끔으로 실행합니다 (설정은 바뀌지 않습니다).";
    StackPanel playRow = Ui.Row(play, safe);
    playRow.VerticalAlignment = VerticalAlignment.Center;
    left.Children.Add(playRow);
    TextBlock hint = Ui.Text("게임 중  F1 단축키 목록 · F2 메뉴 · F7 200% · F8 터보 · F5 빠른 저장 · F9 불러오기", "Caption");
    hint.Margin = new Thickness(4, 14, 0, 0);
    left.Children.Add(hint);
    hero.Children.Add(left);

    Button coverButton = Ui.Button("표지 이미지", PickCover, null, "\uE8B9", null);
    coverButton.HorizontalAlignment = HorizontalAlignment.Right;
    coverButton.VerticalAlignment = VerticalAlignment.Top;
    coverButton.Margin = new Thickness(0, 16, 16, 0);
    coverButton.Padding = new Thickness(12, 6, 12, 6);
    coverButton.Opacity = 0.85;
    hero.Children.Add(coverButton);
    return hero;
  }

  // 야구장 일러스트
  static FrameworkElement FieldArt() {
    // Hit testing is off so the drawing, which lies under the text and buttons, never takes mouse
    // input; its 560×360 size is the coordinate space for the paths below.
    Canvas c = new Canvas() { Width = 560, Height = 360, Opacity = 0.55, IsHitTestVisible = false };
    SolidColorBrush line = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));
    SolidColorBrush accent = new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7));
    // Each call parses the path markup and adds one stroked shape to the canvas, with rounded
    // joins.
    Action<string, Brush, double> path = delegate(string data, Brush brush, double thickness) {
      c.Children.Add(new System.Windows.Shapes.Path() { Data = Geometry.Parse(data), Stroke = brush, StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round });
    };
    // Home plate sits at (300,340), and each foul line runs 212 across and 212 up at 45°.
    path("M 300,340 L 88,128 M 300,340 L 512,128", line, 1.6);                     // 파울 라인
    // The fence endpoints lie 212·√2 ≈ 299.8 from home, so a radius-300 arc through them is
    // centred almost exactly on home plate, near (300,340.3).
    path("M 88,128 A 300,300 0 0 1 512,128", accent, 2.2);                          // 홈런 담장
    // Both endpoints are 117 across and 117 up from home, about 165.5 away, so this radius-165 arc
    // is also roughly centred on home.
    path("M 183,223 A 165,165 0 0 1 417,223", line, 1.2);                           // 내야 경계
    // Each base corner is 110 along both axes from home, so the diamond is a square turned 45°.
    path("M 300,340 L 410,230 L 300,120 L 190,230 Z", line, 2);                     // 다이아몬드
    // There are three small squares, each 8 on a side from its centre, placed on the diamond's
    // right, top and left corners: (410,230), (300,120) and (190,230).
    path("M 410,222 L 418,230 L 410,238 L 402,230 Z M 300,112 L 308,120 L 300,128 L 292,120 Z M 190,222 L 198,230 L 190,238 L 182,230 Z", line, 2); // 베이스
    Ellipse mound = new Ellipse() { Width = 18, Height = 18, Stroke = line, StrokeThickness = 1.6 };
    // With an 18-wide ellipse, left 291 and top 221 put its centre at (300,230), the middle of the
    // diamond.
    Canvas.SetLeft(mound, 291); Canvas.SetTop(mound, 221);
    c.Children.Add(mound);
    c.Effect = new DropShadowEffect() { Color = Color.FromRgb(0x22, 0xD3, 0xEE), BlurRadius = 14, ShadowDepth = 0, Opacity = 1 };
    return c;
  }

  /// <summary>
  /// When no cover is set, the file dialog opens straight away; otherwise a dialog offers to pick
  /// another image, clear it, or cancel.
  /// </summary>
  void PickCover() {
    Action choose = delegate {
      Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog() { Title = "표지 이미지", Filter = "이미지 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
      if (dlg.ShowDialog(Window) != true) return;
      try {
        // The copy is named launcher-cover plus the lowercased extension in Launcher.Dir. For
        // example, photo.PNG becomes launcher-cover.png and overwrites any earlier cover with that
        // extension, which is why Hero loads the picture with OnLoad.
        string dest = System.IO.Path.Combine(Launcher.Dir, "launcher-cover" + System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant());
        File.Copy(dlg.FileName, dest, true);
        Launcher.SetState("CoverImage", dest);
        Window.Refresh();
      } catch (Exception e) { Window.Error("표지 이미지를 쓰지 못했습니다", e); }
    };
    if (Launcher.State("CoverImage") == "") { choose(); return; }
    Window.Dialog("\uE8B9", Ui.Brush("Accent"), "표지 이미지", "홈과 Steam 바로가기에 쓰는 그림입니다. 직접 가진 표지 스캔이나 좋아하는 그림을 고르세요.",
      new DialogAction("다른 이미지 고르기", choose, true),
      new DialogAction("지우기", delegate { Launcher.SetState("CoverImage", ""); Window.Refresh(); }, false),
      new DialogAction("취소", null, false));
  }

  // ---------- 추천 배너 ----------
  FrameworkElement RecommendationBanner(PcInfo pc) {
    // The signature joins the GPU name and screen size, e.g. "X|1920x1080". Either button stores
    // it, and the banner comes back only when the GPU or resolution changes.
    string signature = pc.Gpu + "|" + pc.ScreenWidth + "x" + pc.ScreenHeight;
    if (Launcher.State("RecommendedFor") == signature) return null;
    string tier;
    int scale = pc.RecommendedScale(out tier);

    StackPanel text = new StackPanel() { VerticalAlignment = VerticalAlignment.Center };
    TextBlock title = Ui.Text("이 PC에 맞는 설정을 찾았습니다", "Body");
    title.FontWeight = FontWeights.SemiBold;
    text.Children.Add(title);
    // Base resolution 640×448 is multiplied by the scale; scale 3 gives 1920×1344. The 4x/16x
    // choice uses the same WeakGpu rule as Recommendation.Apply, so the text matches what is
    // written.
    text.Children.Add(Ui.Text(pc.Gpu + " · " + tier + " 내부 해상도 " + scale + "배(" + (640 * scale) + "×" + (448 * scale) + "), 이방성 필터 " +
      (pc.WeakGpu ? "4x" : "16x") + ", FXAA를 적용합니다.", "Caption"));

    Grid grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    TextBlock icon = Ui.Icon("\uE945", 22, Ui.Brush("Accent"));
    icon.Margin = new Thickness(0, 0, 16, 0);
    grid.Children.Add(icon);
    Grid.SetColumn(text, 1);
    grid.Children.Add(text);
    // Both buttons store the signature so the banner stops showing, but only the first one writes
    // the settings.
    StackPanel buttons = Ui.Row(
      Ui.Button("적용", delegate { Recommendation.Apply(Launcher, pc); Launcher.SetState("RecommendedFor", signature); Window.Toast("추천 설정을 적용했습니다"); Window.Refresh(); }, "AccentButton"),
      Ui.Button("그대로 두기", delegate { Launcher.SetState("RecommendedFor", signature); Window.Refresh(); }, null, null, new Thickness(8, 0, 0, 0)));
    buttons.Margin = new Thickness(16, 0, 0, 0);
    Grid.SetColumn(buttons, 2);
    grid.Children.Add(buttons);
    return new Border() { Style = Ui.Style("Card"), BorderBrush = Ui.Brush("Accent"), Child = grid };
  }

  // ---------- 카드들 ----------
  Border DiscCard(string disc) {
    Border status = disc != null ? Ui.Chip("\uE73E", "SLPM-65853 확인됨", Ui.Brush("Good")) : Ui.Chip("\uE7BA", "찾지 못함", Ui.Brush("Warn"));
    status.HorizontalAlignment = HorizontalAlignment.Left;
    // An empty configured path means the disc was found automatically. The "find automatically"
    // button appears only when a path is set, and clearing it restores that mode.
    string configured = Launcher.Config("Game", "Iso");
    TextBlock path = Ui.Text(disc != null ? System.IO.Path.GetFileName(disc) : "디스크 이미지가 없습니다", "Body");
    path.FontWeight = FontWeights.SemiBold;
    TextBlock folder = Ui.Text(disc != null ? ((configured.Length == 0 ? "game 폴더에서 자동으로 찾음 · " : "") + System.IO.Path.GetDirectoryName(disc)) : "game 폴더에 .iso를 넣거나 직접 고르세요.", "Caption");
    folder.Margin = new Thickness(0, 2, 0, 14);
    WrapPanel buttons = new WrapPanel();
    buttons.Children.Add(Ui.Button("고르기", delegate {
      Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog() { Title = "SLPM-65853 디스크 이미지", Filter = "디스크 이미지 (*.iso)|*.iso|모든 파일 (*.*)|*.*" };
      if (dlg.ShowDialog(Window) != true) return;
      // The chosen image is checked with Disc.HasGame before saving; a failing image shows a
      // warning, and the config is left unchanged.
      if (!Disc.HasGame(dlg.FileName)) { Window.Dialog("\uE7BA", Ui.Brush("Warn"), "SLPM-65853 디스크가 아닙니다", "이 이미지에는 SLPM_658.53이 없습니다: " + dlg.FileName, new DialogAction("확인", null, true)); return; }
      Launcher.SetConfig("Game", "Iso", dlg.FileName);
      Window.Refresh();
    }, null, "\uE8E5", new Thickness(0, 0, 8, 0)));
    if (configured.Length > 0) buttons.Children.Add(Ui.Button("자동으로 찾기", delegate { Launcher.SetConfig("Game", "Iso", ""); Window.Refresh(); }, null, "\uE721"));
    return Ui.Card("디스크", status, path, folder, buttons);
  }

  Border RecordCard() {
    long seconds;
    // If parsing fails, TryParse leaves seconds at 0. For example, 3725 seconds shows as 1 hour 2
    // minutes.
    long.TryParse(Launcher.State("PlayTimeSeconds", "0"), out seconds);
    string last = Launcher.State("LastPlayed");
    StackPanel body = new StackPanel();
    body.Children.Add(Line("마지막 플레이", last.Length > 0 ? last : "아직 없음"));
    body.Children.Add(Line("총 플레이 시간", (seconds / 3600) + "시간 " + ((seconds / 60) % 60) + "분"));
    // This uses the first entry Logs.List returns; with no logs, the run-result line is left out.
    LogInfo note = Logs.List(Launcher.LogsDir).FirstOrDefault();
    if (note != null) {
      // ExitCode is a string. "0" means a clean exit and null means no recorded code; any other
      // value is shown in the Bad brush and adds a button that opens the logs page.
      bool clean = note.ExitCode == "0";
      body.Children.Add(Line("최근 실행", note.ExitCode == null ? "기록 없음" : (clean ? "정상 종료" : "오류로 끝남 (코드 " + note.ExitCode + ")"), clean || note.ExitCode == null ? null : Ui.Brush("Bad")));
      if (!clean && note.ExitCode != null) body.Children.Add(Ui.Button("로그 보기", delegate { Window.Navigate("logs"); }, null, "\uE8A5", new Thickness(0, 6, 0, 0)));
    }
    return Ui.Card("플레이 기록", body);
  }

  Border PcCard(PcInfo pc) {
    string tier;
    int scale = pc.RecommendedScale(out tier);
    // The current scale is compared as text with scale.ToString(), with "1" when unset. The button
    // appears only when they differ.
    string current = Launcher.Config("Video", "InternalResolution", "1");
    StackPanel body = new StackPanel();
    body.Children.Add(Line("그래픽카드", pc.Gpu + " (" + PcInfo.Size(pc.Vram) + ")"));
    body.Children.Add(Line("모니터", pc.ScreenWidth + "×" + pc.ScreenHeight));
    body.Children.Add(Line("내부 해상도", "지금 " + current + "배 · 추천 " + scale + "배"));
    if (current != scale.ToString())
      body.Children.Add(Ui.Button("추천대로 바꾸기", delegate { Recommendation.Apply(Launcher, pc); Window.Toast("내부 해상도 " + scale + "배로 바꿨습니다"); Window.Refresh(); }, null, "\uE945", new Thickness(0, 6, 0, 0)));
    return Ui.Card("이 PC", body);
  }

  /// <summary>
  /// Lays out a label and a value in a fixed 96-wide label column beside a value column that fills
  /// the rest; valueBrush, when given, recolours only the value.
  /// </summary>
  static FrameworkElement Line(string label, string value, Brush valueBrush = null) {
    Grid grid = new Grid() { Margin = new Thickness(0, 0, 0, 8) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.Children.Add(Ui.Text(label, "Caption"));
    TextBlock v = Ui.Text(value, "Body");
    if (valueBrush != null) v.Foreground = valueBrush;
    Grid.SetColumn(v, 1);
    grid.Children.Add(v);
    return grid;
  }
}

// ---------------------------------------------------------------- 호환성 추천

public static class Recommendation {
  /// <summary>
  /// Recomputes the scale from the PC info, ignores the tier text, and writes the resolution,
  /// filtering and FXAA keys under Video.
  /// </summary>
  public static void Apply(Launcher launcher, PcInfo pc) {
    string tier;
    int scale = pc.RecommendedScale(out tier);
    launcher.SetConfig("Video", "InternalResolution", scale.ToString());
    // Weaker GPUs get 4x anisotropic filtering and others 16x, the same split the banner text
    // describes.
    launcher.SetConfig("Video", "AnisotropicFiltering", pc.WeakGpu ? "4" : "16");
    launcher.SetConfig("Video", "FXAA", "1");
  }
}

}
