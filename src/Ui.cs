/*
 * Builds WPF controls in code from the application's resource dictionary, so a page can nest calls
 * like Page(Card(Setting(...))) to form its layout. Every style and brush comes through Res, so
 * those resources must already be loaded before any builder runs. Input builders report edits
 * through callbacks the caller passes in. Switch reports each check change, Choices each
 * selection, and Slider only after the user pauses. FolderDialog and OpenFolder go outside WPF, to
 * a WinForms dialog and to Explorer.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Yktk3Launcher
{
    public static class Ui
    {
        /// <summary>
        /// Casts whatever the application resources hold under the key, so a key that holds another
        /// type throws InvalidCastException.
        /// </summary>
        public static T Res<T>(string key) { return (T)Application.Current.Resources[key]; }
        public static Brush Brush(string key) { return Res<Brush>(key); }
        public static Style Style(string key) { return Res<Style>(key); }

        public static TextBlock Text(string text, string style = "Body")
        {
            return new TextBlock { Text = text, Style = Style(style) };
        }

        public static TextBlock Icon(string glyph, double size = 16, Brush brush = null)
        {
            var t = new TextBlock { Text = glyph, Style = Style("Icon"), FontSize = size };
            // With no brush, the colour set by the Icon style stays.
            if (brush != null) t.Foreground = brush;
            return t;
        }

        // 제목과 부제 아래에 내용을 쌓고 스크롤되게 감싼 쪽
        public static FrameworkElement Page(string title, string subtitle,
            params UIElement[] content)
        {
            var panel = new StackPanel { Margin = new Thickness(16, 8, 16, 24) };
            panel.Children.Add(Text(title, "H1"));
            // Without a subtitle, its caption and its 20-unit bottom gap are both left out, so the
            // content sits right under the title.
            if (subtitle != null)
            {
                var sub = Text(subtitle, "Caption");
                sub.Margin = new Thickness(0, 4, 0, 20);
                panel.Children.Add(sub);
            }
            foreach (var child in content) panel.Children.Add(child);
            // With Auto, the scroll bar shows only when the stacked content is taller than the
            // view.
            return new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        public static Border Card(string title, params UIElement[] children)
        {
            var panel = new StackPanel();
            // A null title gives a card that holds only its children.
            if (title != null) panel.Children.Add(Text(title, "H2"));
            foreach (var child in children) panel.Children.Add(child);
            return new Border { Style = Style("Card"), Child = panel };
        }

        // 이름·설명 왼쪽, 단추 오른쪽에 한 줄
        public static FrameworkElement Setting(string label, string hint, UIElement control)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The first column is star-sized and the second is Auto, so the control keeps its
            // natural width at the right edge and the label side takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0) };
            var name = Text(label, "Body");
            name.FontWeight = FontWeights.SemiBold;
            left.Children.Add(name);
            if (hint != null)
            {
                var desc = Text(hint, "Caption");
                desc.Margin = new Thickness(0, 2, 0, 0);
                left.Children.Add(desc);
            }

            grid.Children.Add(left);
            // Any UIElement is accepted, but only a FrameworkElement has VerticalAlignment to
            // centre.
            var fe = control as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        public static CheckBox Switch(bool on, Action<bool> changed, string text = null)
        {
            // IsChecked is set before the handlers below are attached, so the starting value never
            // calls changed.
            var toggle = new CheckBox { Style = Style("Switch"), IsChecked = on,
                Content = text };
            toggle.Checked += delegate { changed(true); };
            toggle.Unchecked += delegate { changed(false); };
            return toggle;
        }

        // 고르는 상자: "값", "설명", "값", "설명"…
        // 목록에 없는 값이면 "직접 쓴 값"으로 덧붙여 고른다
        public static ComboBox Choices(
            string value, Action<string> changed, params string[] valueLabelPairs)
        {
            var box = new ComboBox { MinWidth = 300 };
            // The loop stops before a value that has no label after it: with five strings, pairs
            // 0–1 and 2–3 are added and the fifth is dropped.
            for (int i = 0; i + 1 < valueLabelPairs.Length; i += 2)
                box.Items.Add(new Choice { Value = valueLabelPairs[i],
                    Label = valueLabelPairs[i + 1] });

            // Values are matched by ordinal string equality, so a value that differs only in case
            // counts as not in the list.
            var current = box.Items.Cast<Choice>().FirstOrDefault(c => c.Value == value);
            if (current == null)
                box.Items.Add(current = new Choice { Value = value,
                    Label = value + " (직접 쓴 값)" });
            // The selection is set before SelectionChanged is hooked, so building the box does not
            // call changed.
            box.SelectedItem = current;
            box.SelectionChanged += delegate
            {
                var chosen = box.SelectedItem as Choice;
                if (chosen != null) changed(chosen.Value);
            };
            return box;
        }

        private class Choice
        {
            public string Value;
            public string Label;
            /// <summary>
            /// The box has no template or DisplayMemberPath, so this Label is the text it shows.
            /// </summary>
            public override string ToString() { return Label; }
        }

        // 미끄럼과 숫자. 잡고 민 동안에는 값을 적지 않고, 멈춘 뒤 0.4초에 적는다
        public static FrameworkElement Slider(
            double min, double max, double value, double step,
            Func<double, string> format, Action<double> changed)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Snapping to ticks makes every value a whole number of steps from the minimum: with
            // min 0 and step 5, dragging to 12 gives 10. LargeChange moves five steps.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value,
                Width = 240, IsSnapToTickEnabled = true, TickFrequency = step,
                SmallChange = step, LargeChange = step * 5,
                VerticalAlignment = VerticalAlignment.Center };
            // The fixed width keeps the slider from shifting as the number's text gets longer or
            // shorter.
            var label = new TextBlock { Text = format(value), Width = 56,
                Foreground = Brush("SubText"), TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center };

            // Debounce: each value change restarts the 400 ms timer, so changed runs once, with
            // the value at that moment. Moves at 0, 100 and 300 ms save once, at 700 ms.
            var save = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // A DispatcherTimer repeats until stopped, so Tick stops it to save only once per
            // pause.
            save.Tick += delegate { save.Stop(); changed(slider.Value); };
            slider.ValueChanged += delegate
            {
                // The label updates at once, even while saving waits.
                label.Text = format(slider.Value);
                save.Stop();
                save.Start();
            };
            row.Children.Add(slider);
            row.Children.Add(label);
            return row;
        }

        public static Button Button(string text, Action click, string style = null,
            string glyph = null, Thickness? margin = null)
        {
            // Plain text is the content unless a glyph asks for an icon-and-text row.
            object content = text;
            if (glyph != null)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = glyph, Style = Style("Icon"),
                    FontSize = 14, Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new TextBlock { Text = text,
                    VerticalAlignment = VerticalAlignment.Center });
                content = row;
            }
            var button = new Button { Content = content };
            // With no style key, the button keeps the default Button style.
            if (style != null) button.Style = Style(style);
            if (margin != null) button.Margin = margin.Value;
            button.Click += delegate { click(); };
            return button;
        }

        public static Border Chip(string glyph, string text, Brush color)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = glyph, Style = Style("Icon"),
                FontSize = 12, Foreground = color, Margin = new Thickness(0, 0, 7, 0) });
            row.Children.Add(new TextBlock { Text = text, FontSize = 12,
                Foreground = Brush("Text"), VerticalAlignment = VerticalAlignment.Center });
            // Left alignment makes the chip as wide as its content instead of stretching across
            // its parent.
            return new Border { Style = Style("Chip"), Child = row,
                HorizontalAlignment = HorizontalAlignment.Left };
        }

        public static StackPanel Row(params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        public static UniformGrid Columns(int count, params UIElement[] children)
        {
            // Children fill the cells row by row, and rows are added as needed: 2 columns with 5
            // children give 3 rows, with the last cell empty.
            var grid = new UniformGrid { Columns = count };
            foreach (var child in children) grid.Children.Add(child);
            return grid;
        }

        public static string FolderDialog(string description, string start = null)
        {
            // The using block disposes of the WinForms dialog after it closes.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = description, ShowNewFolderButton = true
            })
            {
                // The start folder is used only if it exists. Otherwise the dialog opens at its
                // default.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                    dialog.SelectedPath = start;
                // Returns null when the user cancels or closes the dialog.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dialog.SelectedPath : null;
            }
        }

        public static void OpenFolder(string path)
        {
            // The folder is created first if missing, so Explorer opens it rather than failing on
            // a path that is not there.
            Directory.CreateDirectory(path);
            // Quoting the path keeps a path with spaces as one argument.
            Process.Start("explorer.exe", "\"" + path + "\"");
        }
    }
}
