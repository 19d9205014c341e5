using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Garlavex
{
    sealed class Reply
    {
        public string ID { get; set; }
        public string Token { get; set; }
        public string State { get; set; }
        public int Version { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Plan { get; set; }
        public string CallID { get; set; }
        public bool IsHost { get; set; }
        public string Peer { get; set; }
        public string PeerUser { get; set; }
        public long PeerAccountID { get; set; }
        public bool Maintenance { get; set; }
        public bool MaintenanceSupported { get; set; }
        public string MaintenanceKey { get; set; }
        public string MaintenanceNonce { get; set; }
        public string MaintenanceProof { get; set; }
        public long Sequence { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Tile[] Tiles { get; set; }
        public string Frame { get; set; }
        public InputEvent[] Inputs { get; set; }
        public FilePacket File { get; set; }
        public string Notice { get; set; }
        public string EmailChallenge { get; set; }
        public string EmailAddress { get; set; }
        public Contact[] Contacts { get; set; }
        public Contact[] Authorized { get; set; }
        public TeamInfo Team { get; set; }
        public string Error { get; set; }
    }

    sealed class Contact
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public long LastSeen { get; set; }
        public bool Online { get; set; }
        public bool Maintenance { get; set; }
    }

    sealed class InputEvent
    {
        public string Kind { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Delta { get; set; }
        public int Key { get; set; }
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
    }

    sealed class Tile
    {
        public int X { get; set; }
        public int Y { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The relay answered 413: Poll shrinks the screen packet and tries again.
    /// </summary>
    sealed class RequestTooLargeException : Exception
    {
    }

    sealed class RelayApi
    {
        const string DefaultRelay = "https://relay.example/api/";
        readonly Uri address;
        readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal RelayApi(string[] args)
        {
            Uri given;
            if (args.Length > 1 || (args.Length == 1 && (!Uri.TryCreate(args[0], UriKind.Absolute, out given) ||
                (given.Scheme != Uri.UriSchemeHttp && given.Scheme != Uri.UriSchemeHttps))))
                throw new ArgumentException("Kullanım: EvvaTra.exe [sunucu adresi]. Adres http:// veya https:// ile başlamalı.");
            address = new Uri(args.Length == 1 ? args[0] : DefaultRelay);
        }

        /// <summary>
        /// A relay on this machine is a test setup: SupportForm then keeps no files and checks for
        /// no update.
        /// </summary>
        internal bool IsLocal { get { return address.IsLoopback; } }

        internal async Task<Reply> Call(object request)
        {
            // A screen of tiles is far larger than the serializer's default limit of 2 MB of text.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
            using (StringContent content = new StringContent(serializer.Serialize(request), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await client.PostAsync(address, content))
            {
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge) throw new RequestTooLargeException();
                response.EnsureSuccessStatusCode();
                Reply reply = serializer.Deserialize<Reply>(await response.Content.ReadAsStringAsync());
                // Everything that is not a refusal, bad JSON included, goes on as it comes, so that
                // Poll reconnects on it.
                if (reply == null) throw new FormatException("Empty relay reply.");
                if (!string.IsNullOrEmpty(reply.Error)) throw new InvalidOperationException(reply.Error);
                return reply;
            }
        }
    }
}
