using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Garlavex
{
    /// <summary>
    /// Replays the viewer's mouse and keys on this machine's primary screen, the screen that
    /// TileCapture shares.
    /// </summary>
    static class Desktop
    {
        const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800;
        const uint KeyUp = 0x0002;
        const byte ShiftKey = 0x10, ControlKey = 0x11, AltKey = 0x12;
        static int guards;

        /// <summary>
        /// While one is alive, a local dialog is open and Apply replays nothing, so the remote side
        /// cannot answer it.
        /// </summary>
        internal sealed class LocalActionGuard : IDisposable
        {
            bool disposed;

            internal LocalActionGuard()
            {
                guards++;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                guards--;
            }
        }

        internal static void Apply(InputEvent input)
        {
            if (guards > 0 || input == null) return;
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // X and Y are 0..10000 fractions of the shared image, as QueueMouse makes them.
            int x = screen.Left + (int)((long)Math.Max(0, Math.Min(10000, input.X)) * (screen.Width - 1) / 10000);
            int y = screen.Top + (int)((long)Math.Max(0, Math.Min(10000, input.Y)) * (screen.Height - 1) / 10000);
            switch (input.Kind)
            {
                case "left":
                    Click(x, y, LeftDown, LeftUp);
                    break;
                case "right":
                    Click(x, y, RightDown, RightUp);
                    break;
                case "wheel":
                    SetCursorPos(x, y);
                    mouse_event(Wheel, 0, 0, input.Delta, UIntPtr.Zero);
                    break;
                case "key":
                    // Virtual-key codes fit in a byte. Mono's KeyValue keeps the modifier bits, so
                    // only the key code is used. Modifiers go down before the key and come up
                    // after it, in reverse order.
                    int key = input.Key & (int)Keys.KeyCode;
                    if (key <= 0 || key > 0xFE) return;
                    byte[] held = new[] { input.Ctrl ? ControlKey : (byte)0, input.Alt ? AltKey : (byte)0, input.Shift ? ShiftKey : (byte)0 };
                    foreach (byte modifier in held) if (modifier != 0) keybd_event(modifier, 0, 0, UIntPtr.Zero);
                    keybd_event((byte)key, 0, 0, UIntPtr.Zero);
                    keybd_event((byte)key, 0, KeyUp, UIntPtr.Zero);
                    for (int index = held.Length - 1; index >= 0; index--)
                        if (held[index] != 0) keybd_event(held[index], 0, KeyUp, UIntPtr.Zero);
                    break;
            }
        }

        static void Click(int x, int y, uint down, uint up)
        {
            SetCursorPos(x, y);
            mouse_event(down, 0, 0, 0, UIntPtr.Zero);
            mouse_event(up, 0, 0, 0, UIntPtr.Zero);
        }

        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extraInfo);
    }
}
