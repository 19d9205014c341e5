/*
 * Runs a remote support client window that registers with a relay server and then polls it on a
 * timer, sending call state, screen tiles, viewer input and file chunks in one request per round.
 * Call actions set pending to a Command and start Poll, whose reply flows through Apply and Render
 * into every control. All async work shares the token, the current reply and the generation
 * counter, and ClearIdentity bumps generation so results of older awaits are dropped. The form
 * also handles account sign-in, contact lists, stored maintenance passwords and a hash-checked
 * self-update, and Main starts it as a single instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex
{
    /// <summary>
    /// The form keeps running in the tray after the user closes it. Only ExitApplication or a close
    /// that the user did not start really ends it, and the FormClosing handler then clears the
    /// identity held with the server.
    /// </summary>
    internal sealed class SupportForm : Form
    {
        /// <summary>
        /// Upper bound for a shared file: 10 * 1024 * 1024 = 10,485,760 bytes. It is checked once
        /// against FileInfo and again after the stream is opened.
        /// </summary>
        const int MaxFileBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Each outgoing tick carries at most one chunk of this size (24,576 bytes) before base64
        /// encoding. The receiving side rejects any decoded chunk larger than this.
        /// </summary>
        const int FileChunkBytes = 24 * 1024;
        /// <summary>
        /// Prefix for both the latest.json manifest and the package file that InstallUpdate
        /// requests by name.
        /// </summary>
        const string UpdateRoot = "https://downloads.example/app-download/";
        readonly RelayApi api;
        readonly TextBox ownID = new TextBox { Width = 85, ReadOnly = true, TabStop = false };
        readonly TextBox ownPassword = new TextBox { Width = 85, ReadOnly = true, TabStop = false };
        readonly TextBox remoteID = new TextBox { Width = 92, MaxLength = 24, CharacterCasing = CharacterCasing.Upper };
        readonly TextBox password = new TextBox { Width = 92, MaxLength = 24, CharacterCasing = CharacterCasing.Upper, UseSystemPasswordChar = true };
        readonly Button join = ButtonFor("Bağlan");
        readonly Button allow = ButtonFor("Kabul et");
        readonly Button full = ButtonFor("Tam yetkiyle kabul et");
        readonly Button control = ButtonFor("Kontrolü aç");
        readonly Button stop = ButtonFor("Kapat");
        readonly Label status = new Label { AutoSize = true, Margin = new Padding(7, 8, 0, 0) };
        readonly ToolTip tooltip = new ToolTip();
        readonly RemoteScreen screen = new RemoteScreen { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(25, 33, 43), TabStop = true };
        /// <summary>
        /// Drives polling. Render sets it to 100 ms during an active call and 300 ms otherwise.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        /// <summary>
        /// Viewer input waiting for the next tick. Enqueue caps it at 32 events, and Poll sends and
        /// clears it as one batch.
        /// </summary>
        readonly List<InputEvent> events = new List<InputEvent>();
        FlowLayoutPanel remoteFields;
        Panel credentialDivider;
        NotifyIcon trayIcon;
        ContextMenuStrip trayMenu;
        /// <summary>
        /// Last reply from the server. It is null before registration and after ClearIdentity, and
        /// InCall, Incoming and most UI rules read from it.
        /// </summary>
        Reply current;
        /// <summary>
        /// At most one user action waits for the server at a time. Poll sends it instead of a plain
        /// tick and clears it only if pending still holds that same object when the reply arrives.
        /// </summary>
        Command pending;
        /// <summary>
        /// Session token from registration. Null means the next Poll registers again instead of
        /// ticking.
        /// </summary>
        string token;
        /// <summary>
        /// Reentrancy guard for Poll. The timer, KickPoll and button handlers can all call Poll
        /// while an earlier request is still awaited.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set while Windows is locked. Poll does nothing until the unlock event clears it.
        /// </summary>
        bool locked;
        bool closing;
        bool flash;
        /// <summary>
        /// Host side: set only after the server confirms a view or control accept, so capture does
        /// not start on a local click alone.
        /// </summary>
        bool captureAllowed;
        /// <summary>
        /// Host side: remote input is applied only while this is set and the reply state is
        /// control.
        /// </summary>
        bool inputAllowed;
        /// <summary>
        /// Records that Apply maximized the window for viewing, so RestoreWindow undoes only that
        /// change.
        /// </summary>
        bool restoreWindow;
        bool exitRequested;
        SingleInstance instance;
        /// <summary>
        /// Viewer side: sequence of the last painted frame, sent back as ack on the next request.
        /// It is reset to 0 when a call ends or the identity is cleared.
        /// </summary>
        long sequence;
        /// <summary>
        /// Incremented by ClearIdentity. Async work captures it before awaiting and throws its
        /// result away if it changed meanwhile.
        /// </summary>
        int generation;
        /// <summary>
        /// Earliest time a plain tick may run; pending actions bypass it. The error paths move it 3
        /// s or 4 s ahead as a back-off.
        /// </summary>
        DateTime nextPoll;
        /// <summary>
        /// Replaced whenever a call ends or the identity clears. Poll keeps the instance it used
        /// and ignores that capture's outcome if this field has changed since.
        /// </summary>
        TileCapture tileCapture = new TileCapture();
        /// <summary>
        /// Set while a screen retry message is shown, so repeated failures don't re-render. A
        /// delivered frame clears it.
        /// </summary>
        bool screenRetry;
        readonly List<Contact> recent = new List<Contact>();
        Contact[] accountContacts = new Contact[0];
        Contact[] authorizedContacts = new Contact[0];
        readonly ListView contacts = ContactList();
        readonly ListView authorized = ContactList();
        ListView activeList;
        /// <summary>
        /// True while FillList rebuilds the lists, so PickList ignores the selection events raised
        /// during the rebuild.
        /// </summary>
        bool populating;
        readonly Button rename = ButtonFor("İsim ver");
        readonly Button connectSaved = ButtonFor("Bağlan");
        readonly Button deleteSaved = ButtonFor("Sil");
        readonly Button login = ButtonFor("Giriş yap");
        readonly Button signup = ButtonFor("Kayıt ol");
        readonly Button signout = ButtonFor("Çıkış yap");
        readonly Label accountName = LabelFor("");
        readonly Label accountState = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        readonly Label accountNotice = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft };
        readonly Label packageBadge = LabelFor("");
        readonly Button teamButton = ButtonFor("Alt kullanıcı ekle");
        TeamInfo team;
        readonly Label homeEmpty = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.FromArgb(83, 99, 116) };
        readonly Label authorizedEmpty = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.FromArgb(83, 99, 116) };
        TableLayoutPanel home;
        string deviceKey;
        string accountUsername = "";
        string previousSavedCall;
        string lastLogin;
        /// <summary>
        /// Set while a local dialog is open during a call. Poll then stops capturing, sending
        /// frames and applying remote input until the old value is restored.
        /// </summary>
        bool pauseRemoteInput;
        bool refreshing;
        /// <summary>
        /// Earliest time the signed-in contact lists are fetched again. RefreshContacts pushes it 6
        /// s ahead, and UpdateAccount resets it so the next fetch runs at once.
        /// </summary>
        DateTime refreshAfter;
        readonly Button pasteFile = ButtonFor("Panodan dosya");
        readonly Button saveFile = ButtonFor("Dosyayı kaydet");
        readonly Button cancelFile = ButtonFor("Dosyayı iptal et");
        /// <summary>
        /// Last file state reported by the server, which owns the transfer's ID, state, offset and
        /// size.
        /// </summary>
        FilePacket transfer;
        FileStream sending;
        FileStream receiving;
        /// <summary>
        /// Offset of the chunk held in stagedChunk, or -1 when none is held. A resend after a lost
        /// reply reuses the same bytes without reading the file again.
        /// </summary>
        long stagedOffset = -1;
        string downloadPath;
        /// <summary>
        /// Hidden .part file next to the chosen target. It is moved into place only when the
        /// transfer completes; otherwise EndFileStreams deletes it.
        /// </summary>
        string temporaryDownload;
        string stagedChunk;
        /// <summary>
        /// Whether the target existed when it was chosen, which selects File.Replace over File.Move
        /// at completion.
        /// </summary>
        bool overwriteDownload;
        string transferMessage;
        /// <summary>
        /// A transfer message shows in the status line for 5 s; after that RenderFiles ignores it.
        /// </summary>
        DateTime transferMessageUntil;
        /// <summary>
        /// Per-user folder for the device key, recent list, last login, maintenance credentials and
        /// downloaded updates.
        /// </summary>
        static readonly string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Garlavex", "UzaktanDestek");
        readonly Button maintenanceButton = ButtonFor("Bakım parolası belirle");
        readonly Button maintenanceConnect = ButtonFor("Bakım parolasıyla bağlan");
        readonly Button maintenanceManage = ButtonFor("Bakım izinleri");
        /// <summary>
        /// Maintenance credentials keyed by the peer's account ID, at most 32. SaveMaintenance
        /// stores them encrypted.
        /// </summary>
        readonly Dictionary<long, MaintenanceCredential> maintenance = new Dictionary<long, MaintenanceCredential>();
        /// <summary>
        /// Created lazily, and only once at least one credential exists. Its public half is sent at
        /// registration and on publish, and its private half checks incoming proofs.
        /// </summary>
        RSACng maintenanceRSA;
        readonly Version installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
        readonly Button updateButton = ButtonFor("Güncelle");
        readonly Button showUpdateFile = ButtonFor("Dosyayı göster");
        readonly Label updateStatus = LabelFor("");
        string verifiedUpdatePath;
        /// <summary>
        /// Set by CheckForUpdate when the manifest is newer than installedVersion. It makes the
        /// update button visible.
        /// </summary>
        UpdateManifest availableUpdate;
        /// <summary>
        /// Next time CheckForUpdate may reach the server: 5 min after a failed check, 1 h after a
        /// successful one.
        /// </summary>
        DateTime nextUpdateCheck;
        bool updating;

        internal SupportForm(RelayApi api)
        {
            this.api = api;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "EvvaTra";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(1050, 630);
            MinimumSize = new Size(740, 390);
            var credentials = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(7, 3, 3, 2), BackColor = Color.FromArgb(241, 245, 249) };
            var hostCredentials = CredentialGroup(Color.FromArgb(220, 237, 250), LabelFor("ID’m"), ownID, LabelFor("Parolam"), ownPassword);
            credentialDivider = new Panel { Width = 1, Height = 25, Margin = new Padding(4, 3, 4, 2), BackColor = Color.FromArgb(142, 163, 180) };
            remoteFields = CredentialGroup(Color.FromArgb(223, 242, 233), LabelFor("Karşı ID"), remoteID, LabelFor("Karşı parola"), password, join);
            full.UseVisualStyleBackColor = false;
            // Every control in the top bar is created here in its visual order. Render only
            // toggles visibility and enablement.
            credentials.Controls.AddRange(new Control[] { hostCredentials, credentialDivider, remoteFields, allow, full, control, stop, login, signup, accountName, signout, maintenanceButton, pasteFile, saveFile, cancelFile, status });
            var viewport = new Panel { Dock = DockStyle.Fill };
            InitializeHome();
            InitializeMaintenance();
            InitializeFiles();
            // home and screen share the same viewport, and RenderHome shows exactly one of them
            // depending on whether a call is connected.
            viewport.Controls.Add(home);
            viewport.Controls.Add(screen);
            // The Fill viewport is added before the docked bars because WinForms docks the
            // last-added control first. This way the viewport gets whatever space the bottom and
            // top bars leave.
            Controls.Add(viewport);
            Controls.Add(CreateVersionBar());
            Controls.Add(credentials);
            tooltip.SetToolTip(allow, "Karşı taraf ekranınızı görür.");
            tooltip.SetToolTip(full, "Karşı taraf ekranınızı görür ve fare ile klavyenizi kullanabilir.");
            join.Click += (s, e) => Invite();
            remoteID.KeyDown += JoinOnEnter;
            password.KeyDown += JoinOnEnter;
            // Leaving a field reformats a valid eight-character entry as XXXX-XXXX. Invite strips
            // the dash again.
            remoteID.Leave += (s, e) => remoteID.Text = FormatPairing(remoteID.Text);
            password.Leave += (s, e) => password.Text = FormatPairing(password.Text);
            allow.Click += (s, e) => QueueAction("acceptView");
            full.Click += (s, e) => QueueAction("acceptFull");
            // The control button toggles: it sends revoke while the state is control, and grant
            // otherwise.
            control.Click += (s, e) => QueueAction(current.State == "control" ? "revoke" : "grant");
            stop.Click += (s, e) => QueueAction("close");
            // A click focuses the screen so later key presses reach its KeyDown handler. Only the
            // left and right buttons are forwarded.
            screen.MouseClick += (s, e) => { screen.Focus(); if (e.Button == MouseButtons.Left) QueueMouse(e, "left"); if (e.Button == MouseButtons.Right) QueueMouse(e, "right"); };
            screen.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) QueueMouse(e, "left"); };
            screen.MouseWheel += (s, e) => QueueMouse(e, "wheel");
            // Marking keys as input keys stops the form from using arrows and Tab to move focus
            // while control is possible.
            screen.PreviewKeyDown += (s, e) => { if (CanSendInput()) e.IsInputKey = true; };
            screen.KeyDown += (s, e) => {
                if (!CanSendInput()) return;
                // Bare modifier presses are not sent. Their state travels in the Ctrl, Alt and
                // Shift flags of the next real key.
                if (e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.Menu)
                    Enqueue(new InputEvent { Kind = "key", Key = e.KeyValue, Ctrl = e.Control, Alt = e.Alt, Shift = e.Shift });
                // Handled keys are suppressed so they don't also act on the local window.
                e.Handled = true; e.SuppressKeyPress = true;
            };
            // Each tick runs the poll, the contact refresh and the update check in turn. Each has
            // its own guard, so a tick that overlaps an unfinished one returns early.
            timer.Tick += async (s, e) => {
                // When instance reports an exit request, the app exits only if nothing is in
                // progress: no call, pending action, update or open local dialog. Otherwise the
                // check repeats on a later tick.
                if (instance != null && instance.HasExitRequest() && !InCall && pending == null
                    && !updating && !pauseRemoteInput && !closing) { ExitApplication(); return; }
                // While a request waits for this user's approval, the full-access button swaps
                // between gold and normal on every tick until the state leaves request.
                if (Incoming && pending == null) {
                    flash = !flash; full.BackColor = flash ? Color.Gold : SystemColors.Control;
                }
                await Poll(); await RefreshContacts();
                await CheckForUpdate();
            };
            // Polling starts when the window is first shown, and the timer drives every later
            // round.
            Shown += async (s, e) => { timer.Start(); await Poll(); };
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SessionSwitched);
            FormClosing += (s, e) => {
                // A plain user close only hides the form to the tray. A close goes through when
                // ExitApplication has set exitRequested, or when it has another reason.
                if (e.CloseReason == CloseReason.UserClosing && !exitRequested) {
                    e.Cancel = true; HideToTray(); return;
                }
                // On a real close the timer stops, the static session handler is removed so the
                // form is no longer referenced by it, and the current token is logged out.
                closing = true; timer.Stop(); SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SessionSwitched); ClearIdentity("Uygulama kapatılıyor.");
            };
            InitializeTray();
            FormClosed += (s, e) => {
                // This runs after FormClosing, so the logout there has already started with the
                // captured token.
                trayIcon.Dispose(); trayMenu.Dispose();
                if (maintenanceRSA != null) maintenanceRSA.Dispose();
                timer.Dispose(); tooltip.Dispose();
            };
            // Initial status text, shown before the first poll reaches the server.
            Render("Sunucuya bağlanıyor…");
        }

        void InitializeTray()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Aç", null, (s, e) => OpenFromTray());
            // The window is opened first so the grants dialog has a visible owner.
            trayMenu.Items.Add("İzin listesi", null, (s, e) => { OpenFromTray(); ManageMaintenance(); });
            trayMenu.Items.Add("Çıkış", null, (s, e) => ExitApplication());
            trayIcon = new NotifyIcon {
                Icon = Icon, Text = Text, ContextMenuStrip = trayMenu, Visible = true
            };
            trayIcon.DoubleClick += (s, e) => OpenFromTray();
            trayIcon.BalloonTipClicked += (s, e) => OpenFromTray();
        }

        void HideToTray()
        {
            Hide();
            // Picks the most pressing reason, in order: sharing, then an approval waiting, then
            // any call, then idle.
            string message = captureAllowed
                ? "Ekran paylaşımı sürüyor. Oturumu yönetmek için tepsiden Aç’ı seçin."
                : Incoming
                ? "Bağlantı isteği onayınızı bekliyor. Tepsiden Aç’ı seçin."
                : InCall ? "Bağlantı oturumu sürüyor." : "Uygulama sistem tepsisinde çalışıyor.";
            trayIcon.ShowBalloonTip(3500, Text, message, ToolTipIcon.Info);
        }

        void OpenFromTray()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            Activate();
        }

        /// <summary>
        /// Setting exitRequested first lets the FormClosing handler pass the close through instead
        /// of hiding.
        /// </summary>
        void ExitApplication() { exitRequested = true; Close(); }

        /// <summary>
        /// A call exists whenever the reply carries a call ID, including while it is still only a
        /// request.
        /// </summary>
        bool InCall { get { return current != null && !string.IsNullOrEmpty(current.CallID); } }
        /// <summary>
        /// True only on the host side of a call that is still waiting for this user's approval.
        /// </summary>
        bool Incoming { get { return InCall && current.IsHost && current.State == "request"; } }

        static Button ButtonFor(string value)
        {
            return new Button { Text = value, AutoSize = true, Margin = new Padding(3, 2, 3, 2) };
        }

        static Label LabelFor(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(4, 8, 3, 0) };
        }

        /// <summary>
        /// Groups labels and fields on one coloured strip that shrinks to fit its content.
        /// </summary>
        static FlowLayoutPanel CredentialGroup(Color background, params Control[] fields)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(2, 0, 2, 0), BackColor = background };
            panel.Controls.AddRange(fields);
            return panel;
        }

        void JoinOnEnter(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true; Invite();
        }

        /// <summary>
        /// Validates the typed ID and password, then hands them to Poll as an invite. The invite is
        /// ignored without a token, during a call, or while another action waits.
        /// </summary>
        async void Invite()
        {
            if (token == null || InCall || pending != null) return;
            string normalized = NormalizePairing(remoteID.Text);
            string normalizedPassword = NormalizePairing(password.Text);
            if (!ValidPairing(normalized) || !ValidPairing(normalizedPassword)) {
                Render("Karşı ID ve parola sekiz harf veya rakam olmalı."); return;
            }
            pending = new Command { Action = "invite", ID = normalized, Password = normalizedPassword };
            Render("Bağlantı isteği gönderiliyor…");
            await Poll();
        }

        /// <summary>
        /// Drops dashes and whitespace and upper-cases the rest. For example, " ab12-cd34 " becomes
        /// "AB12CD34"; null becomes an empty string.
        /// </summary>
        static string NormalizePairing(string value)
        {
            var characters = new System.Text.StringBuilder();
            string input = value ?? "";
            for (int i = 0; i < input.Length; i++) {
                char current = input[i];
                if (current != '-' && !char.IsWhiteSpace(current))
                    characters.Append(char.ToUpperInvariant(current));
            }
            return characters.ToString();
        }

        /// <summary>
        /// Accepts exactly eight characters from A–Z and 0–9. Lower case and any other character
        /// fail, so callers normalize first.
        /// </summary>
        static bool ValidPairing(string value)
        {
            if (value.Length != 8) return false;
            foreach (char current in value) {
                if ((current < 'A' || current > 'Z') && (current < '0' || current > '9')) return false;
            }
            return true;
        }

        /// <summary>
        /// For example, "ab12cd34" gives "AB12-CD34". Input that does not normalize to a valid code
        /// is returned normalized but without a dash.
        /// </summary>
        static string FormatPairing(string value)
        {
            string normalized = NormalizePairing(value);
            return ValidPairing(normalized) ? normalized.Insert(4, "-") : normalized;
        }

        /// <summary>
        /// Call actions need a reply and a call; signout is the only action accepted outside a
        /// call. A close may replace a waiting action, but any other action is dropped while one is
        /// pending.
        /// </summary>
        async void QueueAction(string action)
        {
            if (current == null || (!InCall && action != "signout") || (pending != null && action != "close")) return;
            // Input stops locally at once on close or revoke, before the server answers, and
            // queued events are discarded.
            if (action == "close" || action == "revoke") { inputAllowed = false; events.Clear(); }
            // Closing also stops capture and clears the shown image immediately.
            if (action == "close") { captureAllowed = false; ReplaceImage(null); }
            pending = new Command { Action = action, CallID = current.CallID };
            Render(action == "close" ? "Bağlantı kapatılıyor…" : "Onay sunucuya iletiliyor…");
            await Poll();
        }

        /// <summary>
        /// Makes one round trip. With no token it registers; otherwise it sends the pending action,
        /// or a tick with frame, inputs, file chunk and ack, and then applies the reply. It
        /// snapshots generation, the pending action and the call ID first, and after each await it
        /// returns with no effect if ClearIdentity ran in the meantime.
        /// </summary>
        async Task Poll()
        {
            // A pending action skips the nextPoll wait; plain ticks respect it.
            if (busy || closing || locked || (pending == null && DateTime.UtcNow < nextPoll)) return;
            busy = true;
            int operationGeneration = generation;
            var action = pending;
            // Call ID at the time of sending. Tile delivery is credited only if the reply is for
            // this same call.
            string originalCall = InCall ? current.CallID : "";
            try {
                if (token == null) {
                    // Registration sends the device key, capability level 3, the maintenance
                    // public key (empty when no credentials exist) and the account IDs that have
                    // stored credentials.
                    var ready = await api.Call(new {
                        action = "register", deviceKey = deviceKey, capabilities = 3,
                        maintenanceKey = MaintenancePublicKey(),
                        maintenanceIDs = maintenance.Keys.ToArray() });
                    // ClearIdentity ran during the request, so the new session is not wanted and
                    // is logged out at once instead of being kept.
                    if (operationGeneration != generation || closing) {
                        Logout(ready.ID, ready.Token);
                        return;
                    }
                    // A reply that is not ready, comes from a server below version 3 or has no
                    // token is not used. Its session is logged out and the error is shown, with a
                    // 4 s back-off because token is still null.
                    if (ready.State != "ready" || ready.Version < 3 || string.IsNullOrEmpty(ready.Token)) {
                        Logout(ready.ID, ready.Token);
                        throw new InvalidOperationException("Sunucu sürümünü güncelleyin.");
                    }
                    // Registration ends the round after applying the reply; the first tick runs on
                    // a later poll.
                    token = ready.Token; Apply(ready);
                    return;
                }
                var encoder = tileCapture;
                FrameBatch frame = null;
                // Only the host with confirmed capture grabs the screen, and only on plain ticks,
                // so actions are sent without a frame.
                if (action == null && captureAllowed && InCall && !pauseRemoteInput) {
                    // Capture runs on the thread pool, off the UI thread.
                    try { frame = await Task.Run(() => encoder.Capture()); }
                    catch (Win32Exception) { if (operationGeneration == generation && !closing && captureAllowed) ShowScreenRetry("Windows ekranı okunamadı. Yeniden deneniyor…"); }
                    // A null frame while capture is allowed is shown as a screen not yet found.
                    // The message appears once until a frame is delivered.
                    if (frame == null && operationGeneration == generation && !closing
                        && captureAllowed) ShowScreenRetry("Windows ekranı henüz bulunamadı. Yeniden deneniyor…");
                }
                if (operationGeneration != generation || closing) return;
                // Capture may have been revoked, or a close queued, during the await, so the frame
                // is dropped rather than sent.
                if (!captureAllowed || pauseRemoteInput || (pending != null && pending.Action == "close")) frame = null;
                // Input is sent only with plain ticks. The queue is cleared either way, so events
                // collected while an action is pending are discarded.
                var inputs = action == null && CanSendInput() ? events.ToArray() : new InputEvent[0];
                events.Clear();
                bool maintenanceInvite = action != null && action.Action == "maintenanceInvite";
                bool maintenancePublish = action != null && action.Action == "maintenancePublish";
                string challenge = null;
                string sealedPassword = null;
                // A maintenance invite takes two requests: first a challenge that returns the
                // remote device's key and a nonce, then the invite carrying the password sealed to
                // that key.
                if (maintenanceInvite) {
                    var readyToInvite = await api.Call(new {
                        action = "maintenanceChallenge", id = current.ID,
                        token = token, remoteID = action.ID });
                    if (operationGeneration != generation || closing) return;
                    if (string.IsNullOrEmpty(readyToInvite.MaintenanceKey)
                        || string.IsNullOrEmpty(readyToInvite.MaintenanceNonce)) {
                        throw new InvalidOperationException("Bakım parolası için sunucu doğrulaması alınamadı.");
                    }
                    challenge = readyToInvite.MaintenanceNonce;
                    // The plain password is cleared from the command whether sealing succeeds or
                    // throws. It is never sent in the password field.
                    try { sealedPassword = SealMaintenance(readyToInvite.MaintenanceKey,
                        challenge, action.Password);
                    } finally { action.Password = null; }
                }
                // The tile count and the host's sequence before sending decide later whether the
                // frame was accepted.
                int packetTiles = frame == null ? 0 : frame.Tiles.Length;
                long packetSequence = current.Sequence;
                Reply reply;
                try {
                    // One request carries everything for this round: the action or "tick", invite
                    // credentials, account fields, frame tiles, viewer inputs, the ack for the
                    // last painted frame, and either the action's file packet or the next file
                    // chunk.
                    reply = await api.Call(new {
                        action = action == null ? "tick" : action.Action,
                        id = current.ID, token = token,
                        callID = action == null ? originalCall : action.CallID,
                        remoteID = action == null ? null : action.ID,
                        password = action == null || maintenanceInvite ? null : action.Password,
                        username = action == null ? null : action.Username,
                        displayName = action == null ? null : action.DisplayName,
                        emailChallenge = action == null ? null : action.EmailChallenge,
                        emailCode = action == null ? null : action.EmailCode,
                        width = frame == null ? 0 : frame.Width,
                        height = frame == null ? 0 : frame.Height,
                        tiles = frame == null ? null : frame.Tiles,
                        ack = sequence, inputs = inputs,
                        file = action == null ? PrepareFilePacket() : action.File,
                        challenge = challenge,
                        proof = sealedPassword,
                        maintenanceKey = maintenancePublish ? MaintenancePublicKey() : null,
                        maintenanceIDs = maintenancePublish ? maintenance.Keys.ToArray() : null
                    });
                } catch (RequestTooLargeException) {
                    // A request that is too large and has no tiles cannot be shrunk, so the error
                    // is rethrown to the general handler, which resets the session.
                    if (packetTiles == 0) throw;
                    // The frame is shrunk only if this encoder is still current; a call change in
                    // the meantime has made it stale.
                    if (operationGeneration == generation && !closing && tileCapture == encoder) {
                        encoder.RetrySmaller(frame);
                        ShowScreenRetry("Ekran paketi küçültülüyor…");
                    }
                    return;
                }
                if (operationGeneration != generation || closing) return;
                // The host is asked to check a maintenance proof. It sends its local verdict, and
                // the server's answer becomes the reply for this round.
                if (reply.State == "maintenanceCheck" && reply.IsHost) {
                    bool matched = await VerifyMaintenance(reply);
                    if (operationGeneration != generation || closing) return;
                    reply = await api.Call(new {
                        action = "maintenanceVerify", id = current.ID, token = token,
                        callID = reply.CallID, challenge = reply.MaintenanceNonce,
                        matched = matched});
                    if (operationGeneration != generation || closing) return;
                    // A reply still in check state ends the round without applying anything else.
                    if (reply.State == "maintenanceCheck") return;
                }
                // Pending is cleared only if it is still the object that was sent. An action
                // queued during the await, such as a close, stays queued for the next poll.
                if (ReferenceEquals(action, pending)) pending = null;
                // While a close for this call is queued, this reply still shows the call open and
                // would re-show it, so it is skipped.
                if (pending != null && pending.Action == "close" && reply.CallID == pending.CallID) return;
                // The server no longer knows this session. Clearing the token makes the next poll
                // register again.
                if (reply.State == "unregistered") {
                    ClearIdentity("Sunucuya yeniden bağlanıyor…");
                    if (IsAccountAction(action)) SetAccountNotice("Sunucu bağlantısı yenilendi. Hesap işlemini tekrar deneyin.", true);
                    return;
                }
                bool emailFlow = action != null && (action.Action == "emailLoginStart" || action.Action == "emailSignupStart");
                // Start steps must return a challenge and an address. A confirm that returns a new
                // challenge means the code was wrong, so the prompt opens again with the server's
                // notice.
                if (emailFlow || (action != null && action.Action == "emailConfirm" && !string.IsNullOrEmpty(reply.EmailChallenge))) {
                    if (string.IsNullOrEmpty(reply.EmailChallenge) || (emailFlow && string.IsNullOrEmpty(reply.EmailAddress)))
                        throw new InvalidOperationException("Sunucu e-posta doğrulaması başlatmadı. Sunucu sürümünü kontrol edin.");
                    string address = emailFlow ? reply.EmailAddress : action.EmailAddress;
                    // The dialog is opened via BeginInvoke so it appears after this poll's finally
                    // has reset busy. PromptEmailCode rechecks generation before it uses the
                    // challenge.
                    BeginInvoke(new Action(() => PromptEmailCode(reply.EmailChallenge, address, action.SigningUp, operationGeneration, reply.Notice)));
                    return;
                }
                // Sign-in and confirm must return a username, and signout must return none. Any
                // other combination is treated as refused.
                if (IsAccountAction(action) && string.IsNullOrEmpty(reply.Username) != (action.Action == "signout"))
                    throw new InvalidOperationException("Sunucu hesap işlemini onaylamadı. Tekrar deneyin.");
                // The typed password is cleared once the server has answered an invite without
                // error.
                if (action != null && action.Action == "invite") password.Clear();
                // Delivery is judged only for the host's own frame, in the same call, with the
                // same encoder. A higher sequence marks the frame delivered; otherwise
                // RetrySmaller is called and a retry message shows.
                if (packetTiles > 0 && reply.IsHost && reply.CallID == originalCall && tileCapture == encoder) {
                    if (reply.Sequence > packetSequence) {
                        encoder.Delivered(frame);
                        if (screenRetry) {
                            screenRetry = false; Render(null);
                        }
                    } else {
                        encoder.RetrySmaller(frame);
                        ShowScreenRetry("Ekran paketi alınamadı. Yeniden deneniyor…");
                    }
                }
                // The host starts capturing or accepting input only when the reply confirms the
                // matching state for the action it sent.
                if (action != null && reply.IsHost && reply.CallID == action.CallID) {
                    if (action.Action == "acceptView" && reply.State == "view") captureAllowed = true;
                    if (action.Action == "acceptFull" && reply.State == "control") { captureAllowed = true; inputAllowed = true; }
                    if (action.Action == "grant" && captureAllowed && reply.State == "control") inputAllowed = true;
                }
                // During a maintenance session, server notices also go to the account line.
                if (current != null && current.Maintenance && !string.IsNullOrEmpty(reply.Notice)) SetAccountNotice(reply.Notice, true);
                // Passing refresh forces a render after any action, even when the compared fields
                // did not change.
                Apply(reply, action != null);
                if (action != null && action.Action == "maintenancePublish" && action.MaintenanceAccount != 0) {
                    SetAccountNotice("Bakım izni kaydedildi. Her oturum için onay gerekir.", false);
                    Render("Bakım izni kaydedildi. Her oturum için onay gerekir.");
                }
                if (IsAccountAction(action)) {
                    if (action.Action != "signout") RememberLogin(reply.Username);
                    string message = action.Action == "signout" ? "Hesaptan çıkıldı." : action.SigningUp ? "E-posta doğrulandı. Hesabınız oluşturuldu." : "E-posta doğrulandı. Giriş başarılı.";
                    SetAccountNotice(message, false);
                }
                // Remote input is applied on the host only when this side allowed it, no local
                // dialog has paused it, and the server still reports control.
                if (reply.IsHost && inputAllowed && !pauseRemoteInput && reply.State == "control" && reply.Inputs != null)
                    foreach (var input in reply.Inputs) Desktop.Apply(input);
                // Used to re-render once when the first image of a call arrives, replacing the
                // waiting message.
                bool needsImage = screen.Image == null;
                // Viewer: tiles are painted onto the existing bitmap, while a full frame replaces
                // it. Either way the sequence is stored so the next tick acks it.
                if (!reply.IsHost && reply.Tiles != null && reply.Tiles.Length > 0) {
                    PaintTiles(reply); sequence = reply.Sequence;
                } else if (!reply.IsHost && !string.IsNullOrEmpty(reply.Frame)) {
                    // The decoded image is copied into a new Bitmap so the stream can be closed;
                    // an image from Image.FromStream needs its stream kept open.
                    using (var stream = new MemoryStream(Convert.FromBase64String(reply.Frame)))
                    using (var decoded = Image.FromStream(stream))
                    { ReplaceImage(new Bitmap(decoded)); sequence = reply.Sequence; }
                }
                if (needsImage && screen.Image != null) Render(null);
                // File progress and the recent-peer record update only while a call exists.
                if (InCall) { UpdateFile(reply, action); RecordPeer(reply); }
            } catch (InvalidOperationException exception) {
                if (operationGeneration != generation || closing) return;
                if (ReferenceEquals(action, pending)) pending = null;
                // A refused offer or accept closes the stream it opened and deletes its part file,
                // so that pressing the button again starts clean.
                if (action != null && (action.Action == "offerFile" || action.Action == "acceptFile")) EndFileStreams();
                // A rejected publish rolls the local credential back to its previous row, or
                // removes it if there was none, and saves that state.
                if (action != null && action.Action == "maintenancePublish"
                    && action.MaintenanceAccount != 0) {
                    if (action.PreviousMaintenance == null) maintenance.Remove(action.MaintenanceAccount);
                    else maintenance[action.MaintenanceAccount] = action.PreviousMaintenance;
                    try { SaveMaintenance(); }
                    catch (Exception storageError) {
                        if (!MaintenanceStorageError(storageError)) throw;
                        SetAccountNotice("Önceki bakım izni yerel dosyaya yazılamadı.", true);
                        Render("Önceki bakım izni yerel dosyaya yazılamadı.");
                        return;
                    }
                }
                // Without a token the failure came from registration, so the next attempt waits 4
                // s.
                if (token == null) nextPoll = DateTime.UtcNow.AddSeconds(4);
                if (IsAccountAction(action) || (action != null && (action.Action == "maintenanceInvite"
                    || action.Action == "maintenancePublish"))) SetAccountNotice(exception.Message, true);
                Render(exception.Message);
            } catch (Exception) {
                // Any other error resets the whole identity and retries registration after 3 s.
                if (operationGeneration != generation || closing) return;
                ClearIdentity("Bağlantı kesildi. Yeniden deneniyor…");
                if (IsAccountAction(action)) SetAccountNotice("Hesap işlemi sırasında sunucuya ulaşılamadı. Tekrar deneyin.", true);
                nextPoll = DateTime.UtcNow.AddSeconds(3);
            } finally {
                // Lets the next poll run at once during a call, or after 450 ms otherwise, unless
                // a back-off above already set a later time.
                busy = false; if (nextPoll < DateTime.UtcNow) nextPoll = DateTime.UtcNow.AddMilliseconds(InCall ? 0 : 450);
                // Input that arrived during this round starts another poll right away instead of
                // waiting for the timer.
                if (!closing && !locked && events.Count > 0 && CanSendInput()) BeginInvoke(new Action(KickPoll));
            }
        }

        /// <summary>
        /// Account actions whose outcome also updates the account notice line.
        /// </summary>
        static bool IsAccountAction(Command action)
        { return action != null && (action.Action == "emailLoginStart" || action.Action == "emailSignupStart" || action.Action == "emailConfirm" || action.Action == "signout"); }

        /// <summary>
        /// Installs a new reply as current and brings local state in line with it. It ends capture
        /// and input when the call ends or changes, drops a pending command meant for another call,
        /// maximizes the viewer when it connects and restores the window afterwards, and re-renders
        /// when anything shown has changed.
        /// </summary>
        void Apply(Reply reply, bool refresh = false)
        {
            // These describe the previous reply and must be read before current is overwritten.
            bool wasIncoming = Incoming;
            bool beganConnecting = InCall && !current.IsHost && current.State != "request";
            bool wasInCall = InCall;
            string oldCall = wasInCall ? current.CallID : "";
            // Any difference in state, call, password, username, plan or display name triggers a
            // render.
            bool changedState = current == null || reply.State != current.State || reply.CallID != current.CallID
                || reply.Password != current.Password || reply.Username != current.Username
                || reply.Plan != current.Plan || reply.DisplayName != current.DisplayName;
            current = reply;
            UpdateAccount(reply);
            // When the call ended or switched to another ID, all per-call state is reset. If a
            // call had existed, the file transfer and the encoder are reset too.
            if (!InCall || (oldCall.Length > 0 && oldCall != reply.CallID)) {
                captureAllowed = inputAllowed = false; screenRetry = false; events.Clear(); ReplaceImage(null); sequence = 0;
                if (wasInCall) { ClearFile(); tileCapture = new TileCapture(); }
            }
            // A pending call action meant for a different call is obsolete.
            if (pending != null && pending.CallID != null && pending.CallID != reply.CallID) pending = null;
            if (reply.State != "control") inputAllowed = false;
            // The viewer window maximizes once, when the call leaves request state.
            // beganConnecting keeps it from maximizing again if the user restores it during the
            // same call.
            if (InCall && !reply.IsHost && reply.State != "request" && !beganConnecting
                && WindowState != FormWindowState.Maximized) {
                restoreWindow = true; WindowState = FormWindowState.Maximized; screen.Focus();
            }
            if (!InCall) RestoreWindow();
            if (changedState || refresh || !string.IsNullOrEmpty(reply.Notice))
                Render(!string.IsNullOrEmpty(reply.Notice) ? reply.Notice : wasInCall && !InCall ? "Bağlantı sona erdi." : null);
            // While the window is hidden, a balloon announces each new incoming request once per
            // call ID.
            if (!Visible && Incoming && (!wasIncoming || oldCall != reply.CallID))
                trayIcon.ShowBalloonTip(3500, Text, "Bağlantı isteği onayınızı bekliyor. Tepsiden Aç’ı seçin.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Only undoes a maximize that Apply made; a window the user maximized stays as it is.
        /// </summary>
        void RestoreWindow()
        {
            if (restoreWindow && !closing) WindowState = FormWindowState.Normal;
            restoreWindow = false;
        }

        /// <summary>
        /// Maps the click into the displayed image's area and scales it to 0–10000 on each axis.
        /// For example, an area 1001 pixels wide starting at x = 10, clicked at x = 510, gives 500
        /// * 10000 / 1000 = 5000, the horizontal middle.
        /// </summary>
        void QueueMouse(MouseEventArgs e, string kind)
        {
            if (!CanSendInput() || screen.Image == null) return;
            Rectangle area = screen.ImageArea;
            // Clicks on the empty border around a zoomed image are ignored.
            if (!area.Contains(e.Location)) return;
            Enqueue(new InputEvent {
                Kind = kind,
                X = (e.X - area.Left) * 10000 / Math.Max(1, area.Width - 1),
                Y = (e.Y - area.Top) * 10000 / Math.Max(1, area.Height - 1),
                Delta = e.Delta
            });
        }

        /// <summary>
        /// Viewer side only: the call is in control, an image is shown and no action is pending.
        /// </summary>
        bool CanSendInput() { return InCall && !current.IsHost && current.State == "control" && screen.Image != null && pending == null; }
        /// <summary>
        /// New events are dropped once 32 are queued. The first queued event starts a poll at once,
        /// so input does not wait for the next tick.
        /// </summary>
        void Enqueue(InputEvent e) { if (events.Count >= 32) return; events.Add(e); if (events.Count == 1) KickPoll(); }

        /// <summary>
        /// Runs on a system thread, so the state change is marshalled to the UI thread. Events
        /// before the handle exists or after disposal are ignored.
        /// </summary>
        void SessionSwitched(object sender, SessionSwitchEventArgs args)
        {
            if ((args.Reason != SessionSwitchReason.SessionLock && args.Reason != SessionSwitchReason.SessionUnlock)
                || !IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() => {
                locked = args.Reason == SessionSwitchReason.SessionLock;
                // Locking ends the session on the server. Unlocking resets nextPoll so the next
                // poll registers immediately.
                if (locked) ClearIdentity("Windows kilitlendi. Bağlantı kapatıldı.");
                else nextPoll = DateTime.MinValue;
            }));
        }

        /// <summary>
        /// Drops the whole server identity. It bumps generation so in-flight polls discard their
        /// results, clears the token, call and account state, resets transfers and capture, and
        /// then logs out the old session in the background.
        /// </summary>
        void ClearIdentity(string message)
        {
            string oldID = current == null ? null : current.ID;
            string oldToken = token;
            if (accountUsername.Length > 0 && !closing) SetAccountNotice("Bağlantı kesildi. Hesap oturumu sona erdi.", true);
            generation++; current = null; pending = null; token = null;
            sequence = 0; captureAllowed = inputAllowed = false; screenRetry = false;
            accountUsername = ""; accountContacts = new Contact[0]; authorizedContacts = new Contact[0]; team = null; ShowContacts();
            ClearFile();
            tileCapture = new TileCapture();
            events.Clear(); ReplaceImage(null); RestoreWindow();
            if (!closing) Render(message);
            // The old ID and token were captured before clearing, so the logout targets the
            // session being dropped.
            Logout(oldID, oldToken);
        }
        /// <summary>
        /// Logs out without being awaited. It is skipped when there was no session, and any failure
        /// is ignored because the session is already dropped locally.
        /// </summary>
        async void Logout(string id, string previousToken)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(previousToken)) return;
            try { await api.Call(new { action = "logout", id = id, token = previousToken }); }
            catch (Exception) { }
        }

        /// <summary>
        /// The image is swapped before the old one is disposed, so the control never holds a
        /// disposed bitmap.
        /// </summary>
        void ReplaceImage(Image next)
        {
            if (screen.Image == null && next == null) return;
            Image old = screen.Image; screen.Image = next; if (old != null) old.Dispose();
        }

        /// <summary>
        /// Draws received tiles into a bitmap of the reported size, creating a new one when the
        /// size changes. A size outside 1–1920 by 1–1080 drops the whole update. A tile is skipped
        /// if its origin is outside, its data is over 48,000 characters, or its decoded image is
        /// over 256 px or would run past the right or bottom edge.
        /// </summary>
        void PaintTiles(Reply reply)
        {
            if (reply.Width < 1 || reply.Width > 1920 || reply.Height < 1 || reply.Height > 1080) return;
            if (screen.Image == null || screen.Image.Width != reply.Width || screen.Image.Height != reply.Height) ReplaceImage(new Bitmap(reply.Width, reply.Height));
            using (var graphics = Graphics.FromImage(screen.Image)) {
                foreach (var tile in reply.Tiles) {
                    if (tile.X < 0 || tile.Y < 0 || tile.X >= reply.Width || tile.Y >= reply.Height
                        || string.IsNullOrEmpty(tile.Data) || tile.Data.Length > 48000) continue;
                    using (var stream = new MemoryStream(Convert.FromBase64String(tile.Data)))
                    using (var decoded = Image.FromStream(stream, false, false)) {
                        if (decoded.Width > 256 || decoded.Height > 256 || decoded.Width > reply.Width - tile.X || decoded.Height > reply.Height - tile.Y) continue;
                        graphics.DrawImageUnscaled(decoded, tile.X, tile.Y);
                    }
                }
            }
            screen.Invalidate();
        }

        /// <summary>
        /// Sets every control's visibility, enablement and label from current, pending and the call
        /// flags. A null message is replaced by a default that describes the state, and an active
        /// file message overrides any message except the one shown while closing.
        /// </summary>
        void Render(string message)
        {
            bool connected = current != null && !InCall;
            bool busyWithAction = pending != null;
            ownID.Text = current == null ? "" : FormatPairing(current.ID);
            // The own password shows only while registered and outside a call; otherwise the field
            // is blank.
            ownPassword.Text = connected ? FormatPairing(current.Password) : "";
            credentialDivider.Visible = remoteFields.Visible = !InCall;
            remoteID.Enabled = password.Enabled = join.Enabled = connected && !busyWithAction;
            allow.Visible = full.Visible = Incoming; allow.Enabled = full.Enabled = !busyWithAction;
            if (!Incoming) { full.BackColor = SystemColors.Control; flash = false; }
            control.Visible = InCall && current.IsHost && current.State != "request";
            control.Enabled = !busyWithAction;
            control.Text = InCall && current.State == "control" ? "Kontrolü kapat" : "Kontrolü aç";
            // Stop stays usable unless the pending action is itself a close.
            stop.Visible = InCall; stop.Enabled = !busyWithAction || pending.Action != "close";
            // In request state the host sees Reject and the caller sees Cancel; otherwise the
            // button reads Close.
            stop.Text = InCall && current.State == "request" ? current.IsHost ? "Reddet" : "İptal" : "Kapat";
            // The window stays on top while this machine's screen is being shared.
            TopMost = captureAllowed;
            trayIcon.Text = Text + (captureAllowed ? " · Ekran paylaşımı açık" : Incoming ? " · Onay bekleniyor" : InCall ? " · Bağlantı etkin" : "");
            timer.Interval = InCall && current.State != "request" ? 100 : 300;
            RenderHome();
            RenderUpdate();
            string fileState = RenderFiles();
            if (message == null) {
                if (Incoming) message = current.Maintenance
                    ? current.PeerUser + " bakım istiyor. Parola doğrulandı, onayınız gerekiyor."
                    : current.Peer + " bağlanmak istiyor.";
                else if (!InCall) message = connected ? "Bağlantıya hazır." : "Sunucuya bağlanıyor…";
                else if (current.State == "request") message = "Onay bekleniyor…";
                else if (current.IsHost) message = current.State == "control" ? "Ekran ve kontrol açık." : "Ekran paylaşılıyor.";
                else message = screen.Image == null ? "İlk ekran görüntüsü bekleniyor…" : current.State == "control" ? "Kontrol açık." : "Görüntüleme açık.";
            }
            if (fileState != null && message != "Bağlantı kapatılıyor…") message = fileState;
            status.Text = message; tooltip.SetToolTip(status, message);
        }

        /// <summary>
        /// Shows a retry message once per run of failures. The flag is cleared when a frame is
        /// delivered or the call resets.
        /// </summary>
        void ShowScreenRetry(string message) { if (screenRetry) return; screenRetry = true; Render(message); }

        /// <summary>
        /// In apply mode the update step runs and the program exits. In finish mode the update is
        /// completed, the app then starts normally, and the update arguments are not passed to
        /// RelayApi. A second instance shows the conflict message instead of opening a window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (args.Length > 0 && args[0] == PortableUpdate.ApplyMode) {
                    PortableUpdate.Apply(args); return;
                }
                bool updated = args.Length > 0 && args[0] == PortableUpdate.FinishMode;
                if (updated) PortableUpdate.Finish(args);
                var api = new RelayApi(updated ? new string[0] : args);
                using (var instance = new SingleInstance()) {
                    string conflict = instance.Start(typeof(SupportForm).Assembly.GetName().Version);
                    if (conflict != null) { MessageBox.Show(conflict, "EvvaTra"); return; }
                    // The form receives the instance so the timer can check it for exit requests.
                    Application.Run(new SupportForm(api) { instance = instance });
                }
            }
            catch (ArgumentException exception) { MessageBox.Show(exception.Message, "EvvaTra"); }
        }

        /// <summary>
        /// Builds the home page shown when no call is connected: brand header, account bar, the
        /// recent and authorized lists side by side, and the action row. The device key and recent
        /// list are loaded before any list is filled.
        /// </summary>
        void InitializeHome()
        {
            // With a local relay the device key is generated fresh and not stored.
            deviceKey = LoadDeviceKey(api.IsLocal); LoadRecent();
            home = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 4 };
            home.RowStyles.Add(new RowStyle(SizeType.Absolute, 77)); home.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            home.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); home.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            var brandIcon = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 10, 7) };
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quaritia.Logo"))
            using (var icon = Image.FromStream(stream)) brandIcon.Image = new Bitmap(icon);
            // Kept apart: Mono's PictureBox drops its Image when it is disposed, before brand's Disposed runs.
            var logo = brandIcon.Image;
            var brandFont = new Font("Segoe UI", 20F, FontStyle.Bold); var labelFont = new Font("Segoe UI", 10F, FontStyle.Bold);
            var brand = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82)); brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 39)); brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            brand.Controls.Add(brandIcon, 0, 0); brand.SetRowSpan(brandIcon, 2);
            brand.Controls.Add(new Label { Text = "EVVATRA", Font = brandFont, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(8, 58, 102), TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0) }, 1, 0);
            brand.Controls.Add(new Label { Text = "UZAKTAN DESTEK", Font = labelFont, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(33, 83, 121), Margin = new Padding(0, 2, 0, 0) }, 1, 1);
            // The fonts and the copied logo belong to this page and are released together with the
            // brand panel.
            brand.Disposed += (s, e) => {
                logo.Dispose(); brandFont.Dispose(); labelFont.Dispose();
            };
            // The recent list starts as the active list for selection and double-click.
            activeList = contacts;
            var tables = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tables.Controls.Add(ListPanel("Son bağlantılar", "Bağlandığın cihazlar burada görünecek.", contacts, homeEmpty, false), 0, 0);
            tables.Controls.Add(ListPanel("Bağlantı listesi", "Bakım için kaydedilen cihazlar burada görünecek.", authorized, authorizedEmpty, true), 1, 0);
            var account = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
            packageBadge.BackColor = Color.FromArgb(220, 237, 250);
            account.Controls.AddRange(new Control[] { connectSaved, rename, deleteSaved, maintenanceManage, packageBadge, teamButton });
            var accountBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0,0,0,7), Padding = new Padding(8,2,8,0), BackColor = Color.FromArgb(241,245,249) };
            accountBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            accountBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            accountBar.RowStyles.Add(new RowStyle(SizeType.Absolute,29));
            accountBar.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            accountBar.Controls.Add(accountState,0,0);
            var accountActions = new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};
            accountActions.Controls.AddRange(new Control[]{maintenanceConnect});
            accountBar.Controls.Add(accountActions,1,0);
            accountBar.Controls.Add(accountNotice,0,1);
            accountBar.SetColumnSpan(accountNotice,2);
            home.Controls.Add(brand, 0, 0); home.Controls.Add(accountBar, 0, 1); home.Controls.Add(tables, 0, 2); home.Controls.Add(account, 0, 3);
            // Both lists share handlers. A double-click makes the clicked list active before
            // connecting.
            foreach (var list in new[] { contacts, authorized }) {
                list.SelectedIndexChanged += (s, e) => PickList((ListView)s);
                list.DoubleClick += (s, e) => { activeList = (ListView)s; ConnectToSaved(); };
            }
            connectSaved.Click += (s, e) => ConnectToSaved();
            rename.Click += async (s, e) => await RenameSaved(); deleteSaved.Click += async (s, e) => await DeleteSaved();
            login.Click += (s, e) => SignIn(); signup.Click += (s, e) => SignUp(); signout.Click += (s, e) => QueueAction("signout");
            teamButton.Click += async (s, e) => await ManageTeam();
            ShowContacts();
        }

        static ListView ContactList()
        {
            return new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        }

        /// <summary>
        /// Builds a titled page around a list. The fourth column shows the access type for the
        /// authorized list and the last-seen time for the other.
        /// </summary>
        Control ListPanel(string title, string empty, ListView list, Label emptyLabel, bool access)
        {
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(3) };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var label = new Label { Text = title, AutoSize = true, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), Anchor = AnchorStyles.Left };
            var frame = new Panel { Dock = DockStyle.Fill };
            list.Columns.Add("Cihaz", 120); list.Columns.Add("ID", 83); list.Columns.Add("Durum", 100); list.Columns.Add(access ? "Erişim" : "Son bağlantı", 120);
            emptyLabel.Padding = new Padding(6, 7, 0, 7); emptyLabel.Text = empty;
            // The empty-state label sits in the same frame as the list, and ShowContacts shows it
            // only when the list has no items.
            frame.Controls.Add(list); frame.Controls.Add(emptyLabel);
            page.Controls.Add(label, 0, 0); page.Controls.Add(frame, 0, 1);
            return page;
        }

        /// <summary>
        /// Returns a 64-character hex key made from 32 bytes. A stored key is read and unprotected
        /// for the current user; if it is missing, unreadable or not 32 bytes, a new random key is
        /// generated and saved. In temporary mode nothing is read or written, so every run gets a
        /// new key, and only I/O, crypto and access errors are tolerated.
        /// </summary>
        static string LoadDeviceKey(bool temporary)
        {
            string path = Path.Combine(DataPath, "device.key");
            try {
                if (!temporary && File.Exists(path)) {
                    byte[] stored = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                    if (stored.Length == 32) return BitConverter.ToString(stored).Replace("-", "");
                }
            } catch (Exception exception) {
                if (!(exception is IOException || exception is CryptographicException || exception is UnauthorizedAccessException)) throw;
            }
            byte[] key = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            if (!temporary) {
                try {
                    Directory.CreateDirectory(DataPath);
                    // A failed save is tolerated: the key still works for this run, but the next
                    // start gets a different one.
                    WriteLocal(path, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
                } catch (Exception exception) { if (!(exception is IOException || exception is CryptographicException || exception is UnauthorizedAccessException)) throw; }
            }
            return BitConverter.ToString(key).Replace("-", "");
        }

        /// <summary>
        /// Loads at most 50 local recent contacts, skipping null entries and entries without an ID.
        /// A missing or malformed file leaves the list empty.
        /// </summary>
        void LoadRecent()
        {
            try {
                var deserialized = new JavaScriptSerializer().Deserialize<List<Contact>>(File.ReadAllText(Path.Combine(DataPath, "recent.json")));
                if (deserialized != null) recent.AddRange(deserialized.Where(entry => entry != null && !string.IsNullOrEmpty(entry.ID)).Take(50));
            } catch (Exception exception) { if (!(exception is IOException || exception is ArgumentException || exception is InvalidOperationException || exception is UnauthorizedAccessException)) throw; }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target, then replaces or moves it in, so
        /// the target is never half-written. If any step fails, finally deletes the temp file;
        /// after a successful replace or move it no longer exists.
        /// </summary>
        static void WriteLocal(string path, byte[] content)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, content);
                // File.Replace needs an existing destination and File.Move needs a missing one,
                // hence the check.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Saves the local recent list as JSON. A write failure only shows a status message.
        /// </summary>
        void SaveRecent()
        {
            try {
                Directory.CreateDirectory(DataPath);
                string json = new JavaScriptSerializer().Serialize(recent);
                WriteLocal(Path.Combine(DataPath, "recent.json"), System.Text.Encoding.UTF8.GetBytes(json));
            } catch (Exception exception) { if (!(exception is IOException || exception is UnauthorizedAccessException)) throw; Render("Son bağlantı bilgisi bu bilgisayara yazılamadı."); }
        }

        /// <summary>
        /// Refills both lists, from account data when signed in or from the local recent list when
        /// not. The selection is kept by ID in the list that was active.
        /// </summary>
        void ShowContacts()
        {
            // The selection is read before the lists are cleared, because clearing loses it.
            var selected = SelectedContact(); string id = selected == null ? null : selected.ID;
            bool signedIn = accountUsername.Length > 0;
            populating = true;
            try {
                FillList(contacts, signedIn ? accountContacts : recent, activeList == contacts ? id : null, false, signedIn);
                FillList(authorized, authorizedContacts, activeList == authorized ? id : null, true, signedIn);
            } finally { populating = false; }
            homeEmpty.Visible = contacts.Items.Count == 0; authorizedEmpty.Visible = authorized.Items.Count == 0;
            UpdateContactSelection();
        }

        /// <summary>
        /// Adds up to 50 entries, newest LastSeen first. Presence reads unknown when signed out,
        /// and the last column holds either the access type or the local last-seen time, which is
        /// blank when LastSeen is 0.
        /// </summary>
        static void FillList(ListView list, IEnumerable<Contact> entries, string selected, bool access, bool signedIn)
        {
            list.BeginUpdate(); list.Items.Clear();
            foreach (var entry in entries.OrderByDescending(entry => entry.LastSeen).Take(50)) {
                string presence = !signedIn ? "· Bilinmiyor" : entry.Online ? "● Çevrimiçi" : "○ Çevrimdışı";
                var row = new ListViewItem(new[] { string.IsNullOrEmpty(entry.Name) ? "Adsız cihaz" : entry.Name, FormatPairing(entry.ID), presence, access ? entry.Maintenance ? "Bakım parolası" : "Geçici parola" : entry.LastSeen > 0 ? DateTimeOffset.FromUnixTimeSeconds(entry.LastSeen).ToLocalTime().ToString("g") : "" }) { Tag = entry, UseItemStyleForSubItems = false };
                row.SubItems[2].ForeColor = entry.Online ? Color.SeaGreen : Color.DimGray;
                list.Items.Add(row);
                if (entry.ID == selected) row.Selected = true;
            }
            list.EndUpdate();
        }

        /// <summary>
        /// Selecting in one list deselects the other, so only one list holds a selection.
        /// </summary>
        void PickList(ListView list)
        {
            if (populating) return;
            if (list.SelectedItems.Count > 0) {
                activeList = list; var other = list == contacts ? authorized : contacts;
                if (other.SelectedItems.Count > 0) other.SelectedItems[0].Selected = false;
            }
            UpdateContactSelection();
        }

        Contact SelectedContact()
        {
            if (activeList == null || activeList.SelectedItems.Count != 1) return null;
            return activeList.SelectedItems[0].Tag as Contact;
        }

        /// <summary>
        /// Saved-contact actions need a selection, a registration, no call and no pending action. A
        /// maintenance entry in the authorized list turns Connect into a maintenance request.
        /// </summary>
        void UpdateContactSelection()
        {
            var selected = SelectedContact();
            bool allowed = selected != null && current != null && !InCall && pending == null;
            rename.Enabled = deleteSaved.Enabled = connectSaved.Enabled = allowed; connectSaved.Text = allowed && activeList == authorized && selected.Maintenance ? "Bakım isteği gönder" : "Bağlan";
        }

        /// <summary>
        /// Fills the remote ID from the selection, then either sends a maintenance request or asks
        /// for the temporary password and invites.
        /// </summary>
        void ConnectToSaved()
        {
            var selected = SelectedContact();
            if (selected == null || current == null || InCall || pending != null) return;
            remoteID.Text = FormatPairing(selected.ID);
            if (activeList == authorized && selected.Maintenance) { RequestMaintenance(); return; }
            using (var dialog = new InputDialog("Cihaza bağlan", "Geçici parola", "", true, 24))
                if (dialog.ShowDialog(this) == DialogResult.OK) { password.Text = FormatPairing(dialog.Value); Invite(); }
        }

        /// <summary>
        /// Renames on the server when signed in, otherwise in the local list. The account and call
        /// state are captured before the dialog and checked again after it, so a sign-out or a call
        /// during the dialog cancels the rename.
        /// </summary>
        async Task RenameSaved()
        {
            var selected = SelectedContact(); if (selected == null) return;
            bool access = activeList == authorized; string signedIn = accountUsername;
            using (var dialog = new InputDialog("Cihaza isim ver", "Cihaz adı", selected.Name, false, 80)) {
                if (dialog.ShowDialog(this) != DialogResult.OK || signedIn != accountUsername || InCall) return;
                string name = dialog.Value.Trim();
                if (signedIn.Length > 0) { await AccountContacts(access ? "renameAuthorized" : "renameContact", selected.ID, name); return; }
                selected.Name = name; SaveRecent(); ShowContacts();
            }
        }

        /// <summary>
        /// Deletes on the server when signed in, otherwise from the local list. As with rename, the
        /// account and call are checked again after the confirmation box.
        /// </summary>
        async Task DeleteSaved()
        {
            var selected = SelectedContact(); if (selected == null || InCall) return;
            bool access = activeList == authorized; string signedIn = accountUsername;
            string content = access ? "Bu cihaz bağlantı listenden silinsin ve sana verilmiş etkin izin kaldırılsın mı?" : "Bu cihaz son bağlantılardan silinsin mi?";
            if (MessageBox.Show(this, content, "Cihazı sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes || signedIn != accountUsername || InCall) return;
            if (signedIn.Length > 0) { await AccountContacts(access ? "deleteAuthorized" : "deleteContact", selected.ID, null); return; }
            recent.Remove(selected); SaveRecent(); ShowContacts();
        }

        /// <summary>
        /// Starts email sign-in. The login and password from the dialog become a pending
        /// emailLoginStart; Poll then expects an email challenge and opens the code prompt.
        /// </summary>
        void SignIn()
        {
            if (current == null || InCall || pending != null || accountUsername.Length > 0) return;
            using (var dialog = new InputDialog("EvvaTra hesabı", "E-posta veya kullanıcı adı", ReadLastLogin(), false, 254, true)) {
                if (dialog.ShowDialog(this) != DialogResult.OK || current == null || InCall || pending != null) return;
                pending = new Command { Action="emailLoginStart", Username=dialog.Value.Trim(), Password=dialog.Password };
                SetAccountNotice("Giriş doğrulanıyor…", false); Render("Hesaba giriş yapılıyor…"); KickPoll();
            }
        }

        /// <summary>
        /// Cached after the first read and unavailable with a local relay. A missing or unreadable
        /// file gives null.
        /// </summary>
        string ReadLastLogin()
        {
            if (lastLogin != null || api.IsLocal) return lastLogin;
            try { byte[] data = File.ReadAllBytes(Path.Combine(DataPath, "last-login.dat")); lastLogin = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)); }
            catch (Exception exception) { if (!(exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException)) throw; }
            return lastLogin;
        }

        /// <summary>
        /// Stores the last login name encrypted for the current user. Nothing is stored with a
        /// local relay, and write errors are ignored.
        /// </summary>
        void RememberLogin(string username)
        {
            lastLogin = username; if (api.IsLocal) return;
            try {
                Directory.CreateDirectory(DataPath);
                WriteLocal(Path.Combine(DataPath, "last-login.dat"), ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(username), null, DataProtectionScope.CurrentUser));
            } catch (Exception exception) { if (!(exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException)) throw; }
        }

        /// <summary>
        /// Starts email sign-up in the same way as sign-in, adding the display name and marking the
        /// command as a sign-up so the final message differs.
        /// </summary>
        void SignUp()
        {
            if (current == null || InCall || pending != null || accountUsername.Length > 0) return;
            using (var dialog = new InputDialog("EvvaTra hesabı oluştur", "E-posta", "", false, 254, true, true)) {
                if (dialog.ShowDialog(this) != DialogResult.OK || current == null || InCall || pending != null) return;
                pending = new Command { Action="emailSignupStart", Username=dialog.Value.Trim(), SigningUp=true, DisplayName=dialog.DisplayName.Trim(), Password=dialog.Password };
                SetAccountNotice("Hesap oluşturuluyor…", false); Render("Hesap oluşturuluyor…"); KickPoll();
            }
        }

        /// <summary>
        /// Asks for the emailed code and queues emailConfirm. The guard runs both before and after
        /// the modal dialog, because identity, calls or another action may change while it is open.
        /// A non-null error replaces the default text and switches the prompt to retry wording.
        /// </summary>
        void PromptEmailCode(string challenge, string address, bool signup, int expectedGeneration, string error)
        {
            if (closing || locked || generation != expectedGeneration || current == null || InCall || pending != null || accountUsername.Length > 0) return;
            string message = error ?? "E-postanıza 6 haneli kod gönderildi. Kod 5 dakika geçerlidir.";
            SetAccountNotice(message, error != null); Render(message);
            using (var dialog = new InputDialog(signup ? "E-posta adresinizi doğrulayın" : "Girişi doğrulayın", error == null ? "E-postanıza gelen 6 haneli kod" : "Kod eşleşmedi. 6 haneli kodu tekrar girin.", "", false, 6, false, false, "Doğrula")) {
                if (dialog.ShowDialog(this) != DialogResult.OK) { if (!closing) SetAccountNotice("E-posta doğrulaması iptal edildi.", false); return; }
                if (closing || locked || generation != expectedGeneration || current == null || InCall || pending != null || accountUsername.Length > 0) return;
                string code = dialog.Value.Trim(); pending = new Command { Action="emailConfirm", EmailChallenge=challenge, EmailCode=code, EmailAddress=address, SigningUp=signup }; Render("E-posta kodu doğrulanıyor…"); KickPoll();
            }
        }

        /// <summary>
        /// Lets event handlers start a poll without awaiting it; Poll's own guards decide whether
        /// it runs.
        /// </summary>
        async void KickPoll()
        {
            await Poll();
        }

        void SetAccountNotice(string message, bool error = false)
        {
            accountNotice.Text = message; accountNotice.ForeColor = error ? Color.DarkRed : Color.FromArgb(53, 70, 88); tooltip.SetToolTip(accountNotice, message);
        }

        /// <summary>
        /// When the signed-in username changes, account lists and team data are dropped and the
        /// next refresh is allowed at once.
        /// </summary>
        void UpdateAccount(Reply reply)
        {
            string next = reply.Username ?? "";
            if (next == accountUsername) return;
            accountUsername = next; accountContacts = new Contact[0]; authorizedContacts = new Contact[0]; team = null; refreshAfter = DateTime.MinValue; ShowContacts();
        }

        /// <summary>
        /// Records the peer of an active call once per call ID. The host records only after sharing
        /// starts, and requests and calls without a peer are skipped. Signed-in users save to the
        /// server; otherwise the entry moves to the front of the local list, gets the current time,
        /// and the list keeps at most 50.
        /// </summary>
        void RecordPeer(Reply reply)
        {
            if ((reply.IsHost && !captureAllowed) || reply.State == "request" || string.IsNullOrEmpty(reply.CallID) || reply.CallID == previousSavedCall || string.IsNullOrEmpty(reply.Peer)) return;
            previousSavedCall = reply.CallID;
            if (accountUsername.Length > 0) { RecordAccountContact(reply.Peer); return; }
            var existing = recent.FirstOrDefault(entry => entry.ID == reply.Peer);
            if (existing != null) recent.Remove(existing); else existing = new Contact { ID = reply.Peer };
            existing.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            recent.Insert(0, existing);
            if (recent.Count > 50) recent.RemoveAt(recent.Count - 1);
            SaveRecent(); ShowContacts();
        }

        async void RecordAccountContact(string id) { await AccountContacts("saveContact", id, null); }

        /// <summary>
        /// Background list refresh for signed-in users outside a call, at most once every 6 s and
        /// never overlapping.
        /// </summary>
        async Task RefreshContacts()
        {
            if (InCall || refreshing || current == null || accountUsername.Length == 0 || DateTime.UtcNow < refreshAfter) return;
            refreshing = true; refreshAfter = DateTime.UtcNow.AddSeconds(6);
            try { await AccountContacts("contacts", null, null); }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Sends a contact or team action and installs the returned lists, but only if the token
        /// and account are unchanged since the request. Errors from a background contacts refresh
        /// are silent. Others show their message, or a generic text for anything other than
        /// InvalidOperationException.
        /// </summary>
        async Task AccountContacts(string action, string id, string alias, string username = null, string displayName = null, string newPassword = null)
        {
            if (current == null || token == null) return;
            string signedIn = accountUsername;
            string previousToken = token;
            try {
                var reply = await api.Call(new { action = action, id = current.ID, token = previousToken, remoteID = id, alias = alias, username = username, displayName = displayName, newPassword = newPassword });
                // A teamCreate reply without lists is treated as a server that does not support
                // it.
                if (action == "teamCreate" && reply.Contacts == null) throw new InvalidOperationException("Alt kullanıcı oluşturmak için Linux sunucusunu güncelleyin.");
                if (!closing && previousToken == token && signedIn == accountUsername && reply.Contacts != null) {
                    accountContacts = reply.Contacts; authorizedContacts = reply.Authorized ?? new Contact[0]; team = reply.Team;
                    if (action == "teamCreate") SetAccountNotice("Alt kullanıcı oluşturuldu ve ekibe eklendi.", false);
                    ShowContacts(); RenderHome();
                }
            } catch (Exception exception) {
                if (!closing && action != "contacts" && previousToken == token) { string text = exception is InvalidOperationException ? exception.Message : "Cihaz listesine ulaşılamadı."; SetAccountNotice(text, true); Render(text); }
            }
        }

        /// <summary>
        /// Shows the home page unless a call is connected, and sets the account controls, plan
        /// badge and team button from the reply and team data.
        /// </summary>
        void RenderHome()
        {
            bool connected = InCall && current.State != "request"; bool signedIn = accountUsername.Length > 0;
            home.Visible = !connected; screen.Visible = connected;
            login.Visible = signup.Visible = !InCall && !signedIn; accountName.Visible = signout.Visible = !InCall && signedIn;
            login.Enabled = signup.Enabled = signout.Enabled = current != null && pending == null;
            string name = current == null || string.IsNullOrEmpty(current.DisplayName) ? accountUsername : current.DisplayName;
            accountName.Text = ShortAccount(name);
            // The team's plan overrides the account's own plan when present, and any unrecognized
            // plan shows as Normal.
            string plan = team != null && !string.IsNullOrEmpty(team.Plan) ? team.Plan : current == null ? null : current.Plan;
            string badge = plan == "pro1" ? "Pro 1" : plan == "pro2" ? "Pro 2" : plan == "pro3" ? "Pro 3" : "Normal";
            accountState.Text = signedIn ? "Hesap açık · " + name : "Misafir";
            packageBadge.Text = "Paket: " + badge; packageBadge.Visible = !InCall;
            // The team button shows when the team has capacity, members or an owner. With an owner
            // its label depends on acceptance; otherwise it depends on whether capacity remains.
            teamButton.Visible = !InCall && signedIn && team != null && (team.Capacity > 0 || (team.Members!=null && team.Members.Length>0) || !string.IsNullOrEmpty(team.Owner)); teamButton.Text = team != null && !string.IsNullOrEmpty(team.Owner) ? team.Accepted ? "BT ekibim" : "Ekip daveti" : team != null && team.Capacity>0 ? "Alt kullanıcı ekle" : "Alt kullanıcılar";
            tooltip.SetToolTip(accountName, signedIn ? accountUsername : "");
            RenderMaintenance(!InCall && current != null, connected);
            UpdateContactSelection();
        }

        /// <summary>
        /// Names up to 14 characters stay whole. Longer ones keep 12 and add an ellipsis, so a
        /// 20-character name shows 12 characters plus "…".
        /// </summary>
        static string ShortAccount(string name) { return name.Length <= 14 ? name : name.Substring(0, 12) + "…"; }

        void InitializeFiles()
        {
            pasteFile.Click += (s, e) => ShareClipboardFile();
            saveFile.Click += (s, e) => ConfirmDownload();
            cancelFile.Click += (s, e) => { if (transfer != null) QueueFileAction("cancelFile", new FilePacket { ID = transfer.ID }); };
        }

        /// <summary>
        /// Ctrl+V during a connected call shares a copied file instead of pasting. Without a file
        /// drop list, or if the clipboard is busy, the key passes on normally.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            if (keys == (Keys.V | Keys.Control) && InCall && current.State != "request")
                try { if (Clipboard.ContainsFileDropList()) { ShareClipboardFile(); return true; } }
                catch (ExternalException) { }
            return base.ProcessCmdKey(ref message, keys);
        }

        /// <summary>
        /// Offers one copied local file to the peer. Remote input is paused while the consent
        /// dialog is open, and the call is checked again afterwards. The file is then opened with
        /// read-only sharing and its length checked again, since it may have grown after the
        /// FileInfo check.
        /// </summary>
        void ShareClipboardFile()
        {
            if (!InCall || current.State == "request" || pending != null || TransferActive()) return;
            bool oldPause = pauseRemoteInput; pauseRemoteInput = true;
            try {
                var files = Clipboard.GetFileDropList();
                // Only a single existing file with a rooted path that does not start with a double
                // backslash is accepted.
                if (files.Count != 1 || !Path.IsPathRooted(files[0]) || files[0].StartsWith("\\\\", StringComparison.Ordinal)
                    || !File.Exists(files[0])) { FileMessage("Dosya Gezgini’nden tek bir dosya kopyalayın."); return; }
                var info = new FileInfo(files[0]);
                // Limits are 10 MB and a name of at most 200 UTF-8 bytes.
                if (info.Length > MaxFileBytes || System.Text.Encoding.UTF8.GetByteCount(info.Name) > 200) { FileMessage("Dosya en fazla 10 MB olmalı ve adı 200 baytı geçmemeli."); return; }
                string call = current.CallID;
                using (Desktop.LocalActionGuard guard = new Desktop.LocalActionGuard())
                using (var dialog = new ConsentDialog("Panodaki dosyayı gönder", info.Name + " karşı tarafa teklif edilsin mi?")) if (dialog.ShowDialog(this) != DialogResult.Yes) return;
                if (!InCall || current.CallID != call || pending != null || TransferActive()) return;
                sending = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (sending.Length > MaxFileBytes) { EndFileStreams(); FileMessage("Dosya en fazla 10 MB olmalı."); return; }
                // The stream stays open across the offer, and EndFileStreams closes it on
                // rejection, cancel or completion.
                QueueFileAction("offerFile", new FilePacket { Name = info.Name, Size = sending.Length });
            } catch (Exception exception) {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is ExternalException)) throw;
                EndFileStreams(); FileMessage("Panodaki dosya okunamadı.");
            } finally { pauseRemoteInput = oldPause; }
        }

        /// <summary>
        /// Accepts an incoming offer after consent and a save location. Data goes to a hidden .part
        /// file in the target folder, created exclusively, and the acceptance is queued; the target
        /// is only replaced at completion.
        /// </summary>
        void ConfirmDownload()
        {
            if (transfer == null || transfer.Outgoing || transfer.State != "offered" || pending != null) return;
            string offerID = transfer.ID;
            string name = Path.GetFileName(transfer.Name);
            bool oldPause = pauseRemoteInput; pauseRemoteInput = true;
            try {
                using (Desktop.LocalActionGuard guard = new Desktop.LocalActionGuard())
                using (var confirm = new ConsentDialog("Gelen dosya", name + " dosyası kaydedilsin mi?"))
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                using (var save = new SaveFileDialog { Title = "Gelen dosyayı kaydet", FileName = name, OverwritePrompt = true, AddExtension = false, CheckPathExists = true, RestoreDirectory = true }) {
                    // The offer may have changed or been cancelled while the dialogs were open.
                    if (save.ShowDialog(this) != DialogResult.OK || transfer == null || transfer.ID != offerID || transfer.State != "offered" || pending != null) return;
                    downloadPath = save.FileName; overwriteDownload = File.Exists(downloadPath);
                    temporaryDownload = Path.Combine(Path.GetDirectoryName(downloadPath), ".garlavex-" + Guid.NewGuid().ToString("N") + ".part");
                    receiving = new FileStream(temporaryDownload, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    QueueFileAction("acceptFile", new FilePacket { ID = offerID });
                }
            } catch (Exception exception) {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)) throw;
                EndFileStreams(); FileMessage("Kaydetme konumu açılamadı.");
            } finally { pauseRemoteInput = oldPause; }
        }

        /// <summary>
        /// File actions go through Poll like any other call action and are dropped if another
        /// action is waiting.
        /// </summary>
        void QueueFileAction(string action, FilePacket file)
        {
            if (!InCall || pending != null) return;
            pending = new Command { Action = action, CallID = current.CallID, File = file }; KickPoll();
        }

        /// <summary>
        /// Builds the file part of a plain tick. A receiver reports its write position so the
        /// server sends data from there. A sender reads up to 24,576 bytes at the server's offset
        /// and base64-encodes them, reusing the staged chunk while the offset is unchanged. For
        /// example, a 30,000-byte file at offset 24,576 reads 5,424 bytes.
        /// </summary>
        FilePacket PrepareFilePacket()
        {
            if (transfer == null || transfer.State != "transfer") return null;
            if (!transfer.Outgoing) return receiving == null ? null : new FilePacket { ID = transfer.ID, Offset = receiving.Position };
            if (sending == null || transfer.Offset >= transfer.Size) return null;
            if (stagedOffset != transfer.Offset) {
                sending.Position = transfer.Offset;
                var buffer = new byte[FileChunkBytes];
                int count = sending.Read(buffer, 0, (int)Math.Min(buffer.Length, transfer.Size - transfer.Offset));
                // A zero read means the file ended before the size that was offered.
                if (count == 0) throw new IOException("The shared file ended before the declared size.");
                stagedChunk = Convert.ToBase64String(buffer, 0, count); stagedOffset = transfer.Offset;
            }
            return new FilePacket { ID = transfer.ID, Offset = stagedOffset, Data = stagedChunk };
        }

        /// <summary>
        /// Applies the server's file state after each reply. A failed offer closes the local
        /// stream. Incoming data is written only when its offset equals the current write position.
        /// On the first complete state the size is checked and the part file moved into place, and
        /// on cancel the streams close. I/O or decoding errors close the streams and cancel the
        /// transfer on the server.
        /// </summary>
        void UpdateFile(Reply reply, Command command)
        {
            var packet = reply.File;
            if (command != null && command.Action == "offerFile" && (packet == null || !packet.Outgoing || packet.State != "offered")) { EndFileStreams(); FileMessage("Dosya teklifi gönderilemedi."); }
            if (packet == null) return;
            // changed is true for a new transfer or a state change, so completion and cancel are
            // handled once.
            bool changed = transfer == null || packet.ID != transfer.ID || packet.State != transfer.State;
            transfer = packet;
            try {
                if (!packet.Outgoing && receiving != null && packet.State == "transfer" && packet.Offset == receiving.Position && !string.IsNullOrEmpty(packet.Data)) {
                    var chunk = Convert.FromBase64String(packet.Data);
                    // A chunk over 24,576 bytes, or one that would pass the declared size, aborts
                    // the download.
                    if (chunk.Length > FileChunkBytes || receiving.Position + chunk.Length > packet.Size) throw new IOException("Unexpected download chunk.");
                    receiving.Write(chunk, 0, chunk.Length);
                }
                if (changed && packet.State == "complete") {
                    if (receiving != null) {
                        if (receiving.Position != packet.Size) throw new IOException("File received with an incomplete size.");
                        receiving.Dispose(); receiving = null;
                        // Replace is used only if the target existed when chosen and still exists;
                        // otherwise the part file is moved.
                        if (overwriteDownload && File.Exists(downloadPath)) File.Replace(temporaryDownload, downloadPath, null);
                        else File.Move(temporaryDownload, downloadPath);
                    }
                    EndFileStreams(); FileMessage(packet.Outgoing ? "Dosya gönderildi." : "Dosya kaydedildi.");
                } else if (changed && packet.State == "cancelled") { EndFileStreams(); FileMessage("Dosya aktarımı iptal edildi."); }
                else if (changed || packet.State == "transfer") Render(null);
            } catch (Exception exception) {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is FormatException)) throw;
                EndFileStreams(); if (packet.State != "complete" && pending == null) QueueFileAction("cancelFile", new FilePacket { ID = packet.ID });
                FileMessage("Dosya kaydedilemedi veya aktarım kesildi.");
            }
        }

        /// <summary>
        /// Closes both streams, deletes any leftover part file with delete errors ignored, and
        /// resets the staging state. It can be called more than once.
        /// </summary>
        void EndFileStreams()
        {
            if (sending != null) { sending.Dispose(); sending = null; }
            if (receiving != null) { receiving.Dispose(); receiving = null; }
            if (temporaryDownload != null) { try { File.Delete(temporaryDownload); } catch (IOException) { } catch (UnauthorizedAccessException) { } temporaryDownload = null; }
            downloadPath = stagedChunk = null; stagedOffset = -1; overwriteDownload = false;
        }

        void ClearFile()
        {
            transfer = null; transferMessage = null; EndFileStreams();
        }

        /// <summary>
        /// Offered and transfer count as active; complete and cancelled do not.
        /// </summary>
        bool TransferActive() { return transfer != null && (transfer.State == "offered" || transfer.State == "transfer"); }

        void FileMessage(string text)
        {
            transferMessage = text; transferMessageUntil = DateTime.UtcNow.AddSeconds(5); Render(null);
        }

        /// <summary>
        /// Sets the file buttons and returns the file status text, or null when nothing should
        /// replace the normal message. Size is shown rounded up to KB, so 1,025 bytes gives 2 KB.
        /// Progress is Offset * 100 / Size, so 12,288 of 24,576 gives 50%, and an empty file shows
        /// 100%.
        /// </summary>
        string RenderFiles()
        {
            bool connected = InCall && current.State != "request"; bool active = TransferActive();
            pasteFile.Visible = connected && !active; pasteFile.Enabled = pending == null;
            saveFile.Visible = connected && transfer != null && !transfer.Outgoing && transfer.State == "offered";
            cancelFile.Visible = connected && active; saveFile.Enabled = cancelFile.Enabled = pending == null;
            if (!connected) return null;
            if (transferMessage != null && DateTime.UtcNow < transferMessageUntil) return transferMessage;
            if (!active) return null;
            if (transfer.State == "offered") return transfer.Outgoing ? "Dosya onayı bekleniyor." : transfer.Name + " · " + ((transfer.Size + 1023) / 1024) + " KB";
            return "Dosya aktarılıyor · " + (transfer.Size == 0 ? 100 : transfer.Offset * 100 / transfer.Size) + "%";
        }

        /// <summary>
        /// A team member answers an invitation or leaves the team, while an owner opens the member
        /// dialog. Declining an invitation with No is sent as teamLeave, and Cancel does nothing.
        /// The session is checked again after the dialog before anything is sent.
        /// </summary>
        async Task ManageTeam()
        {
            var info = team; string previousToken = token;
            if (info == null || accountUsername.Length == 0 || InCall) return;
            string action = null, username = null, displayName = null, newPassword = null;
            if (!string.IsNullOrEmpty(info.Owner)) {
                bool leaving = info.Accepted;
                string question = leaving
                    ? info.Owner + " ekibinden ayrılmak istiyor musunuz? Kişisel listelerinize geri dönersiniz."
                    : info.Owner + " sizi ekibine davet etti. Kabul ederseniz bu ekibin cihaz listelerini görürsünüz.";
                var choice = MessageBox.Show(this, question, leaving ? "BT ekibinden ayrıl" : "Ekip daveti",
                    leaving ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if ((leaving && choice != DialogResult.Yes) || choice == DialogResult.Cancel) return;
                action = (!leaving && choice == DialogResult.Yes) ? "teamAccept" : "teamLeave";
            } else {
                using (var dialog = new TeamMembersDialog(info)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    action = dialog.Action; username = dialog.Username; displayName = dialog.DisplayName; newPassword = dialog.Password;
                }
            }
            if (previousToken != token || InCall || accountUsername.Length == 0) return;
            await AccountContacts(action, null, null, username, displayName, newPassword);
        }

        string MaintenancePath { get { return Path.Combine(DataPath, "maintenance.dat"); } }
        /// <summary>
        /// Wires the maintenance buttons and loads stored credentials, keeping up to 32 rows that
        /// have a positive account ID and a username. Any storage or format error clears the set,
        /// and nothing is loaded with a local relay.
        /// </summary>
        void InitializeMaintenance()
        {
            maintenanceButton.Click += async (s, e) => await EditMaintenance();
            maintenanceConnect.Click += (s, e) => RequestMaintenance();
            maintenanceManage.Click += (s, e) => ManageMaintenance();
            if (api.IsLocal) return;
            try {
                if (!File.Exists(MaintenancePath)) return;
                byte[] encrypted = File.ReadAllBytes(MaintenancePath);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var rows = new JavaScriptSerializer().Deserialize<MaintenanceCredential[]>(System.Text.Encoding.UTF8.GetString(decrypted));
                foreach (var row in (rows ?? new MaintenanceCredential[0]).Take(32))
                    if (row != null && row.AccountId > 0 && !string.IsNullOrEmpty(row.Username)) maintenance[row.AccountId] = row;
            } catch (Exception exception) { if (!MaintenanceStorageError(exception)) throw; maintenance.Clear(); }
        }

        /// <summary>
        /// Exception types treated as storage or format failures. The same list also decides which
        /// proof check failures count as a plain mismatch.
        /// </summary>
        static bool MaintenanceStorageError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException || error is CryptographicException
                || error is ArgumentException || error is InvalidOperationException || error is FormatException;
        }

        /// <summary>
        /// Writes all credentials as JSON protected for the current user. Errors propagate so
        /// callers can roll back.
        /// </summary>
        void SaveMaintenance()
        {
            if (api.IsLocal) return;
            Directory.CreateDirectory(DataPath);
            string json = new JavaScriptSerializer().Serialize(maintenance.Values.ToArray());
            WriteLocal(MaintenancePath, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Returns an empty string when there are no credentials. Otherwise it returns the base64
        /// modulus and exponent joined by a dot, the format SealMaintenance splits. The key pair is
        /// created in memory, so each run makes a new one and announces it at registration.
        /// </summary>
        string MaintenancePublicKey()
        {
            if (maintenance.Count == 0) return "";
            if (maintenanceRSA == null) maintenanceRSA = new RSACng(2048);
            var key = maintenanceRSA.ExportParameters(false);
            return Convert.ToBase64String(key.Modulus) + "." + Convert.ToBase64String(key.Exponent);
        }

        /// <summary>
        /// Host only: stores a maintenance password for the connected peer's account and publishes
        /// the change. Input is paused during the dialog and the credential is created off the UI
        /// thread. Afterwards the call is checked again, the 32-row limit is enforced, and a failed
        /// save restores the previous row before the error is reported.
        /// </summary>
        async Task EditMaintenance()
        {
            if (!InCall || !current.IsHost || current.State == "request" || current.PeerAccountID < 1 || pending != null || !current.MaintenanceSupported) return;
            long accountId = current.PeerAccountID; string name = current.PeerUser;
            string callID = current.CallID; int publishedGeneration = generation;
            bool oldPause = pauseRemoteInput; pauseRemoteInput = true;
            try {
                string value;
                using (Desktop.LocalActionGuard guard = new Desktop.LocalActionGuard()) using (var dialog = new MaintenancePasswordDialog(maintenanceButton.Text, name, true)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    value = dialog.Password;
                }
                var row = await Task.Run(() => MaintenanceCredential.Create(accountId, name, value));
                if (publishedGeneration != generation || !InCall || current.CallID != callID || current.PeerAccountID != accountId || pending != null) return;
                if (!maintenance.ContainsKey(accountId) && maintenance.Count >= 32) { Render("Bakım izni sınırına ulaşıldı."); return; }
                // The previous row travels with the publish command so Poll can roll back if the
                // server rejects it.
                maintenance.TryGetValue(accountId, out var previous); maintenance[accountId] = row;
                try { SaveMaintenance(); } catch { if (previous == null) maintenance.Remove(accountId); else maintenance[accountId] = previous; throw; }
                PublishMaintenance("Bakım izni sunucuda kontrol ediliyor…", callID, accountId, previous);
            } catch (Exception exception) { if (!MaintenanceStorageError(exception)) throw; if (!closing) Render("Bakım parolası kaydedilemedi."); }
            finally { pauseRemoteInput = oldPause; }
        }

        void PublishMaintenance(string message, string call = null, long accountId = 0, MaintenanceCredential prior = null)
        { pending = new Command { Action="maintenancePublish", CallID=call, MaintenanceAccount=accountId, PreviousMaintenance=prior }; SetAccountNotice(message, false); Render(message); KickPoll(); }

        /// <summary>
        /// Lists the stored credentials and removes the one chosen, then saves and publishes the
        /// smaller set. Revoking is offered only while registered and outside a call, and a failed
        /// save puts the row back.
        /// </summary>
        void ManageMaintenance()
        {
            // A local dialog is already open.
            if (pauseRemoteInput) return;
            bool canRevoke = !InCall && pending == null && current != null;
            pauseRemoteInput = true;
            try {
                using (Desktop.LocalActionGuard guard = new Desktop.LocalActionGuard()) using (var manage = new MaintenanceGrantsDialog(maintenance.Values.OrderBy(row => row.Username).ToArray(), canRevoke)) {
                    if (manage.ShowDialog(this) != DialogResult.OK || InCall || pending != null || current == null) return;
                    var selected = manage.Selected;
                    if (selected == null || !maintenance.Remove(selected.AccountId)) return;
                    try { SaveMaintenance(); } catch (Exception storage) {
                        maintenance[selected.AccountId] = selected; if (!MaintenanceStorageError(storage)) throw;
                        SetAccountNotice("Bakım izni kaldırılamadı.", true); return;
                    }
                    PublishMaintenance("Bakım izni kaldırıldı.");
                }
            } finally { pauseRemoteInput = false; }
        }

        /// <summary>
        /// Sends a maintenance request to the selected or typed ID. It needs sign-in and server
        /// support; the password is asked for and queued, and Poll seals it before sending.
        /// </summary>
        void RequestMaintenance()
        {
            if (current == null || InCall || pending != null || token == null || accountUsername.Length == 0 || !current.MaintenanceSupported) return;
            var selected = SelectedContact(); string id = NormalizePairing(selected == null ? remoteID.Text : selected.ID);
            if (!ValidPairing(id)) { SetAccountNotice("Bakım isteği göndermek için karşı ID’yi girin.", true); return; }
            string previousToken = token;
            using (var dialog = new MaintenancePasswordDialog("Bakım isteği gönder", FormatPairing(id))) {
                if (dialog.ShowDialog(this) != DialogResult.OK || token != previousToken || InCall || pending != null) return;
                pending = new Command { Action="maintenanceInvite", ID=id, Password=dialog.Password };
                SetAccountNotice("Bakım isteği gönderiliyor…", false); Render("Bakım isteği gönderiliyor…"); KickPoll();
            }
        }

        /// <summary>
        /// Encrypts "nonce:password" to the remote device's 2048-bit RSA key with OAEP SHA-256. The
        /// key must be a base64 modulus and exponent separated by a dot and the nonce exactly 32
        /// characters, and the plain bytes are zeroed afterwards.
        /// </summary>
        internal static string SealMaintenance(string publicKey, string nonce, string password)
        {
            string[] parts = publicKey.Split('.');
            if (parts.Length != 2 || nonce.Length != 32) throw new CryptographicException("Invalid maintenance challenge.");
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(nonce + ":" + password);
            try {
                using (var rsa = new RSACng()) {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(parts[0]), Exponent = Convert.FromBase64String(parts[1]) });
                    if (rsa.KeySize != 2048) throw new CryptographicException("Invalid maintenance key.");
                    return Convert.ToBase64String(rsa.Encrypt(bytes, RSAEncryptionPadding.OaepSHA256));
                }
            } finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Decrypts a proof with this device's private key, decodes it as strict UTF-8, checks the
        /// nonce prefix and compares the rest with the stored credential. Decryption and decoding
        /// errors give false, and other errors propagate.
        /// </summary>
        internal static bool CheckMaintenance(RSA rsa, MaintenanceCredential row, string nonce, string proof)
        {
            try {
                byte[] bytes = rsa.Decrypt(Convert.FromBase64String(proof), RSAEncryptionPadding.OaepSHA256);
                try {
                    string value = new System.Text.UTF8Encoding(false, true).GetString(bytes);
                    string prefix = nonce + ":"; return value.StartsWith(prefix, StringComparison.Ordinal) && row.Matches(value.Substring(prefix.Length));
                } finally { Array.Clear(bytes, 0, bytes.Length); }
            } catch (Exception error) {
                if (!MaintenanceStorageError(error)) throw; return false;
            }
        }

        /// <summary>
        /// Checks a maintenance proof off the UI thread. It returns false without a key,
        /// credential, proof or nonce, and also if the credential was replaced or removed while the
        /// check ran.
        /// </summary>
        async Task<bool> VerifyMaintenance(Reply reply)
        {
            if (maintenanceRSA == null || reply.PeerAccountID < 1 || !maintenance.TryGetValue(reply.PeerAccountID, out var row)
                || string.IsNullOrEmpty(reply.MaintenanceProof) || string.IsNullOrEmpty(reply.MaintenanceNonce)) return false;
            var rsa = maintenanceRSA;
            bool valid = await Task.Run(() => CheckMaintenance(rsa, row, reply.MaintenanceNonce, reply.MaintenanceProof));
            return valid && maintenance.TryGetValue(reply.PeerAccountID, out var stored) && ReferenceEquals(stored, row);
        }

        /// <summary>
        /// The set-password button is offered only to the host of a connected call with a known
        /// peer account, and its label changes when a credential already exists.
        /// </summary>
        void RenderMaintenance(bool ready, bool connected)
        {
            bool supported = current != null && current.MaintenanceSupported;
            bool configured = supported && current.PeerAccountID != 0 && maintenance.ContainsKey(current.PeerAccountID);
            maintenanceButton.Visible = supported && connected && current.IsHost && current.PeerAccountID != 0; maintenanceButton.Enabled = pending == null;
            maintenanceButton.Text = configured ? "Bakım parolasını değiştir" : "Bakım parolası belirle";
            maintenanceManage.Visible = ready && maintenance.Count > 0;
            maintenanceManage.Enabled = pending == null;
            maintenanceConnect.Visible = ready && supported && accountUsername.Length > 0;
            maintenanceConnect.Enabled = pending == null;
        }

        /// <summary>
        /// Builds the bottom bar with the version, the support link, the update buttons and the
        /// update status.
        /// </summary>
        Control CreateVersionBar()
        {
            var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 35, ColumnCount = 2, RowCount = 1, Padding = new Padding(7, 1, 12, 0), BackColor = Color.FromArgb(241, 245, 249) };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var leftGroup = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            var support = new LinkLabel { AutoSize = true, Text = "support.example", Margin = new Padding(8, 8, 6, 0) };
            support.LinkClicked += (s, e) => {
                 try { using (Process.Start(new ProcessStartInfo("https://support.example") { UseShellExecute = true })) { } }
                catch (Win32Exception) { SetUpdateStatus("Web adresi açılamadı."); }
            };
            var brandFont = new Font(Font, FontStyle.Bold);
            var brand = new Label { AutoSize = true, Text = "GARLAVEX", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(8, 58, 102), Font = brandFont, Margin = new Padding(8, 0, 0, 0) };
            bar.Disposed += (s, e) => brandFont.Dispose();
            updateButton.Visible = false; showUpdateFile.Visible = false;
            updateButton.Click += async (s, e) => await InstallUpdate();
            // Opens Explorer with the verified package selected. A failure shows the Windows error
            // code.
            showUpdateFile.Click += (s, e) => { try { using (Process.Start("explorer.exe", "/select,\"" + verifiedUpdatePath + "\"")) { } } catch (Win32Exception exception) { SetUpdateStatus("Dosya Gezgini açılamadı. Windows kodu: " + exception.NativeErrorCode); } };
            leftGroup.Controls.AddRange(new Control[] { LabelFor("Sürüm " + installedVersion.ToString(3)), support, updateButton, showUpdateFile, updateStatus });
            bar.Controls.Add(leftGroup, 0, 0);
            bar.Controls.Add(brand, 1, 0);
            return bar;
        }

        /// <summary>
        /// Update client that does not follow redirects, sends no Windows credentials and gives up
        /// after 30 s.
        /// </summary>
        static HttpClient UpdateClient()
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false });
            client.Timeout = TimeSpan.FromSeconds(30);
            return client;
        }

        /// <summary>
        /// Fetches a manifest of at most 4 KB when idle and outside a call. The next check is set 5
        /// min ahead before the request, so a failure retries then; success moves it to 1 h. Only
        /// network, timeout and parse errors are tolerated.
        /// </summary>
        async Task CheckForUpdate()
        {
            if (api.IsLocal || closing || updating || InCall || DateTime.UtcNow < nextUpdateCheck) return;
            nextUpdateCheck = DateTime.UtcNow.AddMinutes(5);
            try {
                using (var client = UpdateClient())
                using (var request = new HttpRequestMessage(HttpMethod.Get, UpdateRoot + "latest.json")) {
                    client.MaxResponseContentBufferSize = 4096;
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await client.SendAsync(request)) {
                        if (closing || IsDisposed || !response.IsSuccessStatusCode) return;
                        string json = await response.Content.ReadAsStringAsync();
                        if (closing || IsDisposed) return;
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
                        var manifest = serializer.Deserialize<UpdateManifest>(json);
                        availableUpdate = manifest != null && manifest.IsNewerThan(installedVersion) ? manifest : null;
                        // Once a package has been verified, its status text is kept.
                        if (verifiedUpdatePath == null) SetUpdateStatus(availableUpdate == null ? "" : availableUpdate.Version + " hazır");
                        nextUpdateCheck = DateTime.UtcNow.AddHours(1);
                        RenderUpdate();
                    }
                }
            } catch (Exception exception) {
                if (!(exception is HttpRequestException || exception is TaskCanceledException
                    || exception is ArgumentException || exception is InvalidOperationException)) throw;
            }
        }

        void RenderUpdate()
        {
            updateButton.Visible = availableUpdate != null; updateButton.Enabled = !InCall && pending == null && !updating;
            showUpdateFile.Visible = verifiedUpdatePath != null; showUpdateFile.Enabled = !InCall && pending == null && !updating;
        }

        void SetUpdateStatus(string message)
        {
            updateStatus.Text = message; tooltip.SetToolTip(updateStatus, message);
        }

        /// <summary>
        /// Downloads the package into a fresh folder, checks its exact size and SHA-256, writes it,
        /// checks its assembly version, marks it as downloaded and hands it to the portable
        /// updater, then exits. failure holds the message for the stage in progress. Unless the
        /// package is kept, finally deletes it and its folder.
        /// </summary>
        async Task InstallUpdate()
        {
            var update = availableUpdate; if (update == null || updating || InCall || pending != null) return;
            updating = true; SetUpdateStatus("Güncelleme indiriliyor…"); RenderUpdate();
            string updateFolder = null, updatePath = null; bool keepUpdate = false;
            string failure = "Güncelleme klasörü oluşturulamadı.";
            try {
                updateFolder = Path.Combine(DataPath, "updates", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(updateFolder);
                updatePath = Path.Combine(updateFolder, update.FileName);
                using (var client = UpdateClient())
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    UpdateRoot + Uri.EscapeDataString(update.FileName) + "?sha256=" + update.Sha256)) {
                    failure = "Güncelleme indirilemedi. Bağlantıyı kontrol edip tekrar deneyin.";
                    // The response buffer limit equals the declared size, so a larger body fails
                    // the download.
                    client.MaxResponseContentBufferSize = update.Size;
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await client.SendAsync(request)) {
                        if (closing || IsDisposed) return;
                        if (!response.IsSuccessStatusCode) {
                            SetUpdateStatus("Sunucu güncelleme dosyasını vermedi (HTTP " + (int)response.StatusCode + ").");
                            return;
                        }
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                        if (closing || IsDisposed) return;
                        failure = "İndirilen dosyanın boyutu veya SHA-256 özeti eşleşmedi.";
                        using (var hash = SHA256.Create()) {
                            string actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
                            if (bytes.LongLength != update.Size
                                || !string.Equals(actual, update.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException();
                        }
                        failure = "Güncelleme dosyası Windows profilinize yazılamadı.";
                        WriteLocal(updatePath, bytes);
                    }
                }
                failure = "İndirilen uygulamanın sürümü doğrulanamadı.";
                // The manifest version has three parts, so ".0" is appended to compare it with the
                // assembly version; "2.4.1" must match 2.4.1.0.
                if (AssemblyName.GetAssemblyName(updatePath).Version != new Version(update.Version + ".0"))
                    throw new InvalidDataException();
                if (closing || IsDisposed) return;
                failure = "Windows indirme güvenlik işaretini kaydedemedi.";
                MarkInternetDownload(updatePath);
                keepUpdate = true;
                verifiedUpdatePath = updatePath;
                // A call or action began during the download, so the package is kept for later and
                // installation waits.
                if (InCall || pending != null) {
                    SetUpdateStatus("Paket hazır. Güncellemeden önce oturumu kapatın.");
                    return;
                }
                failure = "Güncelleme mevcut EXE’nin yanına kurulamadı. Dosyayı göster ile doğrulanmış paketi açabilirsiniz.";
                PortableUpdate.Start(updatePath, update.Sha256, Handle);
                // Once handed to the updater, the package is no longer kept as pending here.
                verifiedUpdatePath = null;
                keepUpdate = false;
                ExitApplication();
            } catch (Exception exception) {
                if (!(exception is IOException || exception is InvalidDataException || exception is BadImageFormatException
                    || exception is UnauthorizedAccessException || exception is HttpRequestException
                    || exception is TaskCanceledException || exception is InvalidOperationException
                    || exception is Win32Exception || exception is SecurityException)) throw;
                var native = exception as Win32Exception;
                if (!closing && !IsDisposed)
                    SetUpdateStatus(native == null ? failure : failure + " Windows kodu: " + native.NativeErrorCode);
            } finally {
                if (!keepUpdate && updateFolder != null) {
                    try {
                        if (updatePath != null) File.Delete(updatePath);
                        if (Directory.Exists(updateFolder)) Directory.Delete(updateFolder);
                    } catch (Exception cleanup) { if (!(cleanup is IOException || cleanup is UnauthorizedAccessException)) throw; }
                }
                updating = false; if (!closing && !IsDisposed) RenderUpdate();
            }
        }

        /// <summary>
        /// Writes a Zone.Identifier alternate data stream onto the file, which Windows reads as the
        /// mark of a downloaded file. If the stream cannot be opened, the error is thrown with the
        /// Windows error code.
        /// </summary>
        internal static void MarkInternetDownload(string path)
        {
            string stream = path + ":Zone.Identifier";
            using (var handle = CreateFileW(stream, 0x40000000, 0, IntPtr.Zero, 2, 0x80, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                using (var writer = new FileStream(handle, FileAccess.Write)) {
                    byte[] marker = System.Text.Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    writer.Write(marker, 0, marker.Length);
                }
            }
        }

        /// <summary>
        /// The native CreateFileW call opens the named stream path, and SetLastError keeps its
        /// error for the Win32Exception.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string path, uint access, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flags, IntPtr templateFile);
    }
}
