using System.Text.RegularExpressions;
using System.Windows.Forms;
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
                    var pattern = new Regex("^[A-Z0-9]{4}-[A-Z0-9]{4}$");
                    Ui.Until(() => pattern.IsMatch(Ui.Get<TextBox>(device.Form, "ownID").Text)
                        && pattern.IsMatch(Ui.Get<TextBox>(device.Form, "ownPassword").Text), "ID and password shown");
                    Assert.Equal("Bağlantıya hazır.", device.Status);
                }
            });
        }
    }
}
