// Stands in for the game server (SmartFoxServer and its MuseEvents extension): the console program.
using System;
using System.Threading;

namespace MuseServer
{
    public static class Program
    {
        /// <summary>
        /// Port: the first argument, else MUSE_PORT, else 9339. Console lines: "admin TEXT"
        /// sends an admin message to every logged-in user; "quit" stops.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 9339;
            string text = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MUSE_PORT");
            if (!string.IsNullOrEmpty(text) && !int.TryParse(text, out port))
            {
                Console.Error.WriteLine("usage: GameServer [port]");
                return 2;
            }
            GameServer server = new GameServer(port);
            server.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("admin "))
                {
                    server.SendAdminMessage(line.Substring(6));
                }
                else if (line == "quit" || line == "exit")
                {
                    server.Stop();
                    return 0;
                }
                else if (line.Length > 0)
                {
                    Console.WriteLine("commands: admin TEXT, quit");
                }
            }
            // No console input (e.g. run in the background): serve until killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
