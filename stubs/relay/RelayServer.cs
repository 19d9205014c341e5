// A stand-in for the product's relay server, not the real one: one process, all state in memory
// under one lock, answering the JSON actions that src/SupportForm.cs sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garlavex.Relay
{
    sealed class RelayServer : IDisposable
    {
        const int MaxBody = 1 << 20;
        const int MaxJson = 8 << 20;
        const int ChunkBytes = 24 << 10;
        // Flow control: a host frame is taken only while the viewer has fewer than this many
        // frames, and at most this much tile text, unacknowledged.
        const int MaxFrames = 4;
        const long MaxFrameText = 3L << 20;
        const int MaxInputs = 256;
        static readonly TimeSpan Silence = TimeSpan.FromSeconds(30);
        static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(5);
        const string Pairing = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        const string BadPairing = "ID veya parola hatalı.";
        const string BadLogin = "E-posta veya parola hatalı.";
        const string NoMaintenance = "Bu cihaz için bakım izniniz yok veya cihaz çevrimdışı.";
        static readonly HashSet<string> Actions = new HashSet<string> {
            "logout", "tick", "invite", "acceptView", "acceptFull", "grant", "revoke", "close",
            "offerFile", "acceptFile", "cancelFile", "emailSignupStart", "emailLoginStart", "emailConfirm",
            "signout", "contacts", "saveContact", "renameContact", "renameAuthorized", "deleteContact",
            "deleteAuthorized", "teamCreate", "teamRemove", "teamAccept", "teamLeave",
            "maintenancePublish", "maintenanceChallenge", "maintenanceInvite", "maintenanceVerify" };

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        readonly Dictionary<string, string> idByKey = new Dictionary<string, string>();
        // Device records outlive registrations, so contacts can show a device's maintenance grants
        // while it is offline. Token == null means offline.
        readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, EmailCode> challenges = new Dictionary<string, EmailCode>();
        readonly Dictionary<string, string> lastCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Ticket> nonces = new Dictionary<string, Ticket>();
        long nextAccount = 1001;
        volatile bool stopped;

        internal RelayServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/";
            // The wildcard host answers on every address of the machine, whatever host name the
            // request uses, so that a copy on another machine can reach it too.
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Relay listener" }.Start();
        }

        internal string Address { get; }

        internal string CodeFor(string email)
        {
            lock (gate) return email != null && lastCodes.TryGetValue(email.Trim(), out var code) ? code : null;
        }

        internal void SetPlan(string username, string plan, int capacity)
        {
            lock (gate)
            {
                if (!accounts.TryGetValue(username ?? "", out var account)) throw new ArgumentException("No such account: " + username);
                account.Plan = plan ?? "";
                account.Capacity = Math.Max(0, capacity);
            }
        }

        public void Dispose()
        {
            stopped = true;
            try { listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        void Listen()
        {
            while (!stopped)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception)
                {
                    if (stopped || !listener.IsListening) return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            try
            {
                var answer = new Dictionary<string, object>();
                int status = 200;
                // The whole body is read even when too large: answering early makes the client see
                // a reset connection instead of the 413.
                var body = new MemoryStream();
                var buffer = new byte[65536];
                int count;
                while ((count = context.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                    if (body.Length <= MaxBody) body.Write(buffer, 0, count);
                var serializer = new JavaScriptSerializer { MaxJsonLength = MaxJson };
                if (context.Request.HttpMethod != "POST") { status = 405; answer["Error"] = "Yalnızca POST kabul edilir."; }
                else if (body.Length > MaxBody) { status = 413; answer["Error"] = "İstek çok büyük."; }
                else
                {
                    IDictionary<string, object> request = null;
                    try { request = serializer.DeserializeObject(Encoding.UTF8.GetString(body.ToArray())) as IDictionary<string, object>; }
                    catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { }
                    if (request == null) { status = 400; answer["Error"] = "İstek okunamadı."; }
                    else answer = Handle(request);
                }
                byte[] bytes = new UTF8Encoding(false).GetBytes(serializer.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception error)
            {
                if (!stopped) Console.Error.WriteLine("Relay request failed: " + error);
                try { context.Response.Abort(); }
                catch (Exception) { }
            }
        }

        Dictionary<string, object> Handle(IDictionary<string, object> q)
        {
            string action = Text(q, "action");
            lock (gate)
            {
                try
                {
                    DateTime now = DateTime.UtcNow;
                    Sweep(now);
                    if (action == "register") return Register(q, now);
                    if (!Actions.Contains(action)) throw new Refusal("Bilinmeyen işlem.");
                    if (!devices.TryGetValue(Text(q, "id"), out var d) || d.Token == null || d.Token != Text(q, "token"))
                        return new Dictionary<string, object> { ["State"] = "unregistered" };
                    d.Heard = now;
                    switch (action)
                    {
                        case "logout": End(d); return new Dictionary<string, object> { ["State"] = "unregistered" };
                        case "tick": Tick(d, q); return Build(d);
                        case "invite": Invite(d, q); return Build(d);
                        case "acceptView": case "acceptFull": case "grant": case "revoke": Approve(d, q, action); return Build(d);
                        case "close":
                            if (d.Call != null && (Text(q, "callID").Length == 0 || Text(q, "callID") == d.Call.ID)) Close(d.Call);
                            return Build(d);
                        case "offerFile": case "acceptFile": case "cancelFile": FileAction(d, q, action); return Build(d);
                        case "emailSignupStart": case "emailLoginStart": case "emailConfirm": return Email(d, q, action, now);
                        case "signout": d.Account = null; return Build(d);
                        case "maintenancePublish": Publish(d, q); return Build(d);
                        case "maintenanceChallenge": return Challenge(d, q);
                        case "maintenanceInvite": MaintenanceInvite(d, q); return Build(d);
                        case "maintenanceVerify": Verify(d, q); return Build(d);
                        default: return Lists(d, q, action);
                    }
                }
                catch (Refusal refusal)
                {
                    return new Dictionary<string, object> { ["Error"] = refusal.Message };
                }
            }
        }

        // ---- Registrations and calls ----

        Dictionary<string, object> Register(IDictionary<string, object> q, DateTime now)
        {
            string key = Text(q, "deviceKey");
            if (key.Length == 0) throw new Refusal("Cihaz anahtarı eksik.");
            if (!idByKey.TryGetValue(key, out var id))
            {
                do id = RandomText(8, Pairing); while (devices.ContainsKey(id));
                idByKey[key] = id;
                devices[id] = new Device { ID = id };
            }
            var d = devices[id];
            if (d.Token != null) End(d);
            d.Token = RandomText(32, Letters);
            d.Password = RandomText(8, Pairing);
            d.Heard = now;
            d.MaintenanceKey = Text(q, "maintenanceKey");
            d.MaintenanceIDs = Ids(Get(q, "maintenanceIDs"));
            var reply = Build(d);
            reply["Version"] = 3;
            reply["Token"] = d.Token;
            return reply;
        }

        void Sweep(DateTime now)
        {
            foreach (var d in devices.Values.Where(d => d.Token != null && now - d.Heard > Silence).ToList()) End(d);
            foreach (var key in challenges.Where(c => c.Value.Expires < now).Select(c => c.Key).ToList()) challenges.Remove(key);
        }

        // Ends a registration: its call closes for the peer and its account session ends.
        void End(Device d)
        {
            if (d.Call != null) Close(d.Call);
            d.Token = d.Password = d.Notice = null;
            d.Account = null;
            foreach (var key in challenges.Where(c => c.Value.Device == d).Select(c => c.Key).ToList()) challenges.Remove(key);
            foreach (var key in nonces.Where(n => n.Value.Requester == d).Select(n => n.Key).ToList()) nonces.Remove(key);
        }

        static void Close(Call c)
        {
            c.Host.Call = null;
            c.Viewer.Call = null;
        }

        static Call OwnCall(Device d, IDictionary<string, object> q)
        {
            if (d.Call == null || d.Call.ID != Text(q, "callID")) throw new Refusal("Bağlantı bulunamadı.");
            return d.Call;
        }

        static bool Live(Call c) { return c.State == "view" || c.State == "control"; }

        void Invite(Device d, IDictionary<string, object> q)
        {
            string remote = Normalize(Text(q, "remoteID"));
            if (remote == d.ID) throw new Refusal("Kendi cihazınıza bağlanamazsınız.");
            if (d.Call != null) throw new Refusal("Zaten bir bağlantıdasınız.");
            // Unknown, offline and wrong password share one message, so IDs cannot be probed.
            if (!devices.TryGetValue(remote, out var host) || host.Token == null || host.Password != Normalize(Text(q, "password")))
                throw new Refusal(BadPairing);
            if (host.Call != null) throw new Refusal("Karşı cihaz başka bir bağlantıda.");
            Start(host, d, "request");
        }

        Call Start(Device host, Device viewer, string state)
        {
            var c = new Call { ID = RandomText(16, Letters), Host = host, Viewer = viewer, State = state };
            host.Call = viewer.Call = c;
            return c;
        }

        static void Approve(Device d, IDictionary<string, object> q, string action)
        {
            var c = OwnCall(d, q);
            if (c.Host != d) throw new Refusal("Bu işlemi yalnızca ekranını paylaşan taraf yapabilir.");
            bool accept = action == "acceptView" || action == "acceptFull";
            if (accept ? c.State != "request" : !Live(c)) throw new Refusal("Bağlantı bu işlem için uygun durumda değil.");
            c.State = action == "acceptView" || action == "revoke" ? "view" : "control";
            if (c.State != "control") c.Inputs.Clear();
        }

        void Tick(Device d, IDictionary<string, object> q)
        {
            var c = d.Call;
            // Data of a call that has already ended or changed is dropped.
            if (c == null || c.ID != Text(q, "callID")) return;
            bool host = c.Host == d;
            if (Get(q, "file") is IDictionary<string, object> packet && c.File != null && c.File.State == "transfer" && Text(packet, "ID") == c.File.ID)
                Chunk(c.File, d, packet);
            if (host && Live(c)) TakeFrame(c, q);
            if (host) return;
            long ack = Number(Get(q, "ack"));
            while (c.Frames.Count > 0 && c.Frames[0].Number <= ack)
            {
                c.FrameText -= c.Frames[0].Text;
                c.Frames.RemoveAt(0);
            }
            if (c.State != "control") return;
            foreach (var input in List(Get(q, "inputs")).OfType<IDictionary<string, object>>())
            {
                if (c.Inputs.Count >= MaxInputs) break;
                c.Inputs.Add(new Dictionary<string, object> {
                    ["Kind"] = Text(input, "Kind"), ["X"] = Number(Get(input, "X")), ["Y"] = Number(Get(input, "Y")),
                    ["Delta"] = Number(Get(input, "Delta")), ["Key"] = Number(Get(input, "Key")),
                    ["Ctrl"] = Get(input, "Ctrl") is true, ["Alt"] = Get(input, "Alt") is true, ["Shift"] = Get(input, "Shift") is true });
            }
        }

        static void TakeFrame(Call c, IDictionary<string, object> q)
        {
            var tiles = List(Get(q, "tiles")).OfType<IDictionary<string, object>>()
                .Select(t => new Dictionary<string, object> { ["X"] = Number(Get(t, "X")), ["Y"] = Number(Get(t, "Y")), ["Data"] = Text(t, "Data") })
                .ToList();
            long width = Number(Get(q, "width")), height = Number(Get(q, "height"));
            if (tiles.Count == 0 || width < 1 || height < 1) return;
            long text = tiles.Sum(t => (long)((string)t["Data"]).Length);
            // Refused frames leave Sequence as it was: the host sees that and retries smaller.
            if (c.Frames.Count >= MaxFrames || c.FrameText + text > MaxFrameText) return;
            c.Sequence++;
            c.Frames.Add(new Frame { Number = c.Sequence, Tiles = tiles, Text = text });
            c.FrameText += text;
            c.Width = (int)width;
            c.Height = (int)height;
        }

        // ---- Files: one transfer per call, the relay keeps one chunk, the one at Offset ----

        void FileAction(Device d, IDictionary<string, object> q, string action)
        {
            var c = OwnCall(d, q);
            var packet = Get(q, "file") as IDictionary<string, object>;
            var t = c.File;
            if (action == "offerFile")
            {
                if (!Live(c)) throw new Refusal("Bağlantı bu işlem için uygun durumda değil.");
                if (t != null && (t.State == "offered" || t.State == "transfer")) throw new Refusal("Başka bir dosya aktarımı sürüyor.");
                string name = Text(packet, "Name").Trim();
                long size = Number(Get(packet, "Size"));
                if (name.Length == 0 || size < 0) throw new Refusal("Dosya bilgisi geçersiz.");
                c.File = new Transfer { ID = RandomText(12, Letters), Name = name, Size = size, State = "offered", Sender = d };
                return;
            }
            if (t == null || Text(packet, "ID") != t.ID) throw new Refusal("Dosya aktarımı bulunamadı.");
            if (action == "cancelFile")
            {
                // Cancelling a finished transfer changes nothing.
                if (t.State == "offered" || t.State == "transfer") { t.State = "cancelled"; t.Chunk = null; }
                return;
            }
            if (t.Sender == d) throw new Refusal("Dosyayı yalnızca alıcı kabul edebilir.");
            if (t.State != "offered") throw new Refusal("Dosya teklifi artık geçerli değil.");
            t.State = t.Size == 0 ? "complete" : "transfer";
        }

        static void Chunk(Transfer t, Device d, IDictionary<string, object> packet)
        {
            long offset = Number(Get(packet, "Offset"));
            if (t.Sender == d)
            {
                string data = Text(packet, "Data");
                // Only the chunk at the current Offset is kept; a resent older chunk is ignored.
                if (t.Chunk != null || offset != t.Offset || data.Length == 0) return;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(data); }
                catch (FormatException) { throw new Refusal("Dosya parçası geçersiz."); }
                if (bytes.Length == 0 || bytes.Length > ChunkBytes || offset + bytes.Length > t.Size) throw new Refusal("Dosya parçası geçersiz.");
                t.Chunk = data;
                t.ChunkLength = bytes.Length;
                return;
            }
            // The receiver reports the bytes it has written: past the kept chunk, Offset moves on.
            if (t.Chunk == null || offset < t.Offset + t.ChunkLength) return;
            t.Offset += t.ChunkLength;
            t.Chunk = null;
            if (t.Offset == t.Size) t.State = "complete";
        }

        // ---- Accounts ----

        Dictionary<string, object> Email(Device d, IDictionary<string, object> q, string action, DateTime now)
        {
            EmailCode code;
            if (action == "emailConfirm")
            {
                if (!challenges.TryGetValue(Text(q, "emailChallenge"), out code) || code.Device != d)
                    throw new Refusal("Doğrulama bulunamadı veya süresi doldu. Yeniden başlayın.");
                challenges.Remove(Text(q, "emailChallenge"));
                if (Text(q, "emailCode").Trim() != code.Code)
                {
                    // A fresh challenge for the same code: a stale prompt cannot retry the old one.
                    string next = RandomText(32, Letters);
                    challenges[next] = code;
                    d.Notice = "Kod eşleşmedi.";
                    var retry = Build(d);
                    retry["EmailChallenge"] = next;
                    retry["EmailAddress"] = code.Email;
                    return retry;
                }
                var account = code.Account;
                if (account == null)
                {
                    if (accounts.ContainsKey(code.Email)) throw new Refusal("Bu e-posta adresi zaten kayıtlı.");
                    account = new Account { Id = nextAccount++, Email = code.Email, DisplayName = code.DisplayName, Salt = code.Salt, Hash = code.Hash };
                    accounts[account.Email] = account;
                }
                d.Account = account;
                return Build(d);
            }
            string email = Text(q, "username").Trim();
            string password = Text(q, "password");
            code = new EmailCode { Device = d, Expires = now + CodeLife, Code = RandomText(6, "0123456789") };
            if (action == "emailLoginStart")
            {
                if (!accounts.TryGetValue(email, out code.Account) || Hash(code.Account.Salt, password) != code.Account.Hash) throw new Refusal(BadLogin);
                code.Email = code.Account.Email;
            }
            else
            {
                code.Email = email;
                code.Salt = RandomText(16, Letters);
                code.Hash = Hash(code.Salt, password);
                code.DisplayName = Text(q, "displayName").Trim();
                NewAccountCheck(email, password);
            }
            string token = RandomText(32, Letters);
            challenges[token] = code;
            lastCodes[code.Email] = code.Code;
            Console.WriteLine("Relay stand-in e-mail to " + code.Email + ": code " + code.Code);
            // No Notice here: the client takes one in this reply for an error.
            var reply = Build(d, false);
            reply["EmailChallenge"] = token;
            reply["EmailAddress"] = code.Email;
            return reply;
        }

        void NewAccountCheck(string email, string password)
        {
            int at = email.IndexOf('@');
            if (email.Length > 254 || at < 1 || at != email.LastIndexOf('@') || email.IndexOf('.', at) < at + 2
                || email.EndsWith(".", StringComparison.Ordinal) || email.Any(char.IsWhiteSpace))
                throw new Refusal("Geçerli bir e-posta adresi girin.");
            if (password.Length == 0) throw new Refusal("Parola boş olamaz.");
            if (accounts.ContainsKey(email)) throw new Refusal("Bu e-posta adresi zaten kayıtlı.");
        }

        static Account Owner(Account a) { return a.Owner != null && a.Accepted ? a.Owner : a; }

        Dictionary<string, object> Lists(Device d, IDictionary<string, object> q, string action)
        {
            var a = SignedIn(d);
            var lists = Owner(a);
            string remote = Normalize(Text(q, "remoteID"));
            var entries = action.EndsWith("Authorized", StringComparison.Ordinal) ? lists.Authorized : lists.Contacts;
            var entry = entries.FirstOrDefault(e => e.ID == remote);
            switch (action)
            {
                case "saveContact":
                    if (!ValidPairing(remote)) throw new Refusal("Geçersiz cihaz ID’si.");
                    if (entry == null) entries.Add(entry = new Entry { ID = remote, Name = "" });
                    entry.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    break;
                case "renameContact": case "renameAuthorized":
                    string alias = Text(q, "alias").Trim();
                    if (entry == null) throw new Refusal("Cihaz listede bulunamadı.");
                    if (alias.Length > 80) throw new Refusal("Cihaz adı en fazla 80 karakter olabilir.");
                    entry.Name = alias;
                    break;
                case "deleteContact": case "deleteAuthorized":
                    entries.Remove(entry);
                    break;
                case "teamCreate":
                    if (a.Owner != null || a.Plan.Length == 0 || a.Capacity < 1) throw new Refusal("Alt kullanıcı eklemek için ücretli bir paket gerekir.");
                    if (a.Members.Count >= a.Capacity) throw new Refusal("Paketinizdeki alt kullanıcı sınırına ulaşıldı.");
                    string email = Text(q, "username").Trim(), password = Text(q, "newPassword"), display = Text(q, "displayName").Trim();
                    NewAccountCheck(email, password);
                    string salt = RandomText(16, Letters);
                    var member = new Account { Id = nextAccount++, Email = email, DisplayName = display, Salt = salt, Hash = Hash(salt, password), Owner = a };
                    accounts[email] = member;
                    a.Members.Add(member);
                    break;
                case "teamRemove":
                    var removed = a.Members.FirstOrDefault(m => string.Equals(m.Email, Text(q, "username").Trim(), StringComparison.OrdinalIgnoreCase));
                    if (removed == null) throw new Refusal("Bu kullanıcı ekibinizde değil.");
                    Leave(removed);
                    break;
                case "teamAccept":
                    if (a.Owner == null) throw new Refusal("Bekleyen ekip daveti yok.");
                    a.Accepted = true;
                    break;
                case "teamLeave":
                    if (a.Owner == null) throw new Refusal("Bir ekibe üye değilsiniz.");
                    Leave(a);
                    break;
            }
            return WithLists(Build(d), a);
        }

        static void Leave(Account member)
        {
            member.Owner.Members.Remove(member);
            member.Owner = null;
            member.Accepted = false;
        }

        Dictionary<string, object> WithLists(Dictionary<string, object> reply, Account a)
        {
            var lists = Owner(a);
            reply["Contacts"] = lists.Contacts.Select(e => Contact(e, a)).ToArray();
            reply["Authorized"] = lists.Authorized.Select(e => Contact(e, a)).ToArray();
            var team = new Dictionary<string, object> { ["Owner"] = "", ["Plan"] = a.Plan, ["Accepted"] = false, ["Capacity"] = a.Capacity };
            team["Members"] = a.Members.Select(m => new Dictionary<string, object> { ["Username"] = m.Email, ["Accepted"] = m.Accepted }).ToArray();
            if (a.Owner != null)
            {
                team["Owner"] = a.Owner.Email;
                team["Plan"] = a.Owner.Plan;
                team["Accepted"] = a.Accepted;
            }
            reply["Team"] = team;
            return reply;
        }

        Dictionary<string, object> Contact(Entry e, Account viewer)
        {
            devices.TryGetValue(e.ID, out var device);
            return new Dictionary<string, object> {
                ["ID"] = e.ID, ["Name"] = e.Name, ["LastSeen"] = e.LastSeen, ["Online"] = device != null && device.Token != null,
                ["Maintenance"] = device != null && Allows(device, viewer) };
        }

        static bool Allows(Device d, Account a) { return d.MaintenanceKey.Length > 0 && d.MaintenanceIDs.Contains(a.Id); }

        static Account SignedIn(Device d)
        {
            return d.Account ?? throw new Refusal("Önce hesabınıza giriş yapın.");
        }

        // ---- Maintenance ----

        static void Publish(Device d, IDictionary<string, object> q)
        {
            Call c = null;
            if (Text(q, "callID").Length > 0)
            {
                c = OwnCall(d, q);
                if (c.Host != d) throw new Refusal("Bakım izni yalnızca ekranını paylaşan cihazda verilebilir.");
            }
            d.MaintenanceKey = Text(q, "maintenanceKey");
            d.MaintenanceIDs = Ids(Get(q, "maintenanceIDs"));
            var viewer = c?.Viewer.Account;
            if (viewer == null || !Allows(d, viewer)) return;
            var list = Owner(viewer).Authorized;
            var entry = list.FirstOrDefault(e => e.ID == d.ID);
            if (entry == null) list.Add(entry = new Entry { ID = d.ID, Name = "" });
            entry.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        Dictionary<string, object> Challenge(Device d, IDictionary<string, object> q)
        {
            var a = SignedIn(d);
            if (!devices.TryGetValue(Normalize(Text(q, "remoteID")), out var target) || target == d || target.Token == null || !Allows(target, a))
                throw new Refusal(NoMaintenance);
            // One outstanding nonce per requester keeps the table small.
            foreach (var key in nonces.Where(n => n.Value.Requester == d).Select(n => n.Key).ToList()) nonces.Remove(key);
            string nonce = RandomText(32, Letters);
            nonces[nonce] = new Ticket { Requester = d, Account = a, Target = target.ID };
            var reply = Build(d);
            reply["MaintenanceKey"] = target.MaintenanceKey;
            reply["MaintenanceNonce"] = nonce;
            return reply;
        }

        void MaintenanceInvite(Device d, IDictionary<string, object> q)
        {
            var a = SignedIn(d);
            string nonce = Text(q, "challenge"), remote = Normalize(Text(q, "remoteID")), proof = Text(q, "proof");
            if (!nonces.TryGetValue(nonce, out var ticket) || ticket.Requester != d || ticket.Account != a || ticket.Target != remote)
                throw new Refusal("Bakım doğrulaması geçersiz. Tekrar deneyin.");
            nonces.Remove(nonce);
            if (proof.Length == 0) throw new Refusal("Bakım doğrulaması geçersiz. Tekrar deneyin.");
            if (d.Call != null) throw new Refusal("Zaten bir bağlantıdasınız.");
            if (!devices.TryGetValue(remote, out var host) || host.Token == null) throw new Refusal(NoMaintenance);
            if (host.Call != null) throw new Refusal("Karşı cihaz başka bir bağlantıda.");
            var c = Start(host, d, "check");
            c.Maintenance = true;
            c.Nonce = nonce;
            c.Proof = proof;
        }

        static void Verify(Device d, IDictionary<string, object> q)
        {
            var c = OwnCall(d, q);
            if (c.Host != d || c.State != "check") throw new Refusal("Bakım doğrulaması beklenmiyor.");
            if (Text(q, "challenge") != c.Nonce) throw new Refusal("Bakım doğrulaması geçersiz.");
            c.Proof = null;
            if (Get(q, "matched") is true) { c.State = "request"; return; }
            Close(c);
            c.Viewer.Notice = "Bakım parolası doğrulanamadı.";
        }

        // ---- Replies ----

        // The device fields every registered device gets, plus its call as this side sees it.
        Dictionary<string, object> Build(Device d, bool notice = true)
        {
            var a = d.Account;
            var r = new Dictionary<string, object> {
                ["ID"] = d.ID, ["Password"] = d.Password, ["MaintenanceSupported"] = true,
                ["Username"] = a?.Email ?? "", ["DisplayName"] = a?.DisplayName ?? "", ["Plan"] = a?.Plan ?? "" };
            if (notice && d.Notice != null) { r["Notice"] = d.Notice; d.Notice = null; }
            var c = d.Call;
            if (c == null) { r["State"] = "ready"; return r; }
            bool host = c.Host == d;
            var peer = host ? c.Viewer : c.Host;
            r["State"] = c.State != "check" ? c.State : host ? "maintenanceCheck" : "request";
            r["CallID"] = c.ID;
            r["IsHost"] = host;
            r["Peer"] = peer.ID;
            if (peer.Account != null) r["PeerUser"] = peer.Account.Email;
            r["PeerAccountID"] = peer.Account?.Id ?? 0L;
            r["Maintenance"] = c.Maintenance;
            r["Sequence"] = c.Sequence;
            if (host && c.State == "check") { r["MaintenanceNonce"] = c.Nonce; r["MaintenanceProof"] = c.Proof; }
            if (host && c.State == "control" && c.Inputs.Count > 0) { r["Inputs"] = c.Inputs.ToArray(); c.Inputs.Clear(); }
            if (!host && c.Width > 0) { r["Width"] = c.Width; r["Height"] = c.Height; }
            if (!host && c.Frames.Count > 0) r["Tiles"] = c.Frames.SelectMany(f => f.Tiles).ToArray();
            var t = c.File;
            if (t != null)
            {
                var file = new Dictionary<string, object> {
                    ["ID"] = t.ID, ["Name"] = t.Name, ["State"] = t.State, ["Size"] = t.Size, ["Offset"] = t.Offset, ["Outgoing"] = t.Sender == d };
                if (t.Sender != d && t.State == "transfer" && t.Chunk != null) file["Data"] = t.Chunk;
                r["File"] = file;
            }
            return r;
        }

        // ---- Small helpers ----

        string RandomText(int length, string alphabet)
        {
            var text = new StringBuilder(length);
            var one = new byte[1];
            int limit = 256 - 256 % alphabet.Length;
            while (text.Length < length)
            {
                random.GetBytes(one);
                // Bytes past the last whole multiple are dropped so every character is equally likely.
                if (one[0] < limit) text.Append(alphabet[one[0] % alphabet.Length]);
            }
            return text.ToString();
        }

        static string Hash(string salt, string password)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }

        static string Normalize(string value)
        {
            return new string(value.Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).Select(char.ToUpperInvariant).ToArray());
        }

        static bool ValidPairing(string value) { return value.Length == 8 && value.All(ch => Pairing.IndexOf(ch) >= 0); }

        // Request names are matched case-insensitively: top-level names come camelCase, nested
        // FilePacket, Tile and InputEvent names PascalCase.
        static object Get(IDictionary<string, object> d, string name)
        {
            if (d == null) return null;
            if (d.TryGetValue(name, out var value)) return value;
            return d.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        static string Text(IDictionary<string, object> d, string name) { return Get(d, name) as string ?? ""; }

        static long Number(object value)
        {
            try { return value is string || value == null || value is bool ? 0 : Convert.ToInt64(value); }
            catch (Exception error) when (error is OverflowException || error is InvalidCastException) { return 0; }
        }

        static IEnumerable<object> List(object value) { return value is IList list ? list.Cast<object>() : Enumerable.Empty<object>(); }

        static HashSet<long> Ids(object value) { return new HashSet<long>(List(value).Select(Number).Where(id => id > 0)); }

        sealed class Refusal : Exception
        {
            internal Refusal(string message) : base(message) { }
        }

        sealed class Device
        {
            internal string ID, Token, Password, Notice;
            internal string MaintenanceKey = "";
            internal HashSet<long> MaintenanceIDs = new HashSet<long>();
            internal DateTime Heard;
            internal Account Account;
            internal Call Call;
        }

        sealed class Call
        {
            internal string ID, State, Nonce, Proof;
            internal Device Host, Viewer;
            internal bool Maintenance;
            internal long Sequence, FrameText;
            internal int Width, Height;
            internal readonly List<Frame> Frames = new List<Frame>();
            internal readonly List<Dictionary<string, object>> Inputs = new List<Dictionary<string, object>>();
            internal Transfer File;
        }

        sealed class Frame
        {
            internal long Number, Text;
            internal List<Dictionary<string, object>> Tiles;
        }

        sealed class Transfer
        {
            internal string ID, Name, State, Chunk;
            internal long Size, Offset;
            internal int ChunkLength;
            internal Device Sender;
        }

        sealed class Account
        {
            internal long Id;
            internal string Email, DisplayName, Salt, Hash;
            internal string Plan = "";
            internal int Capacity;
            internal Account Owner;
            internal bool Accepted;
            internal readonly List<Account> Members = new List<Account>();
            internal readonly List<Entry> Contacts = new List<Entry>(), Authorized = new List<Entry>();
        }

        sealed class Entry
        {
            internal string ID, Name;
            internal long LastSeen;
        }

        sealed class EmailCode
        {
            internal Device Device;
            internal Account Account;
            internal string Email, Code, DisplayName, Salt, Hash;
            internal DateTime Expires;
        }

        sealed class Ticket
        {
            internal Device Requester;
            internal Account Account;
            internal string Target;
        }
    }
}
