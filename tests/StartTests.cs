/*
 * Checks how the program starts and keeps its identity. A fresh window registers with a relay and
 * shows its ID and password. A second SingleInstance is refused until the first is disposed. A
 * session lock ends the call and drops the relay registration until unlock registers anew. With
 * the relay addressed by host name, the ID, the maintenance grant and the login address survive a
 * restart.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Garlavex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedWindowRegistersAndShowsItsIdAndPassword()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var device = new Device(relay)) {
                    // The ID and the password are each shown as two groups of four capital letters
                    // or digits, joined by a dash.
                    var pattern = new Regex("^[A-Z0-9]{4}-[A-Z0-9]{4}$");
                    Ui.Until(() => pattern.IsMatch(Ui.Get<TextBox>(device.Form, "ownID").Text)
                        && pattern.IsMatch(Ui.Get<TextBox>(device.Form, "ownPassword").Text), "ID and password shown");
                    Assert.Equal("Bağlantıya hazır.", device.Status);
                }
            });
        }

        /// <summary>
        /// Starts and disposes a SingleInstance on a thread of its own and blocks until that thread
        /// ends. It returns what Start gave: null when the start is allowed, otherwise a message.
        /// </summary>
        static string StartOnOtherThread(Version version)
        {
            string result = null;
            var thread = new Thread(() => { using (var instance = new SingleInstance()) result = instance.Start(version); });
            thread.Start(); thread.Join();
            return result;
        }

        [Fact]
        public void OnlyOneCopyRunsPerUserUntilTheFirstExits()
        {
            var version = typeof(SupportForm).Assembly.GetName().Version;
            var first = new SingleInstance();
            // The first instance stays open across the refused start. Only after its Dispose does
            // a start on another thread succeed.
            Assert.Null(first.Start(version));
            Assert.StartsWith("EvvaTra zaten açık.", StartOnOtherThread(version));
            first.Dispose();
            Assert.Null(StartOnOtherThread(version));
        }

        [Fact]
        public void LockingTheSessionEndsTheCallAndDropsTheIdentityUntilUnlock()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.Connect(host);
                    string id = host.ID, token = Ui.Get<string>(host.Form, "token");
                    // Invokes the form's SessionSwitched handler directly, with a null sender and
                    // a lock reason.
                    Ui.Call(host.Form, "SessionSwitched", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
                    // Well inside the relay's 30 s silence, after which a registration ends anyway.
                    Ui.Until(() => host.Status == "Windows kilitlendi. Bağlantı kapatıldı." && Ui.Get<TextBox>(host.Form, "ownID").Text == ""
                        && viewer.State == "ready", "the call ends for both", 15);
                    // Sends the old ID and token to the relay's tick action, and the reply must
                    // say the identity is unregistered. The task is polled for completion rather
                    // than blocked on.
                    var tick = new RelayApi(new[] { relay.Address }).Call(new { action = "tick", id, token });
                    Ui.Until(() => tick.IsCompleted, "the relay asked about the old identity");
                    Assert.Equal("unregistered", tick.Result.State);
                    Ui.Call(host.Form, "SessionSwitched", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
                    Ui.Until(() => host.Reply != null && host.Status == "Bağlantıya hazır.", "registered again");
                    // Unlock must give a new token. The displayed password, with its dash removed,
                    // must equal the one the relay returned.
                    Assert.NotEqual(token, Ui.Get<string>(host.Form, "token"));
                    Assert.Equal(host.Reply.Password, Ui.Get<TextBox>(host.Form, "ownPassword").Text.Replace("-", ""));
                }
            });
        }

        [Fact]
        public void AgainstTheRelayByHostNameTheDeviceKeepsItsIdGrantsAndLoginAcrossARestart()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var viewer = new Device(relay)) {
                    // A host name other than localhost is not loopback: the program keeps its files.
                    string address = relay.Address.Replace("127.0.0.1", Dns.GetHostName()), id;
                    // Both hosts use the same address, so the second one acts as a restart of the
                    // first on this machine.
                    using (var host = new Device(relay, address)) {
                        host.SignUp(relay, "sahip@example.com", "Sahip");
                        viewer.SignUp(relay, "destek@example.com", "Destek");
                        viewer.Connect(host);
                        // The handler is registered before the click that opens the dialog. It
                        // types the maintenance password into the dialog's only text box and
                        // saves.
                        Ui.Answer<MaintenancePasswordDialog>(dialog => {
                            dialog.Controls[0].Controls.OfType<TextBox>().Single().Text = "bakım-123"; Ui.Click(dialog, "Kaydet");
                        });
                        host.Click("Bakım parolası belirle");
                        Ui.Until(() => host.Notice == "Bakım izni kaydedildi. Her oturum için onay gerekir.", "the grant saved");
                        host.Hangup(viewer);
                        id = host.ID;
                    }
                    using (var host = new Device(relay, address)) {
                        Assert.Equal(id, host.ID);
                        Ui.Until(() => Ui.Get<Button>(host.Form, "maintenanceManage").Visible, "the grant loaded");
                        string offered = null;
                        // The login dialog is matched by its title and closed without answering.
                        // Only the value it offered up front is checked, and it must be the host's
                        // sign-up address.
                        Ui.Answer<InputDialog>(dialog => { offered = dialog.Value; dialog.Close(); }, dialog => dialog.Text == "EvvaTra hesabı");
                        host.Click("Giriş yap");
                        Assert.Equal("sahip@example.com", offered);
                    }
                }
            });
        }
    }
}
