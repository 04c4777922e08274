/*
 * Reads game controllers through SDL3 and edits a per-pad key-mapping INI so a settings screen can
 * capture and display bindings. Sdl holds the native entry points. PadReader owns SDL's gamepad
 * subsystem, keeps opened devices in a 16-entry slot array, and turns live button and axis states
 * into strings such as SDL-0/FaceSouth or SDL-1/+LeftX. ControlsFile reads and rewrites lines of
 * an IniFile in sections named Pad plus a number, where Set keeps at most one keyboard line
 * (Keyboard/...) and one controller line per button. The slot number written into a controller
 * binding is the same index PadReader uses, which is how Show and Device tie file text back to a
 * live pad. PadReader must be disposed to close handles, quit the subsystem and free its event
 * buffer, and ControlsFile edits only reach disk after Save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace Yktk3Launcher
{
    // ────────────────────────────────────────────────────────────────
    //  컨트롤러 — SDL3(게임 컨트롤러 DB 내장)을 직접 쓴다.
    //  Xbox·PS·Switch Pro·Joy-Con·스틱까지 — 축은 SDL의 공식 배치.
    // ────────────────────────────────────────────────────────────────

    internal static class Sdl
    {
        /// <summary>
        /// Every import below resolves against this file name on first call; if the library cannot
        /// be loaded, the PadReader constructor's catch turns the exception into Available = false.
        /// </summary>
        private const string Dll = "SDL3.dll";
        /// <summary>
        /// Passed to both SDL_Init and SDL_QuitSubSystem, so Dispose shuts down exactly the
        /// subsystem the constructor started.
        /// </summary>
        public const uint InitGamepad = 0x2000;

        /// <summary>
        /// Marshalled as a one-byte bool to match SDL3's C bool; the default four-byte Win32 BOOL
        /// marshalling would read the wrong width.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_Init(uint flags);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_QuitSubSystem(uint flags);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_SetHint(
            [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.LPStr)] string value);

        /// <summary>
        /// Returns a native array of count 32-bit instance ids that the caller must release with
        /// SDL_free, as Update does after copying them.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_GetGamepads(out int count);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_free(IntPtr memory);

        /// <summary>
        /// Takes an instance id from SDL_GetGamepads and returns a handle, or IntPtr.Zero on
        /// failure, which Update skips.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_OpenGamepad(uint id);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_CloseGamepad(IntPtr gamepad);

        /// <summary>
        /// Returns a pointer to a UTF-8 string; Utf8 copies it, and the pointer is not freed here.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_GetGamepadName(IntPtr gamepad);

        /// <summary>
        /// Negative when SDL has no player index for the pad; Update then falls back to the first
        /// free slot.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_GetGamepadPlayerIndex(IntPtr gamepad);

        /// <summary>
        /// The integer returned is the type code that TypeName and Friendly interpret.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_GetGamepadType(IntPtr gamepad);

        /// <summary>
        /// button is an index into PadReader.ButtonNames, so that array's order has to line up with
        /// SDL's button numbering.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_GetGamepadButton(IntPtr gamepad, int button);

        /// <summary>
        /// Returns a signed 16-bit value; callers divide by 32767 and compare against plus or minus
        /// 0.5.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern short SDL_GetGamepadAxis(IntPtr gamepad, int axis);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_PumpEvents();

        // Windows에서는 큐에 이벤트가 쌓이면 마지막에 도착한 것이 무엇이든
        // 윈도우가 계속 메시지를 처리하지 않아 응답없음이 된다. 읽지 않아도
        // 비우기만 해야 한다.
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_PollEvent(IntPtr sdlEvent);

        /// <summary>
        /// low and high are motor intensities from 0 to 65535; Rumble passes 0xC000 for both over
        /// 600 ms.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_RumbleGamepad(
            IntPtr gamepad, ushort low, ushort high, uint milliseconds);

        /// <summary>
        /// Converts a NUL-terminated UTF-8 string in native memory into a .NET string, returning
        /// null for a null pointer so callers can supply a default with ??.
        /// </summary>
        public static string Utf8(IntPtr text)
        {
            if (text == IntPtr.Zero) { return null; }
            int length = 0;
            // Scans byte by byte for the terminating zero to find the length; for "Pro" that is 3,
            // and the zero itself is not copied.
            while (Marshal.ReadByte(text, length) != 0) { length++; }
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    // 한 컨트롤러 — 빈 자리에 붙여지는 순서대로(슬롯 번호 = 로벅 번호)
    public class Pad
    {
        /// <summary>
        /// Index into PadReader.Slots and the number written after SDL- in bindings.
        /// </summary>
        public int Slot;
        /// <summary>
        /// SDL instance id, used by Update to tell which opened pads are still present.
        /// </summary>
        public uint Id;
        /// <summary>
        /// Opened gamepad handle; closed by Update when the id disappears, or by Dispose.
        /// </summary>
        public IntPtr Handle;
        public string Name;
        /// <summary>
        /// SDL gamepad type code, read by TypeName and Friendly to pick labels.
        /// </summary>
        public int Type;
    }

    // 붙잡기·다시잡기용 상시 폴러 — DB는 붙어 있는 동안만 지속된다
    public class PadReader : IDisposable
    {
        /// <summary>
        /// When false no pad is ever opened, so Slots stays empty and the per-slot methods find
        /// nothing.
        /// </summary>
        public readonly bool Available;
        /// <summary>
        /// Fixed 16 positions; a null entry is a free slot, and the index is the pad's number in
        /// bindings.
        /// </summary>
        public readonly Pad[] Slots = new Pad[16];
        /// <summary>
        /// Scratch space that SDL_PollEvent writes each event into; events are discarded, so its
        /// contents are never read.
        /// </summary>
        private readonly IntPtr eventBuffer = Marshal.AllocHGlobal(256);

        /// <summary>
        /// Position in this array is the button index passed to SDL_GetGamepadButton, and the names
        /// form the element part of SDL-n/Name bindings, so reordering or renaming breaks both the
        /// native calls and saved files.
        /// </summary>
        public static readonly string[] ButtonNames = {
            "FaceSouth", "FaceEast", "FaceWest", "FaceNorth",
            "Back", "Guide", "Start", "LeftStick", "RightStick",
            "LeftShoulder", "RightShoulder",
            "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
            "Misc1", "Paddle1", "Paddle2", "Paddle3", "Paddle4", "Touchpad"
        };
        /// <summary>
        /// Same rule for axes; the last two are triggers, which ActiveNow treats as one-sided by
        /// testing a &lt; 4.
        /// </summary>
        public static readonly string[] AxisNames = {
            "LeftX", "LeftY", "RightX", "RightY", "LeftTrigger", "RightTrigger"
        };

        public PadReader()
        {
            // The imports resolve here on first call, so a missing or unloadable SDL3.dll throws
            // inside this try and leaves Available false instead of crashing.
            try
            {
                // 게임을 하는 동안에도 계속 읽어야 한다
                Sdl.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
                // The hint is set first so it is in place when the subsystem starts; SDL_Init
                // reports failure by returning false.
                Available = Sdl.SDL_Init(Sdl.InitGamepad);
            }
            catch (Exception) { Available = false; }
            // Opens already-attached pads right away so Slots is filled before the first caller
            // reads it.
            if (Available) { Update(true); }
        }

        // 이벤트를 비우고 장치를 대조한다 — 대조는 바뀔 때만
        public bool Update(bool devices)
        {
            // Returns false both when SDL is unavailable and when no device changed, so a false
            // result cannot tell the two apart.
            if (!Available) { return false; }
            Sdl.SDL_PumpEvents();
            // Events are dropped unread; pad state is read later through the GetGamepad calls,
            // which reflect the pump above.
            while (Sdl.SDL_PollEvent(eventBuffer)) { }
            // With devices false this is only a pump-and-drain; slot reconciliation runs only when
            // the caller asks for it.
            if (!devices) { return false; }
            int count;
            IntPtr list = Sdl.SDL_GetGamepads(out count);
            var present = new List<uint>();
            // Each id is 32 bits, hence the 4-byte stride; with count 2 the reads are at offsets 0
            // and 4.
            for (int i = 0; i < count; i++) { present.Add((uint)Marshal.ReadInt32(list, i * 4)); }
            // The ids are copied into present before the list is freed, so nothing below touches
            // that native memory.
            if (list != IntPtr.Zero) { Sdl.SDL_free(list); }
            bool changed = false;
            // First pass: close and release every slot whose id is no longer reported, freeing the
            // slot for reuse.
            for (int i = 0; i < Slots.Length; i++)
            {
                if (Slots[i] != null && !present.Contains(Slots[i].Id))
                {
                    Sdl.SDL_CloseGamepad(Slots[i].Handle);
                    Slots[i] = null;
                    changed = true;
                }
            }
            // Second pass: open ids not yet held by any slot; pads already open keep their slot
            // and handle.
            foreach (uint id in present)
            {
                if (Slots.Any(p => p != null && p.Id == id)) { continue; }
                IntPtr handle = Sdl.SDL_OpenGamepad(id);
                if (handle == IntPtr.Zero) { continue; }
                // 자리는 로벅 번호대로 — 로벅은 홈 컨트롤러부터 잡는다.
                // 분리돼 자리가 나도 끝에 붙는 식으로는 번호가 밀린다
                int slot = Sdl.SDL_GetGamepadPlayerIndex(handle);
                // Falls back to the first null slot when the player index is negative, 16 or more,
                // or already taken; a pad reporting index 1 while slot 1 is occupied goes to slot
                // 0 if that is empty.
                if (slot < 0 || slot >= Slots.Length || Slots[slot] != null)
                {
                    slot = Array.IndexOf(Slots, null);
                }
                // All 16 slots are taken: the new handle is closed again and the pad is ignored
                // until a slot frees.
                if (slot < 0) { Sdl.SDL_CloseGamepad(handle); continue; }
                // Name falls back to a fixed label when SDL returns no name.
                Slots[slot] = new Pad
                {
                    Slot = slot, Id = id, Handle = handle,
                    Name = Sdl.Utf8(Sdl.SDL_GetGamepadName(handle)) ?? "컨트롤러",
                    Type = Sdl.SDL_GetGamepadType(handle)
                };
                changed = true;
            }
            // True when any pad was removed or added, so callers can refresh their display only
            // then.
            return changed;
        }

        /// <summary>
        /// Lazily filtered view of Slots in slot order; each enumeration sees the array as it is at
        /// that moment.
        /// </summary>
        public IEnumerable<Pad> Connected { get { return Slots.Where(p => p != null); } }

        // 설정 자리 키 한 개가 지금 눌려 있는가
        public bool Active(int slot, string element)
        {
            // Out-of-range or empty slots count as not pressed rather than throwing.
            Pad pad = slot >= 0 && slot < Slots.Length ? Slots[slot] : null;
            if (pad == null) { return false; }
            // element is either a button name or an axis name with a + or - direction prefix, the
            // same text that follows SDL-n/ in a binding.
            int button = Array.IndexOf(ButtonNames, element);
            if (button >= 0) { return Sdl.SDL_GetGamepadButton(pad.Handle, button); }
            if (element.Length > 1 && (element[0] == '+' || element[0] == '-'))
            {
                int axis = Array.IndexOf(AxisNames, element.Substring(1));
                if (axis >= 0)
                {
                    // Scales to roughly -1..1; against the 0.5 threshold, raw 20000 gives 0.61 and
                    // counts for +, while raw -10000 gives -0.31 and counts for neither.
                    double value = Sdl.SDL_GetGamepadAxis(pad.Handle, axis) / 32767.0;
                    return element[0] == '+' ? value > 0.5 : value < -0.5;
                }
            }
            // Unknown names also count as not pressed.
            return false;
        }

        // 누르고/올린 동안 새로 에지된 것 하나 — 홈에서 매기는 칸과 같은 표기
        public string Pressed(HashSet<string> before)
        {
            // Returns the first current name absent from before, or null; HashSet order is
            // unspecified, so if two inputs become active in the same poll, either may come back.
            foreach (string now in ActiveNow()) { if (!before.Contains(now)) { return now; } }
            return null;
        }

        public HashSet<string> ActiveNow()
        {
            // Builds full binding strings so the result compares directly against text stored in
            // the mapping file.
            var now = new HashSet<string>();
            foreach (Pad pad in Connected)
            {
                for (int b = 0; b < ButtonNames.Length; b++)
                {
                    // Buttons are added by name with no direction prefix.
                    if (Sdl.SDL_GetGamepadButton(pad.Handle, b)) { now.Add("SDL-" + pad.Slot + "/" + ButtonNames[b]); }
                }
                for (int a = 0; a < AxisNames.Length; a++)
                {
                    double value = Sdl.SDL_GetGamepadAxis(pad.Handle, a) / 32767.0;
                    // Deflection past +0.5 adds the + form for every axis, triggers included.
                    if (value > 0.5) { now.Add("SDL-" + pad.Slot + "/+" + AxisNames[a]); }
                    // 트리거는 한쪽으로만 기울어진다 — 놓아도 음수 쪽 찌꺼기가 남아
                    // "새로 누른 것"으로 잘못 집혔다(실제 기기에서 확인됨)
                    else if (value < -0.5 && a < 4) { now.Add("SDL-" + pad.Slot + "/-" + AxisNames[a]); }
                }
            }
            return now;
        }

        public void Rumble(int slot)
        {
            Pad pad = slot >= 0 && slot < Slots.Length ? Slots[slot] : null;
            // Does nothing for an empty or out-of-range slot.
            if (pad != null) { Sdl.SDL_RumbleGamepad(pad.Handle, 0xC000, 0xC000, 600); }
        }

        public void Dispose()
        {
            // Handles are closed before the subsystem quits; the event buffer is freed even when
            // SDL never loaded, because the field initializer allocated it.
            if (Available)
            {
                foreach (Pad pad in Connected) { Sdl.SDL_CloseGamepad(pad.Handle); }
                Sdl.SDL_QuitSubSystem(Sdl.InitGamepad);
            }
            Marshal.FreeHGlobal(eventBuffer);
        }

        public static string TypeName(int type)
        {
            // Three codes share the Joy-Con label, and any code not listed falls to the generic
            // label.
            switch (type)
            {
                case 2: return "Xbox 360";
                case 3: return "Xbox One/Series";
                case 4: return "PS3";
                case 5: return "PS4";
                case 6: return "PS5";
                case 7: return "Switch Pro";
                case 8: case 9: case 10: return "Joy-Con";
                default: return "일반 패드";
            }
        }

        // RPCS3의 PS3 화면을 보지 않으니 SDL(종류별로 라벨이 다르다)을 따로 쓴다
        public static string Friendly(string element, int type)
        {
            // Codes 4 to 6 are those TypeName names as PlayStation, and 7 to 10 as Switch Pro and
            // Joy-Con; every other code gets Xbox-style labels.
            bool ps = type >= 4 && type <= 6;
            bool nintendo = type >= 7 && type <= 10;
            switch (element)
            {
                // Labels follow the physical position: FaceSouth is × on PlayStation, B on
                // Nintendo pads and A otherwise.
                case "FaceSouth": return ps ? "×" : nintendo ? "B" : "A";
                case "FaceEast": return ps ? "○" : nintendo ? "A" : "B";
                case "FaceWest": return ps ? "□" : nintendo ? "Y" : "X";
                case "FaceNorth": return ps ? "△" : nintendo ? "X" : "Y";
                // Back also varies within PlayStation: type 6 gives Create, 5 gives Share, 4 gives
                // Select; on the next line, Start reads Start only for type 4.
                case "Back": return ps ? (type == 6 ? "Create" : type == 5 ? "Share" : "Select") : nintendo ? "−" : "View";
                case "Start": return ps ? (type == 4 ? "Start" : "Options") : nintendo ? "+" : "Menu";
                case "Guide": return ps ? "PS" : nintendo ? "Home" : "Guide";
                case "LeftShoulder": return ps ? "L1" : nintendo ? "L" : "LB";
                case "RightShoulder": return ps ? "R1" : nintendo ? "R" : "RB";
                case "+LeftTrigger": return ps ? "L2" : nintendo ? "ZL" : "LT";
                case "+RightTrigger": return ps ? "R2" : nintendo ? "ZR" : "RT";
                // Stick clicks have no Nintendo-specific label and share the Xbox text.
                case "LeftStick": return ps ? "L3" : "LS 누름";
                case "RightStick": return ps ? "R3" : "RS 누름";
                case "DPadUp": return "십자 ↑";
                case "DPadDown": return "십자 ↓";
                case "DPadLeft": return "십자 ←";
                case "DPadRight": return "십자 →";
                // Negative Y is mapped to up, so -LeftY shows as the up arrow.
                case "-LeftY": return "왼스틱 ↑";
                case "+LeftY": return "왼스틱 ↓";
                case "-LeftX": return "왼스틱 ←";
                case "+LeftX": return "왼스틱 →";
                case "-RightY": return "오른스틱 ↑";
                case "+RightY": return "오른스틱 ↓";
                case "-RightX": return "오른스틱 ←";
                case "+RightX": return "오른스틱 →";
                case "Touchpad": return "터치패드";
                case "Misc1": return "캡처";
                // Anything else, such as paddles or the - trigger forms, is shown as the raw
                // element name.
                default: return element;
            }
        }
    }

    // ────────────────────────────────────────────────────────────────
    //  키매핑 파일 읽기/쓰기 — 원본 줄을 그대로 보존한다
    // ────────────────────────────────────────────────────────────────

    public class ControlsFile
    {
        /// <summary>
        /// All edits go to ini.Lines in memory; indices from Lines and SectionRange go stale after
        /// any insert or remove.
        /// </summary>
        private readonly IniFile ini;

        /// <summary>
        /// Key names used inside each Pad section; methods here do not check their button argument
        /// against this list.
        /// </summary>
        public static readonly string[] Buttons = {
            "Up", "Right", "Down", "Left", "Triangle", "Circle", "Cross", "Square",
            "Select", "Start", "L1", "L2", "R1", "R2", "L3", "R3",
            "LUp", "LRight", "LDown", "LLeft", "RUp", "RRight", "RDown", "RLeft"
        };

        public ControlsFile(string path) { ini = new IniFile(path); }

        private static string Section(int pad) { return "Pad" + pad; }

        /// <summary>
        /// Collects, in file order, every line index in the pad's section whose key matches
        /// case-insensitively; the i &gt;= 0 test makes a missing section, reported with a negative
        /// start, yield an empty list.
        /// </summary>
        private List<int> Lines(int pad, string key)
        {
            var lines = new List<int>();
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            for (int i = start; i >= 0 && i < end; i++)
            {
                string k, v;
                if (IniFile.KeyValue(ini.Lines[i], out k, out v) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add(i);
                }
            }
            return lines;
        }

        /// <summary>
        /// Returns an empty string for lines that are not key = value, so IsKeyboard never receives
        /// null.
        /// </summary>
        private static string ValueOf(string line)
        {
            string k, v;
            return IniFile.KeyValue(line, out k, out v) ? v : "";
        }

        /// <summary>
        /// Anything not starting with Keyboard/ counts as a controller binding, so the flag splits
        /// each button's lines into two groups.
        /// </summary>
        private static bool IsKeyboard(string binding) { return binding.StartsWith("Keyboard/", StringComparison.OrdinalIgnoreCase); }

        // ── 읽기 ──

        public string Get(int pad, string button, bool keyboard)
        {
            // Takes the first line of the requested kind: with "Cross = Keyboard/X" and "Cross =
            // SDL-0/FaceSouth", keyboard true returns the first value and false the second.
            foreach (int index in Lines(pad, button))
            {
                string binding = ValueOf(ini.Lines[index]);
                if (IsKeyboard(binding) == keyboard) { return binding; }
            }
            return null;
        }

        public void Set(int pad, string button, bool keyboard, string binding)
        {
            List<int> lines = Lines(pad, button);
            int replaced = -1;
            // Walks backwards so each RemoveAt leaves the indices still to visit valid; replaced
            // ends as the smallest removed index.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                int index = lines[i];
                if (IsKeyboard(ValueOf(ini.Lines[index])) != keyboard) { continue; }
                ini.Lines.RemoveAt(index);
                replaced = index;
            }
            // A null binding only deletes lines of that kind.
            if (binding == null) { return; }
            string text = button + " = " + binding;
            // Reinserting at the old position keeps the file's order when a binding is replaced.
            if (replaced >= 0) { ini.Lines.Insert(replaced, text); return; }
            // 같은 버튼의 다른 줄 곁에 적는다 — 키보드는 그 위, 컨트롤러는 그 아래
            lines = Lines(pad, button);
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            // A missing section is appended at the end of the file together with the new line.
            if (start < 0)
            {
                ini.Lines.Add("[" + Section(pad) + "]");
                ini.Lines.Add(text);
                return;
            }
            int insertAt = lines.Count > 0 ? (keyboard ? lines[0] : lines[lines.Count - 1] + 1) : LastSetting(start, end) + 1;
            ini.Lines.Insert(insertAt, text);
        }

        /// <summary>
        /// Returns the last key = value index in the range, or start - 1 when there is none, so an
        /// insert lands at the top of the section.
        /// </summary>
        private int LastSetting(int start, int end)
        {
            int last = start - 1;
            for (int i = start; i < end; i++)
            {
                string k, v;
                if (IniFile.KeyValue(ini.Lines[i], out k, out v)) { last = i; }
            }
            return last;
        }

        public string Setting(int pad, string key, string fallback)
        {
            List<int> lines = Lines(pad, key);
            // Reads the first matching line only, returning fallback when the key or the section
            // is absent.
            return lines.Count > 0 ? ValueOf(ini.Lines[lines[0]]) : fallback;
        }

        public void SetSetting(int pad, string key, string value)
        {
            List<int> lines = Lines(pad, key);
            if (lines.Count > 0)
            {
                string line = ini.Lines[lines[0]];
                // Keeps everything up to and including the first '=' and replaces the rest, so the
                // key's spelling survives: "Mode= old" becomes "Mode= new".
                ini.Lines[lines[0]] = line.Substring(0, line.IndexOf('=') + 1) + " " + value;
                return;
            }
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            // A new key is inserted at the start of the section range; if the section does not
            // exist, nothing is written.
            if (start >= 0) { ini.Lines.Insert(start, key + " = " + value); }
        }

        // 컨트롤러 번호 — 바인딩에 적힌 SDL-번호/를 모두 같이 바꾼다
        public int Device(int pad)
        {
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            var counts = new Dictionary<int, int>();
            // Counts how many lines in the section bind to each SDL-n/ slot number.
            for (int i = start; i >= 0 && i < end; i++)
            {
                Match match = Regex.Match(ValueOf(ini.Lines[i]), @"^SDL-(\d+)/");
                if (!match.Success) { continue; }
                int number = int.Parse(match.Groups[1].Value);
                int n;
                counts.TryGetValue(number, out n);
                counts[number] = n + 1;
            }
            // Returns the most-used slot number, or -1 when the section has no controller binding;
            // SDL-1 on three lines and SDL-0 on two returns 1.
            return counts.Count == 0 ? -1 : counts.OrderByDescending(kv => kv.Value).First().Key;
        }

        public void SetDevice(int pad, int slot)
        {
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            for (int i = start; i >= 0 && i < end; i++)
            {
                // Rewrites every SDL-n/ occurrence on every section line, so SDL-0/FaceSouth
                // becomes SDL-2/FaceSouth for slot 2; keyboard lines have no such text and stay
                // unchanged.
                ini.Lines[i] = Regex.Replace(ini.Lines[i], @"SDL-\d+/", "SDL-" + slot + "/");
            }
        }

        // 이 칸의 줄을 기본 키매핑대로 — 뒤의 빈 줄은 그대로 둔다
        public void Reset(int pad, IniFile defaults)
        {
            int start, end;
            ini.SectionRange(Section(pad), out start, out end);
            int defStart, defEnd;
            defaults.SectionRange(Section(pad), out defStart, out defEnd);
            // Does nothing unless the section exists in both files.
            if (start < 0 || defStart < 0) { return; }
            // GetRange copies the default lines, so later edits to ini do not reach defaults.
            var fresh = defaults.Lines.GetRange(defStart, defEnd - defStart);
            // Trimming the defaults too keeps them from adding blank lines on top of the ones kept
            // here.
            while (fresh.Count > 0 && fresh[fresh.Count - 1].Trim().Length == 0) { fresh.RemoveAt(fresh.Count - 1); }
            while (end > start && ini.Lines[end - 1].Trim().Length == 0) { end--; }
            ini.Lines.RemoveRange(start, end - start);
            ini.Lines.InsertRange(start, fresh);
        }

        /// <summary>
        /// Changes exist only in memory until this writes the IniFile.
        /// </summary>
        public void Save() { ini.Save(); }

        // ── 표기 ──

        public static string KeyName(Key key)
        {
            // Ranges rely on WPF's Key enum keeping letters, digits, keypad digits and F1 to F12
            // contiguous; the offset gives the number, so Key.D7 yields 7 and Key.F3 yields F3.
            if (key >= Key.A && key <= Key.Z) { return key.ToString(); }
            if (key >= Key.D0 && key <= Key.D9) { return (key - Key.D0).ToString(); }
            // Keypad digits become Keypad+ plus the digit: NumPad4 gives Keypad+4.
            if (key >= Key.NumPad0 && key <= Key.NumPad9) { return "Keypad+" + (key - Key.NumPad0); }
            if (key >= Key.F1 && key <= Key.F12) { return "F" + (key - Key.F1 + 1); }
            // Prior and Next are the enum's names for Page Up and Page Down, and the Oem members
            // are its names for the punctuation keys labelled here.
            switch (key)
            {
                case Key.Tab: return "Tab";
                case Key.Back: return "Backspace";
                case Key.Return: return "Return";
                case Key.Insert: return "Insert";
                case Key.Delete: return "Delete";
                case Key.Pause: return "Pause";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.Left: return "Left";
                case Key.Up: return "Up";
                case Key.Right: return "Right";
                case Key.Down: return "Down";
                case Key.Prior: return "PageUp";
                case Key.Next: return "PageDown";
                case Key.LeftShift: return "LeftShift";
                case Key.RightShift: return "RightShift";
                case Key.LeftCtrl: return "LeftControl";
                case Key.RightCtrl: return "RightControl";
                case Key.LeftAlt: return "LeftAlt";
                case Key.RightAlt: return "RightAlt";
                case Key.Capital: return "CapsLock";
                case Key.Space: return "Space";
                case Key.OemComma: return "Comma";
                case Key.OemMinus: return "Minus";
                case Key.OemPeriod: return "Period";
                case Key.Oem2: return "Slash";
                case Key.Oem1: return "Semicolon";
                case Key.OemPlus: return "Equal";
                case Key.Oem4: return "BracketLeft";
                case Key.Oem5: return "Backslash";
                case Key.Oem6: return "BracketRight";
                case Key.Oem7: return "Apostrophe";
                case Key.Oem3: return "QuoteLeft";
                case Key.NumLock: return "NumLock";
                case Key.Scroll: return "ScrollLock";
                case Key.Snapshot: return "Print";
                case Key.Apps: return "Menu";
            }
            // Any other key returns null.
            return null;
        }

        public static string Show(string binding, PadReader pads, int device = -1)
        {
            // A missing binding shows as a dash.
            if (binding == null) { return "—"; }
            if (IsKeyboard(binding))
            {
                // Skips the 9 characters of Keyboard/, so Keyboard/Return shows as Enter and
                // Keyboard/Q as Q.
                string key = binding.Substring(9);
                switch (key.ToLowerInvariant())
                {
                    case "up": return "↑";
                    case "down": return "↓";
                    case "left": return "←";
                    case "right": return "→";
                    case "return": return "Enter";
                }
                return key;
            }
            // Controller bindings split into slot number and element; any other text is shown
            // unchanged.
            Match match = Regex.Match(binding, @"^SDL-(\d+)/(.+)$");
            if (!match.Success) { return binding; }
            int number = int.Parse(match.Groups[1].Value);
            // The label style comes from the pad now in that slot; if none is connected or pads is
            // null, type 3 is used, which Friendly treats with Xbox-style labels.
            Pad pad = pads != null && number < pads.Slots.Length ? pads.Slots[number] : null;
            string friendly = PadReader.Friendly(match.Groups[2].Value, pad != null ? pad.Type : 3);
            // The pad number is prefixed, one-based, only when it differs from device:
            // SDL-1/FaceSouth with device 0 gives 패드2 · A for an Xbox-style pad.
            return number == device ? friendly : "패드" + (number + 1) + " · " + friendly;
        }
    }
}
