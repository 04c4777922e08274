/*
 * Builds the cheat page: a toolbar, an optional rebuild warning card, and two cards listing
 * per-function cheats grouped by category and whole cheat files. Build loads the cheats,
 * parameters and plan name tables into one CheatPageState, which holds the shared lists, the
 * enabled-name set and the two panels. It then calls RefreshLists through the fill delegate, and
 * again on every search edit, to rebuild every row. Each row gets small context objects
 * (CheatRowContext, ParamContext, editors, LockOption) whose methods serve as its event handlers.
 * Toggles, parameter values, plan lists and lock flags are written to launcher config as soon as
 * the user acts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Yktk3Launcher
{
    /// <summary>
    /// Page whose content is rebuilt from disk and config state each time Build runs.
    /// </summary>
    public class CheatPage : PageBase
    {
        /// <summary>
        /// Current search text, already trimmed. It lives on the page rather than in the per-build
        /// state, so a new search box starts with the query the page already holds.
        /// </summary>
        string filter = "";

        public CheatPage(MainWindow window) : base(window) { }

        /// <summary>
        /// Gathers the data, fills the lists once, then wires the toolbar and cards; the returned
        /// page element holds every control created here.
        /// </summary>
        protected override FrameworkElement Build()
        {
            CheatPageState state = new CheatPageState();
            state.Page = this;
            state.functions = Cheats.Functions(Launcher);
            state.parameters = Cheats.Params(Launcher);
            // Plan names come one per line from a UTF-8 text file; empty lines are dropped, and a
            // missing file gives an empty array, so labels fall back to numbers.
            var planNamePath = Path.Combine(Launcher.ModsDir, "기능별", "경영기획 이름.txt");
            state.planNames = File.Exists(planNamePath)
                ? File.ReadAllLines(planNamePath, System.Text.Encoding.UTF8).Where(l => l.Length > 0).ToArray() : new string[0];
            state.planKorean = new Dictionary<int, string[]>();   // 번호 → {한국어, 원본메모}
            // Tab-separated rows of the form plan, number, Korean name, optional memo; any other
            // row is ignored.
            var planKorPath = Path.Combine(Launcher.ModsDir, "기능별", "한국어 이름.tsv");
            if (File.Exists(planKorPath))
            {
                foreach (var line in File.ReadAllLines(planKorPath, System.Text.Encoding.UTF8))
                {
                    var fields = line.Split('\t');
                    int n;
                    // A row needs at least three fields, the literal tag "plan" and an integer
                    // number, or it is skipped.
                    if (fields.Length >= 3 && fields[0] == "plan" && int.TryParse(fields[1], out n))
                    {
                        // A missing memo field becomes an empty string, so PlanLabel can test
                        // ko[1].Length without a null check. A repeated number keeps the last row
                        // read.
                        state.planKorean[n] = new[] { fields[2], fields.Length > 3 ? fields[3] : "" };
                    }
                }
            }
            // Plan pickers offer numbers 0 to planCount-1; with 10 names and 12 Korean rows that
            // is 0..11.
            state.planCount = Math.Max(state.planNames.Length, state.planKorean.Count);
            // Case-insensitive set of names that also exist as per-function cheats, used to drop
            // those files from the whole-file list below.
            state.wholeFunctionFiles = new HashSet<string>(state.functions.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            // A file listed as a function is shown only in the function card, never again as a
            // whole file.
            state.cheats = Cheats.List(Launcher).Where(state.IsNotWholeFunctionFile).ToList();
            // Local mirror of the enabled names; toggles and row switch states read it, and
            // SetEnabled keeps it in step with config.
            state.enabled = new HashSet<string>(Cheats.EnabledNames(Launcher), StringComparer.OrdinalIgnoreCase);
            state.functionList = new StackPanel();
            state.list = new StackPanel();
            // Stored as delegates so RefreshLists can be run again from the search handler without
            // a reference to this method.
            state.fill = state.RefreshLists;
            state.makeRow = state.CreateRow;
            // Runs before the search box exists; RefreshLists reads Page.filter, not the box.
            state.fill();
            // Seeded with the page's filter so the box matches the list that fill just drew.
            state.search = new TextBox { Width = 260, Text = filter, ToolTip = "이름이나 설명으로 찾기" };
            state.search.TextChanged += state.OnSearchChanged;
            TextBlock searchIco = Ui.Icon("\uE721", 14, Ui.Brush("SubText"));
            searchIco.Margin = new Thickness(0, 0, 8, 0);
            StackPanel top = Ui.Row(searchIco, state.search,
                Ui.Button("치트 추가", delegate
                {
                    // Multiselect lets one import take several .pnach or .zip files.
                    OpenFileDialog dialog = new OpenFileDialog { Title = "치트 파일", Filter = "PCSX2 치트 (*.pnach;*.zip)|*.pnach;*.zip", Multiselect = true };
                    // ShowDialog returns a nullable bool, so cancel and close (false or null) both
                    // leave without importing.
                    if (dialog.ShowDialog(Window) != true) { return; }
                    try
                    {
                        // Import reports the names it added; the toast says they arrive switched
                        // off.
                        List<string> added = Cheats.Import(Launcher, dialog.FileNames);
                        Window.Toast(added.Count + "개를 추가했습니다 (꺼진 상태)");
                        Window.Refresh();
                    }
                    catch (Exception e)
                    {
                        Window.Error("치트를 추가하지 못했습니다", e);
                    }
                }, "AccentButton", "\uE710", new Thickness(10, 0, 0, 0)),
                Ui.Button("모두 끄기", delegate
                {
                    // An empty list clears every enabled cheat, both functions and whole files.
                    Cheats.SetEnabled(Launcher, new string[0]);
                    Window.Toast("치트를 모두 껐습니다");
                    Window.Refresh();
                }, null, "\uE711", new Thickness(8, 0, 0, 0)),
                Ui.Button("폴더 열기", delegate { Ui.OpenFolder(Launcher.ModsDir); }, null, "\uE838", new Thickness(8, 0, 0, 0)));
            top.Margin = new Thickness(0, 0, 0, 14);
            List<UIElement> children = new List<UIElement> { top };
            // Counts code cheats not yet compiled in both lists; if any exist, a warning card with
            // a rebuild action is shown.
            int missing = state.cheats.Count(c => c.Code && !c.Compiled) + state.functions.Count(c => c.Code && !c.Compiled);
            if (missing > 0)
            {
                RebuildHandler rebuild = new RebuildHandler();
                rebuild.Owner = state;
                // A null root means no source repository was found, so the card shows a caption
                // instead of the button.
                rebuild.root = Updater.RepoRoot(Launcher.Dir);
                var warn = Ui.Card(null,
                    Ui.Text("코드 치트 " + missing + "개가 아직 빌드에 들어 있지 않습니다", "H2"),
                    Ui.Text("게임 코드를 바꾸는 치트는 게임과 함께 C++로 번역해야 작동합니다. 다시 빌드하면(바뀐 부분만, 몇 분) 켜고 끌 때 바로 적용됩니다.", "Body"),
                    rebuild.root == null ? (UIElement)Ui.Text("이 폴더는 소스 저장소 안에 있지 않아 여기서 빌드할 수 없습니다.", "Caption")
                        : Ui.Button("다시 빌드", rebuild.RebuildPrompt, "AccentButton", "\uE895", new Thickness(0, 12, 0, 0)));
                warn.BorderBrush = Ui.Brush("Warn");
                children.Add(warn);
            }
            // Card headings count every item and every enabled one, ignoring the current search.
            children.Add(Ui.Card("기능별 치트 " + state.functions.Count + "개 · 켜짐 " + state.functions.Count(state.IsFunctionEnabled) + "개", state.functionList));
            children.Add(Ui.Card("원본 파일 (파일째 켜기) " + state.cheats.Count + "개 · 켜짐 " + state.cheats.Count(state.IsCheatEnabled) + "개", state.list));
            return Ui.Page("치트", "치트 파일을 기능별로 나눠(mods/기능별) 하나씩 켜고 끕니다. 게임 실행 중에도 바로 적용되고, 게임 안 F2 > 치트 탭에서도 같습니다. 원본 파일을 통째로 켜면 같은 기능이 두 번 돌 수 있으니 한쪽만 쓰세요.", children.ToArray());
        }

        /// <summary>
        /// Per-build state shared by the list builder, the row builder and every row's handlers
        /// through their Owner field.
        /// </summary>
        private sealed class CheatPageState
        {
            public List<CheatFunction> functions;
            public List<CheatParam> parameters;
            public string[] planNames;
            public Dictionary<int, string[]> planKorean;
            public int planCount;
            public HashSet<string> wholeFunctionFiles;
            public List<CheatFile> cheats;
            public HashSet<string> enabled;
            public StackPanel functionList;
            public StackPanel list;
            public Func<CheatFile, string, string, bool, Border> makeRow;
            public Action fill;
            public TextBox search;
            public CheatPage Page;

            /// <summary>
            /// Filter for the whole-file list; comparison follows the set's case-insensitive
            /// comparer.
            /// </summary>
            public bool IsNotWholeFunctionFile(CheatFile c)
            {
                return !wholeFunctionFiles.Contains(c.Name);
            }

            // 세부 기능 목록(분류 제목으로 묶어) + 파일별 목록을 그린다(검색 포함).
            public void RefreshLists()
            {
                // Both panels are cleared and rebuilt in full on every call, so row controls never
                // survive a search change.
                functionList.Children.Clear();
                string lastCategory = null;
                StackPanel group = null;
                // A function matches when the filter is empty or occurs, case-insensitively, in
                // its title, Japanese name, note or category joined by spaces.
                foreach (CheatFunction f in functions.Where(f => Page.filter.Length == 0
                    || (f.Title + " " + f.Japanese + " " + f.Note + " " + f.Category).IndexOf(Page.filter, StringComparison.CurrentCultureIgnoreCase) >= 0))
                {
                    // A heading is emitted whenever the category changes from the previous shown
                    // item, so one heading per category relies on functions arriving grouped by
                    // category.
                    if (f.Category != lastCategory)
                    {
                        lastCategory = f.Category;
                        group = new StackPanel();
                        string category = f.Category;
                        // Counts run over all functions, not just the filtered ones; a category
                        // with 5 items, 2 on, reads "2 / 5" even if the search shows one.
                        int total = functions.Count(x => x.Category == category);
                        int on = functions.Count(x => x.Category == category && enabled.Contains(x.Name));
                        var heading = Ui.Text(category + "  ·  " + on + " / " + total + " 켜짐", "H2");
                        // Only the first heading has no top gap.
                        heading.Margin = new Thickness(0, functionList.Children.Count == 0 ? 0 : 12, 0, 6);
                        functionList.Children.Add(heading);
                        functionList.Children.Add(group);
                    }
                    // Subtitle joins only the non-empty parts, e.g. Japanese name alone when the
                    // note is empty.
                    string sub = string.Join(" · ", new[] { f.Japanese, f.Note }.Where(s => !string.IsNullOrEmpty(s)));
                    // Function rows pass removable=false, so they get no trash button.
                    group.Children.Add(makeRow(f, f.Title, sub, false));
                }
                // The empty message appears only when no functions exist at all; a search with no
                // hits leaves the card empty.
                if (functions.Count == 0)
                {
                    functionList.Children.Add(Ui.Text("기능별 목록이 없습니다 (mods/기능별/목록.tsv). 다시 빌드하면 tools/cheat_groups.py가 만듭니다.", "Caption"));
                }
                list.Children.Clear();
                // File rows match on file name or description only.
                var shown = from c in cheats
                            where Page.filter.Length == 0 || c.Name.IndexOf(Page.filter, StringComparison.CurrentCultureIgnoreCase) >= 0
                                || c.Description.IndexOf(Page.filter, StringComparison.CurrentCultureIgnoreCase) >= 0
                            select c;
                // As above, this message depends on the full list being empty, not on the search
                // result.
                if (cheats.Count == 0)
                {
                    list.Children.Add(Ui.Text("치트가 없습니다. \"치트 추가\"로 .pnach 파일이나 그것이 든 .zip을 넣으세요.", "Caption"));
                }
                foreach (var c in shown)
                {
                    // Title drops the extension; caption is the description, if any, followed by
                    // the patch line count.
                    list.Children.Add(makeRow(c, Path.GetFileNameWithoutExtension(c.Name), (c.Description.Length > 0 ? c.Description + " · " : "")
                        + "patch " + c.Patches + "줄", true));
                }
            }

            // 치트 하나의 행: 이름과 설명 + 토글 + 휴지통(세부 기능에도 쓰인다)
            public Border CreateRow(CheatFile cheat, string title, string caption, bool removable)
            {
                // One plan-label delegate per row, set on the first parameter and shared by the
                // rest.
                Func<int, string> planName = null;
                PlanLabels labels = new PlanLabels();
                labels.Owner = this;
                labels.title = title;
                // Context objects capture this row's cheat and title so the handlers passed to
                // controls need no closures.
                CheatRowContext rowContext = new CheatRowContext();
                rowContext.Labels = labels;
                rowContext.Owner = this;
                rowContext.Cheat = cheat;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Initial switch position comes from the local enabled set; flipping it calls
                // SetEnabled with the new value.
                var toggle = Ui.Switch(enabled.Contains(rowContext.Cheat.Name), rowContext.SetEnabled, null);
                toggle.Margin = new Thickness(0, 0, 14, 0);
                row.Children.Add(toggle);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var name = Ui.Text(labels.title, "Body");
                name.FontWeight = FontWeights.SemiBold;
                // Chip picks one of three states: data-only, compiled code, or code that still
                // needs a rebuild.
                Border kind = !rowContext.Cheat.Code ? Ui.Chip("\uE8F1", "데이터", Ui.Brush("SubText"))
                    : rowContext.Cheat.Compiled ? Ui.Chip("\uE943", "코드 · 네이티브", Ui.Brush("Good"))
                    : Ui.Chip("\uE7BA", "코드 · 다시 빌드 필요", Ui.Brush("Warn"));
                kind.Margin = new Thickness(10, 0, 0, 0);
                kind.Padding = new Thickness(8, 1, 8, 1);
                text.Children.Add(Ui.Row(name, kind));
                if (caption.Length > 0) { text.Children.Add(Ui.Text(caption, "Caption")); }
                // Parameters belong to a row when their File matches the cheat name, ignoring
                // case.
                foreach (CheatParam param in parameters.Where(rowContext.MatchesParam))
                {
                    ParamContext paramContext = new ParamContext();
                    paramContext.Cheat = rowContext;
                    paramContext.Labels = labels;
                    paramContext.Owner = this;
                    paramContext.param = param;
                    // Config key for the value is "cheat name|address", unique per parameter of a
                    // cheat.
                    paramContext.key = rowContext.Cheat.Name + "|" + paramContext.param.Address;
                    if (planName == null)
                    {
                        planName = labels.PlanLabel;
                    }
                    paramContext.planName = planName;
                    // 기획 번호 목록: 하나씩 넣고 빼고 순서를 바꾼다.
                    if (paramContext.param.Kind == "planlist")
                    {
                        // A planlist parameter gets its own editor panel in place of a value line,
                        // hence the continue below.
                        PlanListEditor editor = new PlanListEditor();
                        editor.ParamContext = paramContext;
                        editor.CheatContext = rowContext;
                        editor.Labels = labels;
                        editor.Owner = this;
                        editor.panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                        editor.readPlans = paramContext.ReadPlans;
                        editor.save = editor.SavePlans;
                        editor.draw = editor.Draw;
                        editor.draw();
                        text.Children.Add(editor.panel);
                        continue;
                    }
                    long current;
                    // Stored value falls back to the parameter default when missing or not a valid
                    // integer.
                    if (!long.TryParse(Page.Launcher.Config("CheatValues", paramContext.key, paramContext.param.Default.ToString()), out current)) { current = paramContext.param.Default; }
                    var tlabel = Ui.Text(paramContext.param.Label + "  (" + paramContext.param.Min.ToString("N0") + "~" + paramContext.param.Max.ToString("N0")
                        + ", 기본 " + paramContext.param.Default.ToString("N0") + ")", "Caption");
                    tlabel.VerticalAlignment = VerticalAlignment.Center;
                    tlabel.Margin = new Thickness(0, 0, 10, 0);
                    FrameworkElement box;
                    // 선택식 값(memo)이면 번호 목록, 숫자 범위면 텍스트 상자, plan도 선택 목록
                    string[] items = paramContext.param.Kind == "memo" ? paramContext.param.Options
                        : paramContext.param.Kind == "plan" ? Enumerable.Range(0, planCount).Select(paramContext.PlanDisplayName).ToArray()
                        : new string[0];
                    // Kinds memo and plan with options become a combo box; any other kind, or an
                    // empty option list, gets a text box.
                    if (items.Length > 0)
                    {
                        ComboParamEditor combo = new ComboParamEditor();
                        combo.Param = paramContext;
                        combo.Cheat = rowContext;
                        combo.Labels = labels;
                        combo.Owner = this;
                        combo.box = new ComboBox { Width = 260 };
                        // Items are prefixed with their index, so the shown number equals the
                        // stored value.
                        for (int i = 0; i < items.Length; i++) { combo.box.Items.Add(i + "  " + items[i]); }
                        // Stored value is clamped into the list: 7 with 5 items selects 4, and -3
                        // selects 0.
                        combo.box.SelectedIndex = (int)Math.Max(0L, Math.Min(current, items.Length - 1));
                        box = combo.box;
                        // For combos the value applied is the selected index as text.
                        paramContext.read = combo.ReadSelectedIndex;
                    }
                    else
                    {
                        TextParamEditor textEditor = new TextParamEditor();
                        textEditor.Param = paramContext;
                        textEditor.Cheat = rowContext;
                        textEditor.Labels = labels;
                        textEditor.Owner = this;
                        textEditor.box = new TextBox { Width = 120, Text = current.ToString() };
                        box = textEditor.box;
                        // For text boxes the value applied is the typed text with commas removed.
                        paramContext.read = textEditor.ReadText;
                    }
                    // Nothing is saved until Apply is pressed; Apply validates and writes the
                    // value.
                    var apply = Ui.Button("적용", paramContext.Apply, null, "");
                    apply.Padding = new Thickness(10, 3, 10, 3);
                    apply.Margin = new Thickness(8, 0, 0, 0);
                    var line = Ui.Row(tlabel, box, apply); line.Margin = new Thickness(0, 6, 0, 0);
                    text.Children.Add(line);
                }
                // The lock checkbox appears once per row if any of its parameters is lockable.
                if (parameters.Any(rowContext.MatchesLockableParam))
                {
                    LockOption lockOption = new LockOption();
                    lockOption.Cheat = rowContext;
                    lockOption.Labels = labels;
                    lockOption.Owner = this;
                    lockOption.lockKey = rowContext.Cheat.Name + "|lock";
                    // Key "cheat name|lock" defaults to "1", so the box is checked unless "0" was
                    // stored.
                    lockOption.hold = new CheckBox { Content = "고정 (매 프레임 다시 씀; 끄면 켤 때·바꿀 때 한 번만)", IsChecked = Page.Launcher.Config("CheatValues", lockOption.lockKey, "1") != "0", Margin = new Thickness(0, 6, 0, 0) };
                    lockOption.hold.Click += lockOption.ToggleLock;
                    text.Children.Add(lockOption.hold);
                }
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                var trash = Ui.Button("휴지통으로", rowContext.DeleteWithConfirm, null, "\uE74D");
                trash.Padding = new Thickness(10, 5, 10, 5);
                trash.Opacity = 0.8;
                Grid.SetColumn(trash, 2);
                // Trash button is created for every row but added only for removable (file) rows.
                if (removable) { row.Children.Add(trash); }
                return new Border { Background = new SolidColorBrush(Color.FromRgb(20, 28, 46)), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), Child = row };
            }

            public void OnSearchChanged(object sender, TextChangedEventArgs e)
            {
                // Trimmed text becomes the page filter, then both lists are redrawn.
                Page.filter = search.Text.Trim();
                fill();
            }

            public bool IsFunctionEnabled(CheatFunction c)
            {
                return enabled.Contains(c.Name);
            }

            public bool IsCheatEnabled(CheatFile c)
            {
                return enabled.Contains(c.Name);
            }

            /// <summary>
            /// Turns plan numbers into display labels from the two name tables loaded in Build.
            /// </summary>
            internal sealed class PlanLabels
            {
                public CheatPageState Owner;
                public string title;

                // 기획 번호 → 보이는 이름(한국어·원본 메모가 따로 있으면 붙인다)
                public string PlanLabel(int n)
                {
                    // Names are looked up by index; numbers outside the name file get an empty
                    // name.
                    string en = n >= 0 && n < Owner.planNames.Length ? Owner.planNames[n] : "";
                    string[] ko;
                    if (Owner.planKorean.TryGetValue(n, out ko))
                    {
                        // With a Korean entry, the label is number, Korean name, the file name in
                        // brackets if any, then the memo if any.
                        return n + "  " + ko[0] + (en.Length > 0 ? " (" + en + ")" : "") + (ko[1].Length > 0 ? " · " + ko[1] : "");
                    }
                    // Without one, it is the file name or a generic label with the number; every
                    // result starts with the number and two spaces.
                    return n + "  " + (en.Length > 0 ? en : "기획 " + n);
                }
            }

            /// <summary>
            /// Handlers for one row's toggle and delete actions.
            /// </summary>
            internal sealed class CheatRowContext
            {
                public PlanLabels Labels;
                public CheatPageState Owner;
                public CheatFile Cheat;

                public void SetEnabled(bool on)
                {
                    // Reads the enabled list from the launcher, not the local set, so changes made
                    // elsewhere are kept.
                    List<string> now = Cheats.EnabledNames(Owner.Page.Launcher);
                    // Removing every case-insensitive match first means turning on never adds a
                    // duplicate and turning off removes all copies.
                    now.RemoveAll(IsCheatName);
                    if (on) { now.Add(Cheat.Name); }
                    Cheats.SetEnabled(Owner.Page.Launcher, now);
                    // Mirrors the change into the local set that later rows and redraws read.
                    if (on) { Owner.enabled.Add(Cheat.Name); } else { Owner.enabled.Remove(Cheat.Name); }
                    Owner.Page.Window.Toast((on ? "켬: " : "끔: ") + Labels.title + (Game.IsRunning ? " (게임에 바로 적용)" : ""));
                }

                public bool MatchesParam(CheatParam p)
                {
                    return string.Equals(p.File, Cheat.Name, StringComparison.OrdinalIgnoreCase);
                }

                /// <summary>
                /// Same match as MatchesParam, limited to lockable parameters.
                /// </summary>
                public bool MatchesLockableParam(CheatParam p)
                {
                    return p.Lockable && string.Equals(p.File, Cheat.Name, StringComparison.OrdinalIgnoreCase);
                }

                public void DeleteWithConfirm()
                {
                    // Deletion happens only after the user confirms in the dialog.
                    Owner.Page.Window.Confirm("치트 지우기", Cheat.Name + "을(를) 휴지통으로 옮깁니다.", "옮기기", DeleteCheat);
                }

                public bool IsCheatName(string n)
                {
                    return string.Equals(n, Cheat.Name, StringComparison.OrdinalIgnoreCase);
                }

                public void DeleteCheat()
                {
                    try
                    {
                        // Sends the file to the recycle bin; only error dialogs are shown by that
                        // call.
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(Cheat.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                        List<string> now = Cheats.EnabledNames(Owner.Page.Launcher);
                        // Config is rewritten only when the deleted cheat was in the enabled list.
                        if (now.RemoveAll(IsSameCheatName) > 0)
                        {
                            Cheats.SetEnabled(Owner.Page.Launcher, now);
                        }
                        Owner.Page.Window.Refresh();
                    }
                    catch (Exception e)
                    {
                        Owner.Page.Window.Error("옮기지 못했습니다", e);
                    }
                }

                public bool IsSameCheatName(string n)
                {
                    return string.Equals(n, Cheat.Name, StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Reads and applies one parameter's value under its "cheat|address" config key.
            /// </summary>
            internal sealed class ParamContext
            {
                public CheatRowContext Cheat;
                public PlanLabels Labels;
                public CheatPageState Owner;
                public CheatParam param;
                public string key;
                public Func<int, string> planName;
                public Func<string> read;

                /// <summary>
                /// Returns plan numbers for a planlist parameter, from config if set, else from the
                /// default text.
                /// </summary>
                public List<int> ReadPlans()
                {
                    string v = Owner.Page.Launcher.Config("CheatValues", key, "");
                    if (v.Length == 0)
                    {
                        // Default text is a comma list of plain numbers; empty entries are
                        // skipped.
                        return param.DefaultText.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select<string, int>(int.Parse).ToList();
                    }
                    // Stored entries are offset by 2816, which is subtracted here: "2819,2826"
                    // reads as [3, 10].
                    return v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => int.Parse(s) - 2816).ToList();
                }

                public string PlanDisplayName(int i)
                {
                    // Drops the number prefix from PlanLabel, e.g. "3  name" becomes "name", since
                    // the combo adds its own index prefix.
                    return planName(i).Substring(planName(i).IndexOf("  ") + 2);
                }

                public void Apply()
                {
                    long value;
                    // Input must parse as a long within Min..Max inclusive; otherwise a toast
                    // shows the range and nothing is saved.
                    if (!long.TryParse(read(), out value) || value < param.Min || value > param.Max)
                    {
                        Owner.Page.Window.Toast(param.Label + ": " + param.Min.ToString("N0") + "~" + param.Max.ToString("N0") + " 사이의 숫자를 넣으세요");
                        return;
                    }
                    // Value is stored as plain digits; the toast formats it with thousands
                    // separators.
                    Owner.Page.Launcher.SetConfig("CheatValues", key, value.ToString());
                    Owner.Page.Window.Toast(Labels.title + " · " + param.Label + " = " + value.ToString("N0")
                        + (Game.IsRunning ? " (게임에 바로 적용)" : ""));
                }
            }

            /// <summary>
            /// Editable ordered list of plan numbers; every change reads the current list from
            /// config, edits it, saves it and redraws.
            /// </summary>
            internal sealed class PlanListEditor
            {
                public ParamContext ParamContext;
                public CheatRowContext CheatContext;
                public PlanLabels Labels;
                public CheatPageState Owner;
                public StackPanel panel;
                public Action draw;
                public Func<List<int>> readPlans;
                public Action<List<int>> save;

                public void SavePlans(List<int> plans)
                {
                    // An empty list is never saved, so config always keeps at least one plan.
                    if (plans.Count == 0) { return; }
                    // Each plan is written with 2816 added, the inverse of ReadPlans: [3, 10]
                    // becomes "2819,2826".
                    Owner.Page.Launcher.SetConfig("CheatValues", ParamContext.key, string.Join(",", plans.Select(n => (2816 + n).ToString())));
                    Owner.Page.Window.Toast(Labels.title + " · 기획 " + plans.Count + "개" + (Game.IsRunning ? " (게임에 바로 적용)" : ""));
                    draw();
                }

                public void Draw()
                {
                    // The panel is rebuilt in full, so buttons always act on fresh positions.
                    panel.Children.Clear();
                    List<int> plans = readPlans();
                    panel.Children.Add(Ui.Text(ParamContext.param.Label + " · " + plans.Count + "개", "Caption"));
                    for (int i = 0; i < plans.Count; i++)
                    {
                        // Copy of the loop index for the button handlers below.
                        int index = i;
                        var up = Ui.Button("위로", delegate
                        {
                            // Swaps the entry with the one above; the button is disabled for the
                            // first entry, so index-1 stays in range.
                            List<int> x = readPlans(); int y = x[index]; x[index] = x[index - 1]; x[index - 1] = y; save(x);
                        }, null, ""); up.Padding = new Thickness(8, 1, 8, 1); up.IsEnabled = index > 0;
                        var remove = Ui.Button("빼기", delegate
                        {
                            List<int> x = readPlans(); x.RemoveAt(index); save(x);
                        }, null, ""); remove.Padding = new Thickness(8, 1, 8, 1); remove.IsEnabled = plans.Count > 1;
                        var label = Ui.Text(ParamContext.planName(plans[i]), "Body"); label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(8, 0, 0, 0);
                        var row = Ui.Row(up, remove, label); row.Margin = new Thickness(0, 2, 0, 0);
                        panel.Children.Add(row);
                    }
                    var pick = new ComboBox { Width = 300 };
                    pick.Items.Add("+ 추가할 기획 고르기");
                    // With no plan names loaded, the picker falls back to a fixed count of
                    // numbers.
                    int count = Owner.planCount > 0 ? Owner.planCount : 157;
                    for (int n = 0; n < count; n++) { pick.Items.Add(ParamContext.planName(n)); }
                    pick.SelectedIndex = 0;
                    // Item 0 is a placeholder, so SelectedIndex-1 is the plan number: picking the
                    // fourth entry adds plan 3.
                    pick.SelectionChanged += delegate
                    {
                        if (pick.SelectedIndex <= 0) { return; }
                        List<int> x = readPlans();
                        // The list grows to at most 30 plans; beyond that a pick does nothing.
                        if (x.Count < 30)
                        {
                            // Saving redraws the panel, which creates a new picker showing the
                            // placeholder again.
                            x.Add(pick.SelectedIndex - 1); save(x);
                        }
                    };
                    var reset = Ui.Button("기본 목록", delegate
                    {
                        // Restores the default list; the numbers go through SavePlans, so they are
                        // stored with the offset.
                        save(ParamContext.param.DefaultText.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select<string, int>(int.Parse).ToList());
                    }, null, ""); reset.Padding = new Thickness(10, 3, 10, 3); reset.Margin = new Thickness(8, 0, 0, 0);
                    var bottom = Ui.Row(pick, reset);
                    bottom.Margin = new Thickness(0, 6, 0, 0);
                    panel.Children.Add(bottom);
                    // Hint shown only when no names were loaded, while the picker lists bare
                    // numbers.
                    if (Owner.planCount == 0) { panel.Children.Add(Ui.Text("기획 이름은 게임을 한 번 실행해 운영 화면에 들어가면 나옵니다 (그 전에는 번호만).", "Caption")); }
                }
            }

            /// <summary>
            /// Combo box value source for ParamContext.Apply.
            /// </summary>
            internal sealed class ComboParamEditor
            {
                public ParamContext Param;
                public CheatRowContext Cheat;
                public PlanLabels Labels;
                public CheatPageState Owner;
                public ComboBox box;

                public string ReadSelectedIndex()
                {
                    // Returns the index, so -1 when nothing is selected, which Apply rejects if it
                    // falls outside the range.
                    return box.SelectedIndex.ToString();
                }
            }

            /// <summary>
            /// Text box value source for ParamContext.Apply.
            /// </summary>
            internal sealed class TextParamEditor
            {
                public ParamContext Param;
                public CheatRowContext Cheat;
                public PlanLabels Labels;
                public CheatPageState Owner;
                public TextBox box;

                public string ReadText()
                {
                    // Strips thousands separators so "1,000" parses as 1000.
                    return box.Text.Replace(",", "").Trim();
                }
            }

            /// <summary>
            /// Lock checkbox handler for one row.
            /// </summary>
            internal sealed class LockOption
            {
                public CheatRowContext Cheat;
                public PlanLabels Labels;
                public CheatPageState Owner;
                public string lockKey;
                public CheckBox hold;

                public void ToggleLock(object sender, RoutedEventArgs e)
                {
                    // Saves on each click: "1" when checked, "0" otherwise, under the row's
                    // "cheat|lock" key.
                    Owner.Page.Launcher.SetConfig("CheatValues", lockKey, hold.IsChecked == true ? "1" : "0");
                }
            }
        }

        /// <summary>
        /// Confirmation and launch of a rebuild for the source root found in Build.
        /// </summary>
        private sealed class RebuildHandler
        {
            public CheatPageState Owner;
            public string root;

            /// <summary>
            /// Starts nothing until the user confirms, since the build closes the launcher.
            /// </summary>
            public void RebuildPrompt()
            {
                Owner.Page.Window.Confirm("다시 빌드", "런처를 닫고, 명령 창에서 치트를 포함해 게임 코드를 다시 만들고 빌드합니다(바뀐 부분만, 몇 분). 끝나면 런처가 다시 열립니다.", "빌드", RunBuild);
            }

            public void RunBuild()
            {
                try
                {
                    // Shutdown is reached only if Install returns; if it throws, the launcher
                    // stays open and shows the error.
                    Updater.Install(Owner.Page.Launcher, root, false);
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception e)
                {
                    Owner.Page.Window.Error("빌드를 시작하지 못했습니다", e);
                }
            }
        }
    }
}
