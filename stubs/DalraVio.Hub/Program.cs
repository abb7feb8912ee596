// Stand-in for the hub (rendezvous and relay) server: starts HubServer from the command line.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace DalraVio.Hub
{
    internal static class Program
    {
        /// <summary>
        /// Usage: DalraVio.Hub [port (1314)] [key file: the hub's signing seed, base64; made when
        /// missing]
        /// </summary>
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1314;
            byte[] seed = null;
            if (args.Length > 1 && File.Exists(args[1])) seed = Convert.FromBase64String(File.ReadAllText(args[1]).Trim());
            using (HubServer hub = HubServer.Start(IPAddress.Any, port, seed))
            {
                if (args.Length > 1 && seed == null) File.WriteAllText(args[1], Convert.ToBase64String(hub.Seed));
                Console.WriteLine("Hub stand-in listening on TCP and UDP port " + hub.Port + ".");
                Console.WriteLine("Set the program's key option to: " + hub.PublicKey);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
