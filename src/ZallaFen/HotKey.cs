/*
 * Provides system-wide keyboard shortcuts. HotKey converts between text such as "Ctrl+Shift+K" and
 * Keys values and registers itself with Windows. The static HotKeyManager owns a single hidden
 * message window whose handle every registration uses, and it raises HotKeyPressed when Windows
 * reports a press. Ids come from a shared counter, so each Register call gets a fresh id, and
 * Unregister releases the id that Register stored. The event carries only the key and modifiers,
 * not the HotKey object, so subscribers have to match on those.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZallaFen
{
    // A system wide shortcut, text form "Ctrl+Shift+K" (modifiers Ctrl, Shift, Alt, then the key's Keys name).
    public class HotKey
    {
        /// <summary>
        /// Win32 modifier flags. Register always adds MOD_NOREPEAT, so holding the keys down does
        /// not send repeated notifications.
        /// </summary>
        private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// The masks keep each part to its own bits. For example, new HotKey(Keys.K | Keys.Control,
        /// Keys.None) gives Key K and no modifiers, because the Control bit is dropped from the key
        /// rather than moved to Modifiers.
        /// </summary>
        public HotKey(Keys key, Keys modifiers) { Key = key & Keys.KeyCode; Modifiers = modifiers & Keys.Modifiers; }
        public Keys Key { get; set; }
        public Keys Modifiers { get; set; }
        /// <summary>
        /// 0 until Register succeeds, and set back to 0 by Unregister.
        /// </summary>
        public int HotKeyId { get; private set; }
        public string ButtonTag { get; set; }

        // Reads what ToString writes; modifier names in any case, "Control" too. Throws on an unknown key name.
        public static HotKey Parse(string text)
        {
            Keys key = Keys.None, mods = Keys.None;
            foreach (string sPart in (text ?? "").Split('+'))
            {
                string s = sPart.Trim();
                switch (s.ToLowerInvariant())
                {
                    case "ctrl":
                    case "control": mods |= Keys.Control; break;
                    case "shift": mods |= Keys.Shift; break;
                    case "alt": mods |= Keys.Alt; break;
                    default:
                        // An empty part throws, as in "Ctrl++K", a trailing "+" or empty text. A
                        // second key name also throws.
                        if (s.Length == 0 || key != Keys.None)
                            throw new FormatException("Invalid shortcut: " + text);
                        if (char.IsDigit(s[0]))
                            s = "D" + s; // "1" means the key D1, not the enum value 1
                        // Parsing ignores case, so "k" gives Keys.K. An unknown name makes
                        // Enum.Parse throw.
                        key = (Keys)Enum.Parse(typeof(Keys), s, true);
                        break;
                }
            }
            // Text with only modifiers, such as "Ctrl+Shift", gives Key None.
            return new HotKey(key, mods);
        }

        public override string ToString()
        {
            string s = "";
            if ((Modifiers & Keys.Control) != 0) s += "Ctrl+";
            if ((Modifiers & Keys.Shift) != 0) s += "Shift+";
            if ((Modifiers & Keys.Alt) != 0) s += "Alt+";
            // For example, Control and Shift with K give "Ctrl+Shift+K". The key 1 prints as "D1",
            // which Parse reads back unchanged.
            return s + Key.ToString();
        }

        // Win32 RegisterHotKey on the manager's message window; under Mono the DllImport throws (callers log it).
        public void Register()
        {
            uint mods = MOD_NOREPEAT;
            if ((Modifiers & Keys.Control) != 0) mods |= MOD_CONTROL;
            if ((Modifiers & Keys.Shift) != 0) mods |= MOD_SHIFT;
            if ((Modifiers & Keys.Alt) != 0) mods |= MOD_ALT;

            // An id is used up on every attempt, even a failed one, so ids are not handed out
            // twice.
            int id = HotKeyManager.NextId();
            // The Keys code of the key is sent as the virtual-key code.
            if (!RegisterHotKey(HotKeyManager.WindowHandle, id, mods, (uint)Key))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "RegisterHotKey " + ToString());
            // Set only on success, so a failed Register leaves the previous id in place.
            HotKeyId = id;
        }

        public void Unregister()
        {
            if (!UnregisterHotKey(HotKeyManager.WindowHandle, HotKeyId))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "UnregisterHotKey " + ToString());
            HotKeyId = 0;
        }
    }

    public class HotKeyEventArgs : EventArgs
    {
        public Keys Key { get; set; }
        public Keys Modifiers { get; set; }
    }

    public static class HotKeyManager
    {
        /// <summary>
        /// The same Win32 modifier flag values as in HotKey, used here to decode the message.
        /// </summary>
        private const int WM_HOTKEY = 0x0312, MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4;
        private static MessageWindow _window;
        private static int _lastId;

        public static event EventHandler<HotKeyEventArgs> HotKeyPressed;

        internal static IntPtr WindowHandle
        {
            get
            {
                // The window is created on first use, on the calling thread, and WM_HOTKEY
                // messages are delivered through that thread's message loop.
                if (_window == null)
                    _window = new MessageWindow();
                return _window.Handle;
            }
        }

        /// <summary>
        /// Interlocked makes the increment atomic across threads. The first id handed out is 1.
        /// </summary>
        internal static int NextId() { return Interlocked.Increment(ref _lastId); }

        // Invisible window that receives WM_HOTKEY: lParam holds the modifiers (low word) and the key (high word).
        private class MessageWindow : NativeWindow
        {
            public MessageWindow() { CreateHandle(new CreateParams { Caption = "" }); } // Mono needs a caption

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                {
                    // For example, Ctrl+Shift+K arrives as lParam 0x004B0006: the low word 6 is
                    // MOD_CONTROL|MOD_SHIFT and the high word 0x4B is Keys.K.
                    long lParam = m.LParam.ToInt64();
                    int iMods = (int)(lParam & 0xFFFF);
                    Keys mods = Keys.None;
                    if ((iMods & MOD_CONTROL) != 0) mods |= Keys.Control;
                    if ((iMods & MOD_SHIFT) != 0) mods |= Keys.Shift;
                    if ((iMods & MOD_ALT) != 0) mods |= Keys.Alt;
                    // Raised with a null sender. If nobody has subscribed, the null-conditional
                    // skips the call.
                    HotKeyPressed?.Invoke(null, new HotKeyEventArgs { Key = (Keys)((lParam >> 16) & 0xFFFF), Modifiers = mods });
                }
                // Every message, WM_HOTKEY included, is still passed on for default processing.
                base.WndProc(ref m);
            }
        }
    }
}
