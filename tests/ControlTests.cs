/*
 * Checks that a viewer's clicks and keys are replayed on the host as native input calls, by
 * capturing the text the replay layer prints to standard output. Replayed points file descriptor 1
 * at a temporary file for the length of an action. It hands the action a reader for the text
 * written so far, then restores the descriptor. One test goes through a full control session; the
 * other calls Desktop.Apply directly to show that a LocalActionGuard suppresses replay.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// These libc calls redirect descriptor 1 itself rather than Console.Out, so anything this
        /// process writes to standard output lands in the file.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int from, int to);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>
        /// The user32 stand-in prints each replayed call on standard output: this sends that to a
        /// file while the action runs, and reads it.
        /// </summary>
        static string Replayed(Action<Func<string>> action)
        {
            string path = Path.GetTempFileName();
            // saved keeps a duplicate of the real standard output so it can be put back
            // afterwards.
            int file = open(path, 1 | 0x200, 0), saved = dup(1);
            // Once descriptor 1 refers to the file, the separate file descriptor is no longer
            // needed.
            dup2(file, 1); close(file);
            try { action(() => File.ReadAllText(path)); }
            finally { dup2(saved, 1); close(saved); }
            // The file is read again after restoring, so the returned text covers everything
            // written during the action.
            return File.ReadAllText(path);
        }

        [Fact]
        public void GrantedControlReplaysTheViewersClicksAndKeysOnTheHost()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.Connect(host);
                    host.Click("Kontrolü aç");
                    var screen = Ui.Get<RemoteScreen>(viewer.Form, "screen");
                    // Control mode and a received frame are both needed before a click can be
                    // mapped onto the screen image.
                    Ui.Until(() => viewer.State == "control" && screen.Image != null, "control granted");
                    var bounds = Screen.PrimaryScreen.Bounds;
                    string output = Replayed(read => {
                        var area = screen.ImageArea;
                        Ui.Call(screen, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, area.Right - 1, area.Bottom - 1, 0));
                        Ui.Until(() => read().Contains("mouse_event(0x0010"), "the right click on the host");
                        Ui.Call(screen, "OnKeyDown", new KeyEventArgs(Keys.C | Keys.Control));
                        Ui.Until(() => read().Contains("keybd_event(0x11, 0, 0x2"), "the key on the host");
                    });
                    // The cursor must be placed on the line directly before the button event.
                    Assert.Contains("SetCursorPos(" + (bounds.Right - 1) + ", " + (bounds.Bottom - 1) + ")\nmouse_event(0x0008", output);
                    // The three keyboard lines must be consecutive and in exactly this order.
                    Assert.Contains("keybd_event(0x11, 0, 0x0, 0)\nkeybd_event(0x43, 0, 0x0, 0)\nkeybd_event(0x43, 0, 0x2, 0)", output);
                    host.Click("Kontrolü kapat");
                    Ui.Until(() => viewer.State == "view", "control taken back");
                }
            });
        }

        [Fact]
        public void NothingIsReplayedWhileALocalDialogIsOpen()
        {
            var click = new InputEvent { Kind = "left", X = 0, Y = 0 };
            string output = Replayed(read => {
                // Inside the guard the click must produce no output at all.
                using (new Desktop.LocalActionGuard()) Desktop.Apply(click);
                Assert.Equal("", read());
                // After the guard is disposed, the same click is replayed.
                Desktop.Apply(click);
            });
            Assert.StartsWith("SetCursorPos(", output);
        }
    }
}
