/*
 * Builds the controller page and binds PS2 buttons to keyboard keys or SDL pad inputs stored in
 * controls.ini through ControlsFile. Shown creates a PadReader and starts a timer near 60 Hz.
 * Hidden stops the timer and disposes the reader, so Build and Poll depend on Shown having run
 * first. Clicking a cell starts a capture: Capture records the button and the inputs already held,
 * then OnKey for keys or Poll for pad input finishes it through Bind. Every edit opens a new
 * ControlsFile, changes one value, saves at once and usually rebuilds the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Yktk3Launcher {
    /// <summary>
    /// 컨트롤러 페이지. PCSX2의 컨트롤러 설정을 그대로 따른다 — 포트를 고르고, 버튼마다 키보드나 패드 입력을 누른 그대로
    /// 받는다(지정한 입력을 누르면 그 버튼이 눌린다. PS2 버튼을 누르라는 안내를 거치지 않는다). 저장 형식도 PCSX2와
    /// 같은 controls.ini 그대로다. 입력을 보여주려 패드를 읽지만, 이 페이지를 보는 동안만 확인한다.
    /// </summary>
    public class ControllerPage : PageBase {
        /// <summary>
        /// Column 0 holds the names written to controls.ini and column 1 the text shown. The row
        /// order sets the layout: the first ten rows (d-pad, face buttons, Select, Start) go to the
        /// left column, the rest to the right.
        /// </summary>
        private static readonly string[,] Labels = new string[,] {
            {"Up","방향키 ↑"},{"Down","방향키 ↓"},{"Left","방향키 ←"},{"Right","방향키 →"},
            {"Triangle","△"},{"Circle","○"},{"Cross","×"},{"Square","□"},
            {"Select","SELECT"},{"Start","START"},{"L1","L1"},{"L2","L2"},{"R1","R1"},{"R2","R2"},
            {"L3","L3 (스틱 누름)"},{"R3","R3 (스틱 누름)"},
            {"LUp","왼스틱 ↑"},{"LDown","왼스틱 ↓"},{"LLeft","왼스틱 ←"},{"LRight","왼스틱 →"},
            {"RUp","오른스틱 ↑"},{"RDown","오른스틱 ↓"},{"RLeft","오른스틱 ←"},{"RRight","오른스틱 →"}
        };

        private PadReader pads;
        private DispatcherTimer timer;
        /// <summary>
        /// This is 1 or 2, set by the tabs, and it picks which player's bindings every read and
        /// write uses.
        /// </summary>
        private int player = 1;
        /// <summary>
        /// Counts timer ticks so Poll can rescan for pads every 30th tick.
        /// </summary>
        private int tick;
        private WrapPanel deviceTiles;
        /// <summary>
        /// Pairs each row's border with that row's pad binding. It is refilled on every Build, and
        /// Poll uses it to highlight rows while their input is held.
        /// </summary>
        private readonly List<KeyValuePair<Border, string>> live = new List<KeyValuePair<Border, string>>();

        /// <summary>
        /// A non-null value means a capture dialog is open. Every path that ends a capture sets it
        /// back to null.
        /// </summary>
        private string captureButton;
        private bool captureKeyboard;
        /// <summary>
        /// Holds the inputs that were already held when the capture began, so a button still held
        /// from the click is not bound by accident.
        /// </summary>
        private HashSet<string> captureBefore;

        public ControllerPage(MainWindow window) : base(window) {
            // Subscribes to keys for the whole window once. OnKey ignores everything while no
            // capture is active.
            Window.PreviewKeyDown += OnKey;
        }

        public override void Shown() {
            // Created again here because Hidden disposes the reader and sets it to null.
            if (pads == null) pads = new PadReader();
            base.Shown();
            if (timer == null) {
                // 이 페이지를 보는 동안만 읽는다.
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                timer.Tick += delegate { Poll(); };
            }
            timer.Start();
        }

        public override void Hidden() {
            if (timer != null) timer.Stop();
            // Dropping the capture means keys pressed after leaving the page are no longer
            // swallowed by OnKey.
            captureButton = null;
            if (pads != null) pads.Dispose();
            pads = null;
        }

        /// <summary>
        /// 입력을 확인해 보여 주는 루프. 연결된 패드를 새로 찾는 것은 느려서 30번에 한 번만 한다.
        /// 입력을 보는 것(Update)은 매번 한다.
        /// </summary>
        private void Poll() {
            if (pads == null) return;
            tick++;
            // With the 16 ms interval, 30 ticks mean a rescan for connected pads about every half
            // second.
            bool findPads = tick % 30 == 0;
            // When Update returns true the page is rebuilt, and highlighting and capture are
            // skipped for this tick.
            if (pads.Update(findPads)) {
                Window.Refresh();
                return;
            }
            foreach (KeyValuePair<Border, string> cell in live) {
                // A binding such as "SDL-0/A" yields slot 0 and input "A". Keyboard or empty
                // bindings fail the match and are never highlighted.
                Match m = Regex.Match(cell.Value ?? "", @"^SDL-(\d+)/(.+)$");
                // 눌려 있는 동안 칸을 칠한다 — 어느 줄을 바꿀지 헷갈리지 않도록.
                bool down = m.Success && pads.Active(int.Parse(m.Groups[1].Value), m.Groups[2].Value);
                cell.Key.Background = down ? Ui.Brush("AccentSoft") : Brushes.Transparent;
            }
            if (captureButton != null && captureBefore != null) {
                // Pressed returns an input that is active now and not in the baseline. Otherwise
                // the baseline shrinks to what is still held, so releasing an input lets it count
                // when pressed again.
                string now = pads.Pressed(captureBefore);
                if (now != null) Bind(now);
                else captureBefore.IntersectWith(pads.ActiveNow());
            }
        }

        private void OnKey(object sender, KeyEventArgs e) {
            if (captureButton == null) return;
            // While a capture is active, every key is consumed and never reaches the rest of the
            // window.
            e.Handled = true;
            // WPF reports Alt combinations as Key.System, with the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) {
                captureButton = null;
                Window.CloseDialog();
                return;
            }
            string name = ControlsFile.KeyName(key);
            // A key with no name is ignored and the capture dialog stays open.
            if (name == null) return;
            Bind("Keyboard/" + name);
        }

        private void Bind(string binding) {
            // The button is copied first because captureButton is cleared before the dialog
            // closes.
            string button = captureButton;
            captureButton = null;
            Window.CloseDialog();
            ControlsFile file = new ControlsFile(Launcher.ControlsPath);
            // Whether the binding is a keyboard one comes from its prefix, not from the cell
            // clicked. A pad press made while the keyboard cell's dialog is open is therefore
            // stored as the pad binding.
            file.Set(player, button, binding.StartsWith("Keyboard/"), binding);
            file.Save();
            Window.Toast(player + "P " + LabelOf(button) + " → " + (binding.StartsWith("Keyboard/") ? "키보드 " : "")
                         + ControlsFile.Show(binding, pads, -1));
            Window.Refresh();
        }

        private static string LabelOf(string button) {
            // Names not in Labels are shown as they are.
            for (int i = 0; i < Labels.GetLength(0); i++) if (Labels[i, 0] == button) return Labels[i, 1];
            return button;
        }

        private void Capture(string button, bool keyboard) {
            captureButton = button;
            captureKeyboard = keyboard;
            // Without a reader the baseline is empty, so any pad input could complete the capture.
            captureBefore = pads != null ? pads.ActiveNow() : new HashSet<string>();
            Window.Dialog("\uE765", Ui.Brush("Accent"), player + "P " + LabelOf(button),
                "지정할 키보드 키나 컨트롤러 버튼·스틱을 누르세요.\nEsc: 취소",
                new DialogAction(keyboard ? "키보드 지정 지우기" : "패드 지정 지우기", delegate {
                    captureButton = null;
                    ControlsFile file = new ControlsFile(Launcher.ControlsPath);
                    // Passing null clears only the binding of the kind (keyboard or pad) whose
                    // cell opened the dialog.
                    file.Set(player, button, keyboard, null);
                    file.Save();
                    Window.Refresh();
                }, false),
                new DialogAction("취소", delegate { captureButton = null; }, false));
        }

        protected override FrameworkElement Build() {
            // Cleared because every rebuild creates new row borders.
            live.Clear();
            ControlsFile file = new ControlsFile(Launcher.ControlsPath);
            deviceTiles = new WrapPanel();
            if (!pads.Available) deviceTiles.Children.Add(Ui.Text("SDL3.dll을 찾지 못해 컨트롤러를 읽을 수 없습니다. 키보드 설정은 할 수 있습니다.", "Caption"));
            else if (!pads.Connected.Any()) deviceTiles.Children.Add(Ui.Text("연결된 컨트롤러가 없습니다. 연결하면 바로 여기에 나타납니다.", "Caption"));
            foreach (Pad pad in pads.Connected) {
                Border tile = new Border { Style = Ui.Style("Chip"), Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(12) };
                StackPanel text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
                TextBlock name = Ui.Text(pad.Name, "Body"); name.FontWeight = FontWeights.SemiBold;
                text.Children.Add(name);
                text.Children.Add(Ui.Text("패드 " + (pad.Slot + 1) + " (SDL-" + pad.Slot + ") · " + PadReader.TypeName(pad.Type), "Caption"));
                tile.Child = Ui.Row(Ui.Icon("\uE7FC", 22, Ui.Brush("Accent")), text);
                deviceTiles.Children.Add(tile);
            }

            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            for (int p = 1; p <= 2; p++) {
                // The copy gives each tab's delegate its own player number instead of the loop
                // variable.
                int which = p;
                Button tab = Ui.Button(p + "P", delegate { player = which; Window.Refresh(); }, p == player ? "AccentButton" : null, null, new Thickness(0, 0, 8, 0));
                tab.MinWidth = 90;
                tabs.Children.Add(tab);
            }

            // This slot is shown in the combo box and passed to Show for every pad cell, and it is
            // also the slot that the rumble test uses.
            int slot = file.Device(player);
            List<string> deviceItems = new List<string>();
            // Lists all eight slots whether or not a pad is connected, and the entries alternate
            // between the slot number and its label.
            for (int i = 0; i < 8; i++) {
                Pad pad = pads.Slots[i];
                deviceItems.Add(i.ToString());
                deviceItems.Add("패드 " + (i + 1) + " (SDL-" + i + ")" + (pad != null ? " · " + pad.Name : " · 연결 안 됨"));
            }
            ComboBox deviceBox = Ui.Choices(slot.ToString(), delegate(string v) {
                ControlsFile f = new ControlsFile(Launcher.ControlsPath);
                // The chosen value is one of the slot numbers listed above, so int.Parse gets a
                // number from 0 to 7.
                f.SetDevice(player, int.Parse(v));
                f.Save();
                Window.Toast(player + "P 컨트롤러: 패드 " + (int.Parse(v) + 1));
                Window.Refresh();
            }, deviceItems.ToArray());

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel[] cols = new StackPanel[] { new StackPanel(), new StackPanel() };
            for (int i = 0; i < Labels.GetLength(0); i++) {
                string button = Labels[i, 0];
                string keys = file.Get(player, button, true);
                string pad = file.Get(player, button, false);
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                TextBlock nameBlock = Ui.Text(Labels[i, 1], "Body");
                nameBlock.VerticalAlignment = VerticalAlignment.Center;
                nameBlock.Margin = new Thickness(10, 0, 0, 0);
                row.Children.Add(nameBlock);
                // Keyboard bindings are shown with -1 in place of a slot, and the pad cell below
                // gets the player's chosen slot.
                Button keyCell = Cell("\uE765", ControlsFile.Show(keys, pads, -1), delegate { Capture(button, true); });
                Grid.SetColumn(keyCell, 1);
                row.Children.Add(keyCell);
                Button padCell = Cell("\uE7FC", ControlsFile.Show(pad, pads, slot), delegate { Capture(button, false); });
                Grid.SetColumn(padCell, 3);
                row.Children.Add(padCell);
                Border rowBorder = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(0, 3, 0, 3), Child = row };
                // Only the pad binding is recorded, because only pad input is highlighted.
                live.Add(new KeyValuePair<Border, string>(rowBorder, pad));
                // Rows 0 to 9 fill the left column and rows 10 and up fill the right.
                cols[i < 10 ? 0 : 1].Children.Add(rowBorder);
            }
            grid.Children.Add(cols[0]);
            Grid.SetColumn(cols[1], 2);
            grid.Children.Add(cols[1]);

            double deadzone = 0;
            // The invariant culture makes "0.25" parse the same under every locale. A failed parse
            // leaves 0.
            double.TryParse(file.Setting(player, "Deadzone", "0"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out deadzone);
            // An unparsable AxisScale falls back to 1.33, which the slider below shows as 133%.
            double scale; if (!double.TryParse(file.Setting(player, "AxisScale", "1.33"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale)) scale = 1.33;
            double large; if (!double.TryParse(file.Setting(player, "LargeMotorScale", "1"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out large)) large = 1;

            Action<string, string> setSetting = delegate(string key, string value) {
                ControlsFile f = new ControlsFile(Launcher.ControlsPath);
                f.SetSetting(player, key, value);
                f.Save();
                Window.Toast("저장했습니다");
            };
            // Captures the slot at build time for the rumble button's delegate.
            int rumbleSlot = slot;
            return Ui.Page("컨트롤러", "PCSX2와 같은 형식의 controls.ini에 저장됩니다. 게임을 다시 시작하면 적용됩니다.",
                Ui.Card("연결된 컨트롤러", deviceTiles),
                tabs,
                Ui.Card(player + "P 버튼",
                    Ui.Setting("사용할 컨트롤러", "패드 번호는 게임이 매기는 번호입니다 (Xbox 패드는 XInput 번호).", deviceBox),
                    Ui.Text("칸을 누른 뒤 지정할 키나 버튼을 누르세요. 컨트롤러로 누르면 해당 줄이 빛납니다.", "Caption"),
                    new Border { Height = 12 },
                    grid),
                Ui.Card(player + "P 스틱과 진동",
                    Ui.Setting("데드존", "스틱이 이만큼 기울기 전까지는 움직임으로 치지 않습니다.", Ui.Slider(0, 50, Math.Round(deadzone * 100), 1, delegate(double v) { return ((int)v) + "%"; }, delegate(double v) { setSetting("Deadzone", (v / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); })),
                    Ui.Setting("스틱 감도", "기본 133%.", Ui.Slider(50, 200, Math.Round(scale * 100), 1, delegate(double v) { return ((int)v) + "%"; }, delegate(double v) { setSetting("AxisScale", (v / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); })),
                    Ui.Setting("진동", null, Ui.Row(Ui.Switch(large > 0, delegate(bool on) {
                        // The switch writes both motor scales together, but only LargeMotorScale
                        // is read back to show its state.
                        ControlsFile f = new ControlsFile(Launcher.ControlsPath);
                        f.SetSetting(player, "LargeMotorScale", on ? "1" : "0");
                        f.SetSetting(player, "SmallMotorScale", on ? "1" : "0");
                        f.Save();
                        Window.Toast(on ? "진동 켬" : "진동 끔");
                    }, null), Ui.Button("진동 테스트", delegate { pads.Rumble(rumbleSlot); }, null, "\uE7FC", new Thickness(16, 0, 0, 0)))),
                    Ui.Button(player + "P를 기본값으로", delegate {
                        Window.Confirm(player + "P 기본값", player + "P의 버튼·스틱·진동 설정을 게임의 기본값으로 되돌립니다.", "되돌리기", delegate {
                            ControlsFile f = new ControlsFile(Launcher.ControlsPath);
                            // Defaults.Controls runs the game into a temporary folder to get its
                            // default controls.ini, then only this player's section is replaced.
                            f.Reset(player, Defaults.Controls(Launcher));
                            f.Save();
                            Window.Toast(player + "P를 기본값으로 되돌렸습니다");
                            Window.Refresh();
                        });
                    }, null, "\uE7A7", new Thickness(0, 6, 0, 0))));
        }

        /// <summary>
        /// Makes the button content left-aligned and adds padding so a binding's glyph and text
        /// read as a table cell.
        /// </summary>
        private static Button Cell(string glyph, string text, Action click) {
            Button button = Ui.Button(text, click, null, glyph, null);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(12, 6, 12, 6);
            return button;
        }
    }
}
