/*
 * Reads one key's state through the Win32 GetKeyState call and wraps it in an immutable
 * KeyStateInfo that holds the key and its pressed and toggled flags.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RalraRex.Utilities
{
    public class KeyboardInfo
    {
        private KeyboardInfo() { }
        [DllImport("user32", EntryPoint = "GetKeyState")]
        private static extern short GetKeyState(int vKey);

        public static KeyStateInfo GetKeyState(Keys key)
        {
            short keyState = GetKeyState((int)key);
            byte[] bits = BitConverter.GetBytes(keyState);
            bool isPressed = bits[0] > 0;
            bool isToggled = bits[1] > 0;
            // On a little-endian machine bits[0] is the low byte and bits[1] the high byte. The
            // constructor takes pressed before toggled, so the high byte ends in IsPressed and the
            // low byte in IsToggled. For example, 0x8001 gives bytes 0x01 and 0x80, so both flags
            // are true.
            return new KeyStateInfo(key, isToggled, isPressed);
        }

    }

    public struct KeyStateInfo
    {
        private Keys _key;
        private bool _isPressed;
        private bool _isToggled;

        public static KeyStateInfo Default
        {
            get { return new KeyStateInfo(Keys.None, false, false); }
        }

        public Keys Key
        {
            get { return this._key; }
        }

        public bool IsPressed
        {
            get { return this._isPressed; }
        }

        public bool IsToggled
        {
            get { return this._isToggled; }
        }

        public KeyStateInfo(Keys key, bool ispressed, bool istoggled)
        {
            this._key = key;
            this._isPressed = ispressed;
            this._isToggled = istoggled;
        }
    }
}
