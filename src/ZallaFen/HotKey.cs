using System;
using System.Windows.Forms;

namespace ZallaFen
{
    // skeleton, filled by issue 8
    public class HotKey
    {
        public HotKey(Keys key, Keys modifiers) { Key = key; Modifiers = modifiers; }
        public Keys Key { get; set; }
        public Keys Modifiers { get; set; }
        public int HotKeyId { get; private set; }
        public string ButtonTag { get; set; }
        public static HotKey Parse(string text) { throw new NotImplementedException(); }
        public void Register() { throw new NotImplementedException(); }
        public void Unregister() { throw new NotImplementedException(); }
    }

    public class HotKeyEventArgs : EventArgs
    {
        public Keys Key { get; set; }
        public Keys Modifiers { get; set; }
    }

    public static class HotKeyManager
    {
        public static event EventHandler<HotKeyEventArgs> HotKeyPressed;
    }
}
