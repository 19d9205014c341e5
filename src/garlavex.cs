/*
 * Holds the shapes and Windows Forms dialogs for team sub-users and maintenance passwords, PBKDF2
 * hashing of those passwords, checks on an update manifest, a per-user single-instance guard and a
 * self-replacing portable updater. Dialogs report the user's choice through properties that
 * callers read after ShowDialog returns OK. The update runs across three processes: Start copies
 * the package beside the running EXE and launches the copy in apply mode. Apply waits for its
 * parent to exit, checks the hash, swaps the EXE while keeping a backup, then starts the new EXE
 * in finish mode. Finish then deletes the helper copy once the apply process has gone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex
{
    sealed class FilePacket
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public string Data { get; set; }
        public long Size { get; set; }
        public long Offset { get; set; }
        public bool Outgoing { get; set; }
    }

    sealed class TeamMember
    {
        public string Username { get; set; }
        public bool Accepted { get; set; }
        /// <summary>
        /// List boxes show this text, so each row reads as the user name plus a Turkish suffix for
        /// "member" or "invitation pending", depending on Accepted.
        /// </summary>
        public override string ToString()
        {
            return Username + (Accepted ? " · Üye" : " · Davet bekliyor");
        }
    }

    sealed class TeamInfo
    {
        public string Owner { get; set; }
        public string Plan { get; set; }
        public bool Accepted { get; set; }
        /// <summary>
        /// TeamMembersDialog compares Members.Length against this value to show the "n / Capacity"
        /// heading and to decide whether adding another sub-user is allowed.
        /// </summary>
        public int Capacity { get; set; }
        public TeamMember[] Members { get; set; }
    }

    sealed class TeamMembersDialog : Form
    {
        /// <summary>
        /// When the dialog closes with OK, Action is "teamCreate" or "teamRemove". Username is set
        /// for both actions. DisplayName and Password are set only for create, so read them only
        /// after an OK result.
        /// </summary>
        internal string Action { get; private set; }
        internal string Username { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Password { get; private set; }
        readonly ListBox entries = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        internal TeamMembersDialog(TeamInfo team)
        {
            Text = "BT ekibi";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 250);
            // A null member array is treated as empty, so the heading count and the Length checks
            // below do not throw.
            TeamMember[] members = team.Members ?? new TeamMember[0];
            foreach (TeamMember member in members) entries.Items.Add(member);
            Label heading = new Label
            {
                Text = "Alt kullanıcılar · " + members.Length + " / " + team.Capacity,
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(8, 5, 0, 0)
            };
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(5)
            };
            Button close = new Button { Text = "Kapat", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button remove = new Button { Text = "Kaldır", AutoSize = true, Enabled = false };
            Button create = new Button
            {
                Text = "Alt kullanıcı ekle",
                AutoSize = true,
                Enabled = members.Length < team.Capacity
            };
            // Remove stays enabled only while a real TeamMember is selected, so the click handler
            // normally sees a non-null item.
            entries.SelectedIndexChanged += delegate { remove.Enabled = entries.SelectedItem is TeamMember; };
            create.Click += delegate
            {
                using (InputDialog dialog = new InputDialog("Alt kullanıcı oluştur", "E-posta", "", false, 254, true, true, "Oluştur"))
                {
                    // Only an OK from the input dialog records anything. Cancelling leaves this
                    // dialog open with its properties unset.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    Action = "teamCreate";
                    Username = dialog.Value.Trim();
                    DisplayName = dialog.DisplayName.Trim();
                    Password = dialog.Password;
                    // Setting DialogResult on a modal form closes it, and ShowDialog returns OK to
                    // the caller.
                    DialogResult = DialogResult.OK;
                }
            };
            remove.Click += delegate
            {
                TeamMember member = entries.SelectedItem as TeamMember;
                // Button2 (No) is the default, so pressing Enter on the prompt does not remove the
                // member.
                if (member == null ||
                    MessageBox.Show(this, member.Username + " ekipten kaldırılsın mı?", "BT ekibi",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                Action = "teamRemove";
                Username = member.Username;
                DialogResult = DialogResult.OK;
            };
            // The panel flows right to left, so the first control added, close, ends up at the far
            // right.
            actions.Controls.AddRange(new Control[] { close, remove, create });
            // The Fill list is added first, which keeps it at the front of the z-order. The
            // heading and button bar are docked first, and the list takes only the space left
            // over.
            Controls.Add(entries);
            Controls.Add(heading);
            Controls.Add(actions);
            CancelButton = close;
        }
    }

    /// <summary>
    /// Stores a maintenance password as PBKDF2-SHA256 over a random 16-byte salt, yielding a
    /// 32-byte hash. Salt and hash are kept as Base64 so the record can be serialized as text.
    /// </summary>
    sealed class MaintenanceCredential
    {
        /// <summary>
        /// Both Create and Matches use this count. Changing it makes every stored hash stop
        /// matching.
        /// </summary>
        const int Iterations = 600000;
        public long AccountId { get; set; }
        public string Username { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        internal static MaintenanceCredential Create(long accountId, string name, string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(
                password, salt, Iterations, HashAlgorithmName.SHA256))
                return new MaintenanceCredential
                {
                    AccountId = accountId,
                    Username = name,
                    Salt = Convert.ToBase64String(salt),
                    Hash = Convert.ToBase64String(derived.GetBytes(32))
                };
        }
        /// <summary>
        /// Re-derives the hash from the candidate password with the stored salt. A record whose
        /// decoded salt or hash has the wrong length never matches. Base64 that cannot be decoded
        /// throws rather than returning false.
        /// </summary>
        internal bool Matches(string password)
        {
            byte[] salt = Convert.FromBase64String(Salt);
            byte[] stored = Convert.FromBase64String(Hash);
            if (salt.Length != 16 || stored.Length != 32) return false;
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(
                password, salt, Iterations, HashAlgorithmName.SHA256))
            {
                byte[] actual = derived.GetBytes(stored.Length);
                // Every byte's XOR is ORed into one value, so the loop always runs the full 32
                // bytes whatever position the first mismatch is at.
                int difference = 0;
                for (int index = 0; index < stored.Length; index++)
                    difference |= stored[index] ^ actual[index];
                return difference == 0;
            }
        }
        /// <summary>
        /// Lets list boxes show the account name.
        /// </summary>
        public override string ToString() { return Username; }
    }

    /// <summary>
    /// One form serves two modes. With setting true it chooses a new maintenance password (at least
    /// 6 text elements). Otherwise it collects the password for a request, which only needs to be
    /// non-empty.
    /// </summary>
    sealed class MaintenancePasswordDialog : Form
    {
        /// <summary>
        /// Reads the text box directly, so the value is whatever is typed at the moment it is read.
        /// </summary>
        internal string Password { get { return password.Text; } }
        /// <summary>
        /// MaxLength counts UTF-16 characters, not bytes, so the commit handler checks the UTF-8
        /// size separately.
        /// </summary>
        readonly TextBox password = new TextBox
        {
            UseSystemPasswordChar = true,
            MaxLength = 128,
            Dock = DockStyle.Fill
        };
        internal MaintenancePasswordDialog(string caption, string account, bool setting = false)
        {
            Text = caption;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(490, 200);
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(15)
            };
            // Fixed rows hold the account label, the password box, the explanatory note and the
            // feedback line. The last row takes the remaining height for the buttons.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 29F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.Controls.Add(new Label { AutoSize = true, Text = account, AutoEllipsis = true }, 0, 0);
            table.Controls.Add(password, 0, 1);
            table.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = setting
                    ? "Yalnızca bu hesap bakım isteği gönderebilir. Her oturum için onay gerekir. İzni Bakım izinleri listesinden kaldırabilirsiniz."
                    : "Bakım parolası doğru olsa bile bağlantı, cihaz sahibinin oturum onayından sonra açılır."
            }, 0, 2);
            Label feedback = new Label { AutoSize = true, ForeColor = Color.DarkRed };
            table.Controls.Add(feedback, 0, 3);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button commit = new Button { Text = setting ? "Kaydet" : "İstek gönder", AutoSize = true };
            commit.Click += delegate
            {
                // Validation example: 128 'ç' characters fit MaxLength but take 256 UTF-8 bytes,
                // so they are rejected. In setting mode, text elements count user-perceived
                // characters, so a combined emoji counts as one toward the minimum of 6.
                int bytes = Encoding.UTF8.GetByteCount(Password);
                bool valid = setting
                    ? new StringInfo(Password).LengthInTextElements >= 6
                    : bytes != 0;
                if (bytes > 128 || !valid)
                {
                    feedback.Text = bytes > 128
                        ? "Parola en fazla 128 UTF-8 bayt olabilir."
                        : setting ? "En az 6 karakter girin. Karakter türü serbesttir."
                        : "Geçerli bakım parolasını girin.";
                    return;
                }
                // The commit button has no DialogResult of its own. Invalid input therefore shows
                // feedback and keeps the dialog open, and only this line closes it with OK.
                DialogResult = DialogResult.OK;
            };
            buttons.Controls.AddRange(new Control[] { cancel, commit });
            table.Controls.Add(buttons, 0, 4);
            Controls.Add(table);
            CancelButton = cancel;
            AcceptButton = commit;
            ActiveControl = password;
        }
    }

    sealed class MaintenanceGrantsDialog : Form
    {
        /// <summary>
        /// Gives the credential row the user picked. The caller reads it after an OK result from
        /// the revoke button.
        /// </summary>
        internal MaintenanceCredential Selected { get { return list.SelectedItem as MaintenanceCredential; } }
        readonly ListBox list = new ListBox { Dock = DockStyle.Fill };
        internal MaintenanceGrantsDialog(MaintenanceCredential[] rows, bool canRevoke)
        {
            Text = "Bakım parolası izinleri";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 200);
            list.Items.AddRange(rows);
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button close = new Button { Text = "Kapat", DialogResult = DialogResult.Cancel, AutoSize = true };
            actions.Controls.Add(close);
            // The revoke button exists only when revoking is allowed and there is something to
            // revoke. Its DialogResult.OK closes the dialog as soon as it is clicked, and it is
            // enabled only once a row is selected.
            if (canRevoke && rows.Length != 0)
            {
                Button revoke = new Button
                {
                    Text = "İzni kaldır",
                    Enabled = false,
                    DialogResult = DialogResult.OK,
                    AutoSize = true
                };
                list.SelectedIndexChanged += delegate { revoke.Enabled = Selected != null; };
                actions.Controls.Add(revoke);
            }
            Controls.Add(list);
            // With no rows, the list is hidden and a centered message fills the same area instead.
            if (rows.Length == 0)
            {
                list.Visible = false;
                Label empty = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = "Kayıtlı bakım izni yok."
                };
                Controls.Add(empty);
            }
            Controls.Add(actions);
            CancelButton = close;
        }
    }

    sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Builds the download file name from the manifest version, e.g. Version "0.4.12" gives
        /// "EvvaTra 0.4.12.exe".
        /// </summary>
        internal string FileName { get { return "EvvaTra " + Version + ".exe"; } }
        internal bool IsNewerThan(Version installed)
        {
            Version candidate;
            if (!System.Version.TryParse(Version, out candidate) || candidate.Revision != -1 ||
                candidate.Build < 0 || Version != candidate.ToString(3)) return false;
            if (candidate <= new Version(installed.Major, installed.Minor, installed.Build)) return false;
            // 50L << 20 is 52,428,800 bytes (50 MiB). The hash must be exactly 64 hex digits, and
            // \z also rejects a trailing newline.
            return Size > 0 && Size <= 50L << 20 &&
                Sha256 != null && System.Text.RegularExpressions.Regex.IsMatch(
                    Sha256, @"\A[0-9a-fA-F]{64}\z");
        }
    }

    /// <summary>
    /// Lets one instance run per Windows user in the session, using a named mutex keyed by the
    /// user's SID. A newer instance can ask a running older one to exit through a per-version named
    /// event that the older instance polls.
    /// </summary>
    sealed class SingleInstance : IDisposable
    {
        /// <summary>
        /// Instances older than this version are treated as legacy. They are never signalled; Start
        /// only waits for them to close.
        /// </summary>
        static readonly Version FirstSupported = new Version(0, 4, 10, 0);
        readonly string scope;
        readonly Mutex mutex;
        EventWaitHandle exitSignal;
        bool ownsMutex;

        internal SingleInstance()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                scope = @"Local\Quaritia.UzaktanDestek." + identity.User.Value;
            mutex = new Mutex(false, scope);
        }

        /// <summary>
        /// Returns null once this process owns the mutex and no legacy instance remains; otherwise
        /// it returns a Turkish message to show. It first waits 0.5 s, then signals an older
        /// supported instance and waits up to 4.5 s more. Legacy instances are then polled every
        /// 150 ms for up to 2.5 s. An instance of the same or a newer version is never signalled,
        /// so it keeps the mutex and this call fails.
        /// </summary>
        internal string Start(Version version)
        {
            if (!Acquire(500))
            {
                RequestOlderInstanceExit(version);
                if (!Acquire(4500))
                    return "EvvaTra zaten açık. Aktif bağlantıyı korumak için yeni pencere başlatılmadı. " +
                        "Sürüm değiştirmek için tepsiden Çıkış’ı seçin.";
            }
            Stopwatch closing = Stopwatch.StartNew();
            while (HasLegacyInstance())
            {
                if (closing.ElapsedMilliseconds >= 2500)
                    return "Önceki EvvaTra sürümü açık. Sistem tepsisinden Çıkış’ı seçip yeni sürümü tekrar açın.";
                Thread.Sleep(150);
            }
            // The event carries this instance's own version, so a later, newer instance can find
            // it by name. AutoReset means one successful check consumes the request.
            exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName(version));
            return null;
        }

        /// <summary>
        /// Polled without blocking. Each Set of the event is reported once.
        /// </summary>
        internal bool HasExitRequest()
        {
            return exitSignal != null && exitSignal.WaitOne(0);
        }

        bool Acquire(int timeout)
        {
            // An abandoned mutex means the previous owner died without releasing it. The wait
            // still hands ownership to this thread, so it counts as acquired.
            try { ownsMutex = mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { ownsMutex = true; }
            return ownsMutex;
        }

        string SignalName(Version version)
        {
            // version must define all four components, or ToString(4) throws. An example name ends
            // with ".Exit.0.4.12.0".
            return scope + ".Exit." + version.ToString(4);
        }

        void RequestOlderInstanceExit(Version version)
        {
            // Only instances in the range [FirstSupported, own version) are asked to exit. An
            // instance whose event cannot be opened does not count, and the search stops after the
            // first one actually signalled.
            FindInstance(delegate(Version other)
            {
                if (other < FirstSupported || other >= version) return false;
                try
                {
                    using (EventWaitHandle signal = EventWaitHandle.OpenExisting(SignalName(other)))
                        signal.Set();
                    return true;
                }
                catch (WaitHandleCannotBeOpenedException) { return false; }
            });
        }

        static bool HasLegacyInstance()
        {
            return FindInstance(delegate(Version version) { return version < FirstSupported; });
        }

        /// <summary>
        /// Looks at every other process in the same session whose name starts with one of the known
        /// prefixes and whose file product name matches. The predicate receives the four-part file
        /// version. Processes that cannot be inspected, or that exit mid-check, are skipped.
        /// </summary>
        static bool FindInstance(Func<Version, bool> match)
        {
            int current, session;
            using (Process process = Process.GetCurrentProcess())
            {
                current = process.Id;
                session = process.SessionId;
            }
            bool found = false;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    // After a match the loop keeps going instead of breaking, so every Process
                    // object returned by GetProcesses is still disposed.
                    if (found || process.Id == current) continue;
                    try
                    {
                        string name = process.ProcessName;
                        if (!name.StartsWith("EvvaTra", StringComparison.OrdinalIgnoreCase) &&
                            !name.StartsWith("Quaritia Uzaktan Destek", StringComparison.OrdinalIgnoreCase) &&
                            !name.StartsWith("Garlavex Uzaktan Destek", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (process.SessionId != session) continue;
                        FileVersionInfo info = process.MainModule.FileVersionInfo;
                        if (info.ProductName != "EvvaTra" &&
                            info.ProductName != "Quaritia Uzaktan Destek" &&
                            info.ProductName != "Garlavex Uzaktan Destek")
                            continue;
                        Version version = new Version(
                            info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
                        if (match(version)) found = true;
                    }
                    catch (Exception exception)
                    {
                        if (exception is System.ComponentModel.Win32Exception ||
                            exception is IOException ||
                            exception is InvalidOperationException ||
                            exception is UnauthorizedAccessException ||
                            exception is System.Security.SecurityException)
                            continue;
                        throw;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The mutex is released only if it was acquired, since releasing an unowned mutex throws.
        /// This must run on the thread that called Start.
        /// </summary>
        public void Dispose()
        {
            if (exitSignal != null) exitSignal.Dispose();
            if (ownsMutex) mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    static class PortableUpdate
    {
        /// <summary>
        /// These flags are expected in args[0] when the EXE is relaunched as the apply helper or as
        /// the freshly installed target.
        /// </summary>
        internal const string ApplyMode = "--apply-update";
        internal const string FinishMode = "--finish-update";

        /// <summary>
        /// Copies the package beside the running EXE under a GUID-based helper name and starts it
        /// in apply mode. The arguments carry this process's ID, the GUID, the quoted target file
        /// name and the expected hash. File.Copy fails if the helper name already exists.
        /// </summary>
        internal static void Start(string verifiedPackage, string hash, IntPtr owner)
        {
            string target = Application.ExecutablePath;
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.GetDirectoryName(target);
            string helper = HelperPath(folder, id);
            bool copied = false;
            using (Process parent = Process.GetCurrentProcess())
            {
                string arguments = ApplyMode + " " + parent.Id + " " + id +
                    " \"" + Path.GetFileName(target) + "\" " + hash;
                try
                {
                    File.Copy(verifiedPackage, helper);
                    copied = true;
                    SupportForm.MarkInternetDownload(helper);
                    // With shell execute and ErrorDialog, Windows shows its own launch-failure
                    // dialog owned by owner. A null process is also treated as failure.
                    using (Process child = Process.Start(new ProcessStartInfo(helper, arguments) {
                        UseShellExecute = true, ErrorDialog = true,
                        ErrorDialogParentHandle = owner, WorkingDirectory = folder
                    })) { if (child == null) throw new InvalidOperationException(); }
                }
                catch
                {
                    // Only a helper this call created is removed before the exception propagates.
                    if (copied) DeleteTemporary(helper);
                    throw;
                }
            }
        }

        internal static void Apply(string[] args)
        {
            string helper = Application.ExecutablePath;
            string folder = Path.GetDirectoryName(helper);
            int parentId;
            Guid id;
            // args must be exactly: mode, positive parent ID, GUID in "N" form, target name, hash.
            // The running file must be the helper path for that GUID. The target must be a bare
            // file name ending in ".exe", so it can only point into the helper's own folder.
            // Anything else exits without a message.
            if (args.Length != 5 || !int.TryParse(args[1], out parentId) || parentId <= 0 ||
                !Guid.TryParseExact(args[2], "N", out id) || !SamePath(helper, HelperPath(folder, args[2])) ||
                !string.Equals(args[3], Path.GetFileName(args[3]), StringComparison.Ordinal) ||
                !string.Equals(Path.GetExtension(args[3]), ".exe", StringComparison.OrdinalIgnoreCase)) return;
            string target = Path.Combine(folder, args[3]);
            string payload = Path.Combine(folder, ".quaritia-payload-" + args[2] + ".exe");
            string backup = Path.Combine(folder, ".quaritia-backup-" + args[2] + ".exe");
            bool payloadCopied = false, targetChanged = false;
            try
            {
                // The update is refused if the target is the helper itself, or if the parent did
                // not exit in time. It is also refused if the target is not an earlier release of
                // a known product, or if a backup for this GUID already exists.
                if (SamePath(helper, target) || !WaitForPreviousInstance(parentId, target) ||
                    !IsEarlierRelease(target) || File.Exists(backup)) throw new InvalidOperationException();
                // Hashes the helper's own file, which is the new package. BitConverter gives
                // "AB-CD-…", and the dashes are removed before a case-insensitive comparison with
                // args[4].
                using (FileStream input = File.OpenRead(helper))
                using (SHA256 digest = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(digest.ComputeHash(input)).Replace("-", ""), args[4],
                        StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                // File.Replace consumes its source file, so it is given a separate payload copy
                // and the running helper stays in place.
                File.Copy(helper, payload);
                payloadCopied = true;
                SupportForm.MarkInternetDownload(payload);
                // This is set before the swap so the failure message can point to a backup left
                // behind by a failed rollback.
                targetChanged = true;
                ReplaceAndLaunch(payload, target, backup, delegate
                {
                    using (Process parent = Process.GetCurrentProcess())
                    using (Process child = Process.Start(new ProcessStartInfo(target,
                        FinishMode + " " + parent.Id + " " + args[2]) { UseShellExecute = true, WorkingDirectory = folder }))
                        if (child == null || child.WaitForExit(1000)) throw new InvalidOperationException();
                });
            }
            catch (Exception e)
            {
                // Only the expected update failures are reported to the user. Anything else
                // propagates.
                if (!IsUpdateError(e)) throw;
                string message = targetChanged && File.Exists(backup) ?
                    "Önceki sürümün yedeği bu dosyada: " + backup :
                    "Güncelleme tamamlanamadı. Önceki EXE yerinde. EvvaTra’i aynı dosyadan açabilirsiniz.";
                System.ComponentModel.Win32Exception native = e as System.ComponentModel.Win32Exception;
                if (native != null) message += " Windows kodu: " + native.NativeErrorCode;
                MessageBox.Show(message,
                    "EvvaTra güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { if (payloadCopied) DeleteTemporary(payload); }
        }

        /// <summary>
        /// File.Replace moves the payload onto the target and saves the old target as backup. If
        /// the swap or the launch throws, the backup is put back, either over the target or moved
        /// into its place, and the original exception is rethrown. The backup is deleted only after
        /// a successful launch.
        /// </summary>
        internal static void ReplaceAndLaunch(string payload, string target, string backup, Action launch)
        {
            try { File.Replace(payload, target, backup); launch(); }
            catch
            {
                if (File.Exists(backup))
                    if (File.Exists(target)) File.Replace(backup, target, null);
                    else File.Move(backup, target);
                throw;
            }
            DeleteTemporary(backup);
        }

        /// <summary>
        /// Runs in the newly installed EXE. It deletes the helper in the background after the apply
        /// process has exited, making up to 10 attempts 150 ms apart. Malformed arguments make it
        /// do nothing.
        /// </summary>
        internal static void Finish(string[] args)
        {
            int parentId;
            Guid id;
            if (args.Length != 3 || !int.TryParse(args[1], out parentId) || parentId <= 0 ||
                !Guid.TryParseExact(args[2], "N", out id)) return;
            string helper = HelperPath(Path.GetDirectoryName(Application.ExecutablePath), args[2]);
            Task.Run(delegate
            {
                for (int attempt = 0; attempt < 10 && File.Exists(helper); attempt++)
                {
                    if (!WaitForPreviousInstance(parentId, helper)) return;
                    DeleteTemporary(helper);
                    if (File.Exists(helper)) Thread.Sleep(150);
                }
            });
        }

        /// <summary>
        /// Returns true if the process ID no longer exists or the process has exited. It also
        /// returns true if the process runs from path and exits within 15 s. If the ID now belongs
        /// to a different executable it returns false, and &amp;&amp; binds before || in the
        /// expression.
        /// </summary>
        static bool WaitForPreviousInstance(int processId, string path)
        {
            Process process;
            try { process = Process.GetProcessById(processId); }
            catch (ArgumentException) { return true; }
            using (process)
            {
                try
                {
                    return process.HasExited || SamePath(process.MainModule.FileName, path) &&
                        process.WaitForExit(15000);
                }
                catch (InvalidOperationException) { return process.HasExited; }
                catch (System.ComponentModel.Win32Exception)
                {
                    if (process.HasExited) return true;
                    throw;
                }
            }
        }

        /// <summary>
        /// A target that is a reparse point, such as a symbolic link, is refused. Otherwise the
        /// target needs a known product name and an assembly version lower than this assembly's. A
        /// non-.NET file makes GetAssemblyName throw BadImageFormatException, which Apply treats as
        /// an update error.
        /// </summary>
        static bool IsEarlierRelease(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            string product = FileVersionInfo.GetVersionInfo(path).ProductName;
            return (product == "EvvaTra" || product == "Quaritia Uzaktan Destek" ||
                product == "Garlavex Uzaktan Destek") &&
                System.Reflection.AssemblyName.GetAssemblyName(path).Version <
                typeof(PortableUpdate).Assembly.GetName().Version;
        }

        static bool SamePath(string first, string second)
        {
            // This is a plain case-insensitive text comparison with no normalization. "C:\A\x.exe"
            // equals "c:\a\X.EXE", but a relative path never equals its full form.
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        static string HelperPath(string directory, string id)
        {
            // Start, Apply and Finish all rebuild the same name from the shared GUID, which is how
            // each finds the same helper file.
            return Path.Combine(directory, ".quaritia-update-" + id + ".exe");
        }

        static bool IsUpdateError(Exception ex)
        {
            // Lists the failures the updater expects from file, process and permission operations.
            // Every other exception type propagates from Apply and DeleteTemporary.
            return ex is IOException || ex is InvalidDataException || ex is BadImageFormatException ||
                ex is UnauthorizedAccessException || ex is InvalidOperationException ||
                ex is System.ComponentModel.Win32Exception || ex is System.Security.SecurityException;
        }

        static void DeleteTemporary(string path)
        {
            // Deletion is best effort. Expected file errors are ignored, and a file that is
            // already gone does not throw.
            try { File.Delete(path); }
            catch (Exception e)
            {
                if (!IsUpdateError(e)) throw;
            }
        }
    }
}
