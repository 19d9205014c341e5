/*
 * Covers maintenance access between two devices. During a call, the host sets a maintenance
 * password through its dialog. The short first attempt must be refused with red feedback before a
 * valid one is saved. After hanging up, the viewer selects the host in its authorized list and
 * sends requests. A wrong password ends the request before the host is asked. The right one
 * reaches the host's normal approval step. The host then removes the grant from its tray menu, and
 * the viewer sees the change. Request selects the row, arms the password dialog's answer and
 * clicks the request button, in that order.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class MaintenanceTests
    {
        static void Request(Device viewer, Device host, string password)
        {
            viewer.Row("authorized", host.ID).Selected = true;
            // The dialog's first child control holds its only password box.
            Ui.Answer<MaintenancePasswordDialog>(dialog => { dialog.Controls[0].Controls.OfType<TextBox>().Single().Text = password; Ui.Click(dialog, "İstek gönder"); });
            Ui.Click(viewer.Form, "Bakım isteği gönder");
        }

        [Fact]
        public void PasswordSetInACallLetsTheViewerRequestMaintenanceWhichTheHostChecksBeforeAsking()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.SignUp(relay, "destek@example.com", "Destek");
                    viewer.Connect(host);
                    string feedback = null;
                    Ui.Answer<MaintenancePasswordDialog>(dialog => {
                        var box = dialog.Controls[0].Controls.OfType<TextBox>().Single();
                        // The short value must keep the dialog open and show red feedback. The
                        // feedback is read before the valid value is saved.
                        box.Text = "kısa"; Ui.Click(dialog, "Kaydet");
                        feedback = Ui.Control<Label>(dialog, label => label.ForeColor == System.Drawing.Color.DarkRed).Text;
                        box.Text = "bakım-123"; Ui.Click(dialog, "Kaydet");
                    });
                    host.Click("Bakım parolası belirle");
                    Ui.Until(() => host.Notice == "Bakım izni kaydedildi. Her oturum için onay gerekir.", "the password published");
                    Assert.Equal("En az 6 karakter girin. Karakter türü serbesttir.", feedback);
                    Assert.Equal("Bakım parolasını değiştir", Ui.Get<Button>(host.Form, "maintenanceButton").Text);
                    host.Hangup(viewer);
                    // The fourth column shows how the host may be reached. It switches to the
                    // maintenance password once the grant is published.
                    Ui.Until(() => viewer.Row("authorized", host.ID)?.SubItems[3].Text == "Bakım parolası", "the host in Bağlantı listesi");
                    Request(viewer, host, "yanlış-parola");
                    // A wrong password leaves both devices ready, so the host never reaches the
                    // request state.
                    Ui.Until(() => viewer.Status == "Bakım parolası doğrulanamadı." && viewer.State == "ready" && host.State == "ready", "a wrong password ends the request");
                    Request(viewer, host, "bakım-123");
                    Ui.Until(() => host.State == "request", "the host is asked");
                    // Even a verified password still needs the host's approval.
                    Assert.Equal("destek@example.com bakım istiyor. Parola doğrulandı, onayınız gerekiyor.", host.Status);
                    host.Click("Kabul et");
                    Ui.Until(() => viewer.State == "view", "approved as any call");
                    host.Hangup(viewer);
                    Ui.Answer<MaintenanceGrantsDialog>(dialog => {
                        var grants = Ui.Control<ListBox>(dialog, list => true);
                        Assert.Equal("destek@example.com", grants.Items[0].ToString());
                        grants.SelectedIndex = 0; Ui.Click(dialog, "İzni kaldır");
                    });
                    // The grants dialog is opened from the tray menu item and answered by removing
                    // its first grant.
                    Ui.Get<ContextMenuStrip>(host.Form, "trayMenu").Items.Cast<ToolStripItem>().First(item => item.Text == "İzin listesi").PerformClick();
                    // Both the notice and an empty private maintenance dictionary are needed to
                    // show removal.
                    Ui.Until(() => host.Notice == "Bakım izni kaldırıldı." && Ui.Get<System.Collections.IDictionary>(host.Form, "maintenance").Count == 0, "the grant removed");
                    // The viewer learns of the change from the relay, with a 20 second limit.
                    Ui.Until(() => viewer.Row("authorized", host.ID)?.SubItems[3].Text == "Geçici parola", "the change published", 20);
                }
            });
        }
    }
}
