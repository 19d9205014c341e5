/*
 * Test scaffolding shared by the form tests. Ui's static constructor points XDG_DATA_HOME at a
 * fresh temp folder and starts one background STA thread. That thread runs queued work under a
 * WindowsFormsSynchronizationContext. Run queues a test there and blocks until it finishes. Inside
 * a test, Answer arms a timer for a dialog, Click performs a button, and Until pumps messages
 * until a condition holds. Reflection helpers read private fields and call private methods. Device
 * wraps one registered SupportForm with call, account and list helpers. Test parallelization is
 * turned off, so tests run one after another.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Garlavex.Relay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlavex.Tests
{
    /// <summary>
    /// Runs every form test on one UI thread with a WindowsFormsSynchronizationContext, so that
    /// SupportForm's awaits come back to it, and gives the tests their own data folder.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Only the UI thread consumes this queue, and Run is its only producer.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// A new folder on each run keeps saved files such as recent.json apart from earlier runs.
        /// </summary>
        internal static readonly string Data = Path.Combine(Path.GetTempPath(), "evvatra-tests-" + Guid.NewGuid().ToString("N"));

        static Ui()
        {
            // This is set before any form exists, so SupportForm reads the test folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            var thread = new Thread(() => {
                // Await continuations in SupportForm return to this thread through the context.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var item in work.GetConsumingEnumerable()) item();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment for things such as the clipboard and
            // common dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void Run(Action test)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim()) {
                // The exception is caught inside the work item so the UI thread's loop survives a
                // failing test.
                work.Add(() => { try { test(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
                done.Wait();
            }
            // Capture rethrows with the original stack trace instead of a new one from this line.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Pumps messages until the condition holds, or fails after the time limit.</summary>
        internal static void Until(Func<bool> condition, string what, int seconds = 40)
        {
            var limit = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                if (DateTime.UtcNow > limit) throw new TimeoutException("Timed out waiting for: " + what);
                // DoEvents runs pending messages, including Answer's timers and relay
                // continuations. The sleep keeps the loop from spinning.
                Application.DoEvents(); Thread.Sleep(10);
            }
        }

        /// <summary>Answers the next modal dialog that matches, from inside its own message loop.</summary>
        internal static void Answer<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            // A Forms timer ticks on the UI thread even inside a modal dialog's message loop. That
            // is how a dialog opened by a blocking click gets answered.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && (match == null || match(form)));
                if (dialog == null) return;
                // The timer is disposed before answering, so it answers only once even if the
                // answer pumps messages.
                timer.Dispose(); answer(dialog);
            };
            timer.Start();
        }

        internal static T Get<T>(object target, string name)
        {
            // Looks only in the runtime type's own non-public instance fields. A wrong name makes
            // GetField return null, and the call then throws.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        internal static object Call(object target, string name, params object[] args)
        {
            // Static methods are found too, in which case the target is ignored.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(target, args);
        }

        internal static T Control<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls) {
                // The search is depth first and returns the first match in Controls order.
                if (child is T found && match(found)) return found;
                var inner = Control(child, match); if (inner != null) return inner;
            }
            return null;
        }

        internal static void Click(Control parent, string text)
        {
            // Only a visible, enabled button can match. If none does, the call throws.
            Control<Button>(parent, button => button.Text == text && button.Visible && button.Enabled).PerformClick();
        }

        /// <summary>Fills an InputDialog's boxes as a user types them, and presses its accept button.</summary>
        internal static void Fill(InputDialog dialog, string value, string password = null, string name = null)
        {
            Get<TextBox>(dialog, "value").Text = value;
            if (password != null) Get<TextBox>(dialog, "password").Text = password;
            if (name != null) Get<TextBox>(dialog, "displayName").Text = name;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>Answers the e-mail code prompt (the one with that label, if given) with the code the relay stand-in "sent", or a wrong one.</summary>
        internal static void AnswerCode(RelayServer relay, string email, string label = null, bool wrong = false)
        {
            Answer<InputDialog>(dialog => {
                string code = relay.CodeFor(email);
                // The wrong code swaps only the first digit, so it always differs: 123456 becomes
                // 923456, and 912345 becomes 012345.
                Fill(dialog, wrong ? (code[0] == '9' ? "0" : "9") + code.Substring(1) : code);
            }, dialog => ((Button)dialog.AcceptButton).Text == "Doğrula" && (label == null || Control<Label>(dialog, text => text.Text == label) != null));
        }

        internal static RelayServer Relay()
        {
            // Port 0 makes the system pick a free port. The listener is stopped so RelayServer can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return new RelayServer(port);
        }
    }

    /// <summary>One SupportForm as Main builds it, shown and registered with the relay stand-in.</summary>
    sealed class Device : IDisposable
    {
        internal readonly SupportForm Form;
        internal Device(RelayServer relay, string address = null)
        {
            // The form is built against the relay's own address unless another is given.
            Form = new SupportForm(new RelayApi(new[] { address ?? relay.Address }));
            Form.Show();
            // Registration is complete once the form's private current reply is set.
            Ui.Until(() => Reply != null, "registration");
        }
        internal Reply Reply { get { return Ui.Get<Reply>(Form, "current"); } }
        internal string ID { get { return Reply.ID; } }
        internal string Status { get { return Ui.Get<Label>(Form, "status").Text; } }
        /// <summary>
        /// Null before registration, "ready" while no call is open, otherwise the reply's call
        /// state.
        /// </summary>
        internal string State { get { return Reply == null ? null : Reply.CallID == null ? "ready" : Reply.State; } }
        internal void Click(string text) { Ui.Click(Form, text); }

        /// <summary>Calls the other device, and the host accepts with the given button.</summary>
        internal void Connect(Device host, string accept = "Kabul et")
        {
            // The caller copies the host's shown ID and password, as a user would.
            Ui.Get<TextBox>(Form, "remoteID").Text = Ui.Get<TextBox>(host.Form, "ownID").Text;
            Ui.Get<TextBox>(Form, "password").Text = Ui.Get<TextBox>(host.Form, "ownPassword").Text;
            Click("Bağlan");
            Ui.Until(() => host.State == "request", "the host is asked");
            host.Click(accept);
            Ui.Until(() => State == "view" || State == "control", "the call is accepted");
        }

        /// <summary>The row of a device in one of the form's lists ("contacts" or "authorized"), or null.</summary>
        internal ListViewItem Row(string list, string id)
        {
            // Each row's Tag holds its Contact, which is matched by ID.
            return Ui.Get<ListView>(Form, list).Items.Cast<ListViewItem>().FirstOrDefault(row => ((Contact)row.Tag).ID == id);
        }

        internal void Hangup(Device other)
        {
            Click("Kapat");
            Ui.Until(() => State == "ready" && other.State == "ready", "both ready again");
        }

        internal string Notice { get { return Ui.Get<Label>(Form, "accountNotice").Text; } }

        internal void SignUp(RelayServer relay, string email, string name)
        {
            Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, email, "parola123", name), dialog => dialog.Text == "EvvaTra hesabı oluştur");
            Ui.AnswerCode(relay, email);
            Click("Kayıt ol");
            Ui.Until(() => Notice == "E-posta doğrulandı. Hesabınız oluşturuldu.", "signed up");
        }

        internal void SignIn(RelayServer relay, string email, string password = "parola123")
        {
            Ui.Answer<InputDialog>(dialog => Ui.Fill(dialog, email, password), dialog => dialog.Text == "EvvaTra hesabı");
            Ui.AnswerCode(relay, email);
            Click("Giriş yap");
            Ui.Until(() => Notice == "E-posta doğrulandı. Giriş başarılı.", "signed in");
        }

        public void Dispose()
        {
            // ExitApplication is only called while the form is still alive. Dispose follows in
            // both cases.
            if (!Form.IsDisposed) Ui.Call(Form, "ExitApplication");
            Form.Dispose();
        }
    }
}
