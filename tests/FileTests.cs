/*
 * Sends a file between two connected devices through the clipboard offer path and checks that it
 * arrives byte for byte. It then offers the saved copy back and checks that a cancel from the
 * receiving side ends the transfer on both devices. Offer places the file's URI on the clipboard,
 * confirms the sender's consent dialog and waits until the receiver shows its save button.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class FileTests
    {
        static void Offer(Device from, Device to, string path)
        {
            // The offer reads the file as a file: URI held in the clipboard text.
            System.Windows.Forms.Clipboard.SetText(new Uri(path).AbsoluteUri);
            Ui.Answer<ConsentDialog>(dialog => Ui.Click(dialog, "Evet"));
            from.Click("Panodan dosya");
            Ui.Until(() => Ui.Get<Button>(to.Form, "saveFile").Visible, "the offer");
        }

        [Fact]
        public void CopiedFileArrivesWholeWhereTheOtherSideSavesItAndCancelEndsBoth()
        {
            Ui.Run(() => {
                using (var relay = Ui.Relay())
                using (var host = new Device(relay))
                using (var viewer = new Device(relay)) {
                    viewer.Connect(host);
                    string folder = Path.Combine(Ui.Data, Guid.NewGuid().ToString("N")), source = Path.Combine(folder, "rapor.bin"), target = Path.Combine(folder, "gelen", "kayit.bin");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Seed 3 makes the content repeatable. 60000 bytes is about 58.6 KB, and the
                    // status expects 59 KB, so the size is not truncated.
                    var content = new byte[60000]; new Random(3).NextBytes(content); File.WriteAllBytes(source, content);
                    Offer(viewer, host, source);
                    Assert.Equal("rapor.bin · 59 KB", host.Status);
                    // The receiver must consent before its save dialog is shown.
                    Ui.Answer<ConsentDialog>(dialog => Ui.Click(dialog, "Evet"));
                    Ui.Answer<Form>(dialog => {
                        // The file name box starts with the offered name. Replacing it with a full
                        // path saves the file into the prepared subfolder.
                        Ui.Control<ComboBox>(dialog, box => box.Text == "rapor.bin").Text = target; Ui.Click(dialog, "Save");
                    }, dialog => dialog.Text == "Gelen dosyayı kaydet");
                    host.Click("Dosyayı kaydet");
                    Ui.Until(() => host.Status == "Dosya kaydedildi." && viewer.Status == "Dosya gönderildi.", "the transfer completes");
                    Assert.Equal(content, File.ReadAllBytes(target));
                    // The saved copy goes back the other way, and the viewer, now the receiver,
                    // cancels it.
                    Offer(host, viewer, target);
                    viewer.Click("Dosyayı iptal et");
                    Ui.Until(() => host.Status == "Dosya aktarımı iptal edildi." && viewer.Status == "Dosya aktarımı iptal edildi.", "both cancelled");
                }
            });
        }
    }
}
