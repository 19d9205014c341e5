/*
 * Drives the program's forms through the Ui helper to check screen sharing from start to finish. A
 * viewer and a host Device share one relay: connecting shows the host's full primary screen on the
 * viewer, and a hangup clears it. Connect input is checked and the host can reject a request.
 * TileCapture is checked against a noisy window for tile count, tile size, a smaller retry and
 * delivery.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void ViewerSeesTheHostScreenAndEitherSideCloses()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.Connect(host);
                    Assert.Equal("view", host.State);
                    var screen = Ui.Get<RemoteScreen>(viewer.Form, "screen");
                    var bounds = Screen.PrimaryScreen.Bounds;
                    // Frames arrive asynchronously, so this polls instead of asserting. Only an
                    // image of exactly the primary screen's size passes.
                    Ui.Until(() => screen.Image != null && screen.Image.Size == bounds.Size, "the host's screen on the viewer");
                    host.Hangup(viewer);
                    // This is checked right after Hangup returns, with no wait, so the viewer must
                    // already have dropped the image.
                    Assert.Null(screen.Image);
                }
            });
        }

        [Fact]
        public void MalformedIdIsRefusedAndHostCanRejectTheRequest()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    // A three-character ID fails the eight-letters-or-digits rule before anything
                    // is sent. The password is given in the dashed form the host displays.
                    Ui.Get<TextBox>(viewer.Form, "remoteID").Text = "ABC";
                    Ui.Get<TextBox>(viewer.Form, "password").Text = "ABCD-1234";
                    viewer.Click("Bağlan");
                    Assert.Equal("Karşı ID ve parola sekiz harf veya rakam olmalı.", viewer.Status);
                    Ui.Get<TextBox>(viewer.Form, "remoteID").Text = host.ID;
                    viewer.Click("Bağlan");
                    // The ID is now well formed but the password is not the host's. The viewer
                    // must come back to ready with a status other than the sending text, and its
                    // reply must carry no call ID.
                    Ui.Until(() => viewer.State == "ready" && viewer.Status != "Bağlantı isteği gönderiliyor…", "wrong password refused");
                    Assert.Null(viewer.Reply.CallID);
                    // Copying the host's displayed password is the first attempt that reaches the
                    // host. The host then waits in the request state until it is answered.
                    Ui.Get<TextBox>(viewer.Form, "password").Text = Ui.Get<TextBox>(host.Form, "ownPassword").Text;
                    viewer.Click("Bağlan");
                    Ui.Until(() => host.State == "request", "the host is asked");
                    host.Click("Reddet");
                    Ui.Until(() => viewer.State == "ready" && host.State == "ready", "rejected");
                }
            });
        }

        /// <summary>Paints noise on the screen, so that every tile differs and a lower quality is smaller.</summary>
        static Form Noise()
        {
            // The fixed seed gives the same noise on every run. The form is borderless, topmost
            // and placed at the screen's top-left corner, so no other window covers it.
            var random = new Random(7);
            var image = new Bitmap(600, 400);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++) image.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            var form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = image.Size, FormBorderStyle = FormBorderStyle.None, TopMost = true };
            form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image });
            form.Show();
            // Waits a fixed second through Ui.Until so the form can paint before the first
            // capture.
            var until = DateTime.UtcNow.AddSeconds(1);
            Ui.Until(() => DateTime.UtcNow > until, "painted");
            return form;
        }

        [Fact]
        public void CaptureSendsOnlyChangedTilesAndRetriesSmaller()
        {
            Ui.Run(() => {
                using (Noise()) {
                    var capture = new TileCapture();
                    var first = capture.Capture();
                    var bounds = Screen.PrimaryScreen.Bounds;
                    Assert.Equal(bounds.Size, new Size(first.Width, first.Height));
                    // Tiles are 256 pixels on a side and the edge tiles are partial. A 1920 by
                    // 1080 screen gives 8 by 5, which is 40 tiles. Each tile must hold between 1
                    // and 48000 bytes.
                    Assert.Equal((bounds.Width + 255) / 256 * ((bounds.Height + 255) / 256), first.Tiles.Length);
                    Assert.All(first.Tiles, tile => Assert.InRange(tile.Data.Length, 1, 48000));
                    // After RetrySmaller, the next capture returns the same tiles at the same
                    // positions with a smaller total. Once Delivered marks them as sent, an
                    // unchanged screen yields no tiles.
                    capture.RetrySmaller(first);
                    var again = capture.Capture();
                    Assert.Equal(first.Tiles.Select(tile => new Point(tile.X, tile.Y)), again.Tiles.Select(tile => new Point(tile.X, tile.Y)));
                    Assert.True(again.Tiles.Sum(tile => tile.Data.Length) < first.Tiles.Sum(tile => tile.Data.Length));
                    capture.Delivered(again);
                    Assert.Empty(capture.Capture().Tiles);
                }
            });
        }
    }
}
