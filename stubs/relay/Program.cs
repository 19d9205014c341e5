// A stand-in for the product's relay server, not the real one: it keeps everything in memory and
// answers the relay protocol that src/SupportForm.cs speaks, for tests and local tries.
using System;
using System.Threading;

namespace Garlavex.Relay
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 5080;
            if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535)))
            {
                Console.Error.WriteLine("Kullanım: EvvaTra.Relay.exe [port]");
                Environment.Exit(2);
            }
            using (var server = new RelayServer(port))
            using (var stop = new ManualResetEvent(false))
            {
                Console.WriteLine("Relay stand-in listening on " + server.Address);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                // Enter stops it; with no stdin (run in the background) ReadLine returns null at once,
                // so only Ctrl+C or a kill ends it then.
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
        }
    }
}
