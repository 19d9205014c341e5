/*
 * Checks that a viewer without an account keeps a finished call in its contacts list. The list is
 * saved to recent.json in the test data folder. The test renames the saved row and reconnects from
 * it with the host's password typed in lower case. The host rejects that call. Finally the row is
 * deleted and removed from the file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class RecentTests
    {
        [Fact]
        public void GuestKeepsTheCallInRecentDevicesWhereItIsRenamedReconnectedAndDeleted()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.Connect(host);
                    host.Hangup(viewer);
                    // The local functions look the row up and read the file afresh at each use, so
                    // each check sees the current state.
                    ListViewItem Row() => viewer.Row("contacts", host.ID);
                    string Saved() => File.ReadAllText(Path.Combine(Ui.Data, "Garlavex", "UzaktanDestek", "recent.json"));
                    Ui.Until(() => Row() != null, "the call in Son bağlantılar");
                    // The fourth column must not be empty for a saved call.
                    Assert.NotEqual("", Row().SubItems[3].Text);
                    Row().Selected = true;
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, "Muhasebe"));
                    viewer.Click("İsim ver");
                    Ui.Until(() => Row().Text == "Muhasebe", "renamed");
                    // ID and Name must sit next to each other in the saved JSON.
                    Assert.Contains("\"ID\":\"" + host.ID + "\",\"Name\":\"Muhasebe\"", Saved());
                    Row().Selected = true;
                    // The password is typed in lower case. The request still reaching the host
                    // shows it is accepted that way.
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, Ui.Get<TextBox>(host.Form, "ownPassword").Text.ToLowerInvariant()), dialog => dialog.Text == "Cihaza bağlan");
                    Ui.Get<Button>(viewer.Form, "connectSaved").PerformClick();
                    Ui.Until(() => host.State == "request", "connected from the list");
                    host.Click("Reddet");
                    // A rejected call must leave the saved row in place.
                    Ui.Until(() => viewer.State == "ready" && Row() != null, "rejected");
                    Row().Selected = true;
                    Ui.Answer<Form>(box => box.DialogResult = DialogResult.Yes, box => box.Text == "Cihazı sil");
                    viewer.Click("Sil");
                    Ui.Until(() => Row() == null, "deleted");
                    Assert.DoesNotContain(host.ID, Saved());
                }
            });
        }
    }
}
