/*
 * Checks the tray lifecycle. Closing the main window only hides it, and the tray menu opens it
 * again. The menu's exit item disposes the form and ends the device's relay registration.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class TrayTests
    {
        [Fact]
        public void ClosingHidesToTheTrayAcOpensAgainAndExitLogsOut()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var device = new Device(relay)) {
                    // The menu items are collected before the form is closed, and are later
                    // clicked straight from this array.
                    var menu = Ui.Get<ContextMenuStrip>(device.Form, "trayMenu").Items.Cast<ToolStripItem>().ToArray();
                    device.Form.Close();
                    Ui.Until(() => !device.Form.Visible, "hidden to the tray");
                    Assert.False(device.Form.IsDisposed);
                    menu.First(item => item.Text == "Aç").PerformClick();
                    Ui.Until(() => device.Form.Visible, "opened from the tray");
                    string id = device.ID, token = Ui.Get<string>(device.Form, "token");
                    menu.First(item => item.Text == "Çıkış").PerformClick();
                    Ui.Until(() => device.Form.IsDisposed, "the program ends");
                    var api = new RelayApi(new[] { relay.Address });
                    // Polls until a tick with the last ID and token reports unregistered. Each
                    // poll runs the call on the thread pool and waits for its result.
                    Ui.Until(() => System.Threading.Tasks.Task.Run(() => api.Call(new { action = "tick", id, token })).Result.State == "unregistered", "logged out of the relay");
                }
            });
        }
    }
}
