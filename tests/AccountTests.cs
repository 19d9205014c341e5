/*
 * Drives account flows end to end through real SupportForm windows that talk to a relay server on
 * a loopback port. Each test runs inside Ui.Run on the shared UI thread. Every dialog answer is
 * armed with Ui.Answer before the click that opens the dialog, because the click shows it modally
 * and only the answer's timer can close it. Results are awaited with Ui.Until, which pumps
 * messages so relay replies reach the form. The three scenarios cover sign-up with a retried code
 * and sign-out, contacts kept in an account, and a team plan shared with sub-users.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SignUpAsksAgainAfterAWrongCodeThenSignOutAndSignInAgain()
        {
            // Ui.Run catches any assertion failure on the UI thread and rethrows it here with its
            // original stack.
            Ui.Run(() => {
                // The nested using blocks dispose the devices before the relay, so each form exits
                // while the relay still answers.
                using (var relay = Ui.Relay())
                using (var device = new Device(relay)) {
                    const string email = "ayse@example.com";
                    // The title match stops this answer from taking the code prompts, which are
                    // InputDialogs as well.
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, email, "parola123", "Ayşe"), dialog => dialog.Text == "EvvaTra hesabı oluştur");
                    // Both code answers are armed together. This one only matches the first
                    // prompt's label and sends a wrong code. The next one only matches the retry
                    // label and sends the right code, which proves the form asks again instead of
                    // giving up.
                    Ui.AnswerCode(relay, email, "E-postanıza gelen 6 haneli kod", true);
                    Ui.AnswerCode(relay, email, "Kod eşleşmedi. 6 haneli kodu tekrar girin.");
                    device.Click("Kayıt ol");
                    Ui.Until(() => device.Notice == "E-posta doğrulandı. Hesabınız oluşturuldu.", "signed up");
                    Assert.Equal("Hesap açık · Ayşe", Ui.Get<Label>(device.Form, "accountState").Text);
                    device.Click("Çıkış yap");
                    Ui.Until(() => device.Notice == "Hesaptan çıkıldı.", "signed out");
                    Assert.Equal("Misafir", Ui.Get<Label>(device.Form, "accountState").Text);
                    // The sign-in dialog's opening value is captured and asserted after the click,
                    // which shows the form offers the e-mail it last used.
                    string offered = null;
                    Ui.Answer<InputDialog>(dialog => { offered = dialog.Value; Ui.Fill(dialog, email, "yanlış"); }, dialog => dialog.Text == "EvvaTra hesabı");
                    device.Click("Giriş yap");
                    // A refused sign-in is recognised by the notice label turning dark red, not by
                    // its wording.
                    Ui.Until(() => Ui.Get<Label>(device.Form, "accountNotice").ForeColor == System.Drawing.Color.DarkRed, "wrong password refused");
                    Assert.Equal(email, offered);
                    // The refusal is shown both in the account notice and in the status label.
                    Assert.Equal(device.Notice, device.Status);
                    // SignIn arms its own answers with the default password, the one sign-up set
                    // above.
                    device.SignIn(relay, email);
                    Assert.Equal("Hesap açık · Ayşe", Ui.Get<Label>(device.Form, "accountState").Text);
                }
            });
        }

        [Fact]
        public void CallSavesThePeerToTheAccountWhereItIsRenamedAndDeleted()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    // The viewer has an account before the call, so the saved peer is expected in
                    // the account's contacts list.
                    viewer.SignUp(relay, "ali@example.com", "Ali");
                    viewer.Connect(host);
                    // Hangup waits until both devices report ready again.
                    host.Hangup(viewer);
                    // The row appears some time after the call ends, so it is waited for rather
                    // than read at once.
                    Ui.Until(() => viewer.Row("contacts", host.ID) != null, "the peer in the account's list");
                    // The third column shows presence. The host is still running, so it is listed
                    // as online.
                    Assert.Equal("● Çevrimiçi", viewer.Row("contacts", host.ID).SubItems[2].Text);
                    // Rename and delete both act on the selected row, so the row is selected again
                    // before each button.
                    viewer.Row("contacts", host.ID).Selected = true;
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, "Sunucu odası"));
                    viewer.Click("İsim ver");
                    Ui.Until(() => viewer.Row("contacts", host.ID).Text == "Sunucu odası", "renamed through the relay");
                    viewer.Row("contacts", host.ID).Selected = true;
                    // The confirmation is a plain Form matched by its title. Setting DialogResult
                    // to Yes closes it as a confirmation.
                    Ui.Answer<Form>(box => box.DialogResult = DialogResult.Yes, box => box.Text == "Cihazı sil");
                    viewer.Click("Sil");
                    Ui.Until(() => viewer.Row("contacts", host.ID) == null, "deleted through the relay");
                }
            });
        }

        [Fact]
        public void TeamStaysHiddenUntilBillingGivesAPlanThenASubUserJoinsSeesTheListsAndLeaves()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var owner = new Device(relay))
                using (var member = new Device(relay)) {
                    owner.SignUp(relay, "sahip@example.com", "Sahip");
                    owner.Connect(member);
                    owner.Hangup(member);
                    var team = Ui.Get<Button>(owner.Form, "teamButton");
                    Ui.Until(() => owner.Row("contacts", member.ID) != null, "the owner's list");
                    // Without a plan the team button stays hidden even though the owner is signed
                    // in.
                    Assert.False(team.Visible);
                    // The form learns of the plan from the relay asynchronously. This wait allows
                    // 20 seconds instead of the default 40.
                    relay.SetPlan("sahip@example.com", "pro1", 2);
                    Ui.Until(() => team.Visible && team.Text == "Alt kullanıcı ekle", "the plan", 20);
                    Assert.Equal("Paket: Pro 1", Ui.Get<Label>(owner.Form, "packageBadge").Text);
                    // Two answers are chained here: the team dialog opens first, and its add
                    // button opens the input dialog for the new sub-user.
                    Ui.Answer<TeamMembersDialog>(dialog => Ui.Click(dialog, "Alt kullanıcı ekle"));
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, "uye@example.com", "parola123", "Üye"), dialog => dialog.Text == "Alt kullanıcı oluştur");
                    team.PerformClick();
                    Ui.Until(() => owner.Notice == "Alt kullanıcı oluşturuldu ve ekibe eklendi.", "sub-user created");
                    // The member device signs in as the sub-user, and SignIn's default password
                    // matches the one given at creation.
                    member.SignIn(relay, "uye@example.com");
                    var invite = Ui.Get<Button>(member.Form, "teamButton");
                    // For a signed-in sub-user, the same button turns into the team invitation.
                    Ui.Until(() => invite.Visible && invite.Text == "Ekip daveti", "the invitation");
                    Ui.Answer<Form>(box => box.DialogResult = DialogResult.Yes, box => box.Text == "Ekip daveti");
                    invite.PerformClick();
                    // After joining, the member sees the team's lists, which include its own
                    // device.
                    Ui.Until(() => invite.Text == "BT ekibim" && member.Row("contacts", member.ID) != null, "the team's lists");
                    Ui.Answer<Form>(box => box.DialogResult = DialogResult.Yes, box => box.Text == "BT ekibinden ayrıl");
                    invite.PerformClick();
                    Ui.Until(() => !invite.Visible && member.Row("contacts", member.ID) == null, "left the team");
                    Ui.Answer<TeamMembersDialog>(dialog => Ui.Click(dialog, "Alt kullanıcı ekle"));
                    Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, "iki@example.com", "parola123", "İki"), dialog => dialog.Text == "Alt kullanıcı oluştur");
                    team.PerformClick();
                    // Only the second sub-user is listed, because the first one left the team.
                    Ui.Until(() => Ui.Get<TeamInfo>(owner.Form, "team").Members.Select(user => user.Username).SequenceEqual(new[] { "iki@example.com" }), "a second sub-user");
                    // The only member is selected and removed. The confirmation that follows is
                    // matched by title while excluding TeamMembersDialog, so the open team dialog
                    // is not taken for it.
                    Ui.Answer<TeamMembersDialog>(dialog => { Ui.Control<ListBox>(dialog, list => true).SelectedIndex = 0; Ui.Click(dialog, "Kaldır"); });
                    Ui.Answer<Form>(box => box.DialogResult = DialogResult.Yes, box => box.Text == "BT ekibi" && !(box is TeamMembersDialog));
                    team.PerformClick();
                    Ui.Until(() => Ui.Get<TeamInfo>(owner.Form, "team").Members.Length == 0, "the sub-user removed");
                }
            });
        }
    }
}
