// Stand-in for the Seldedex document server. Start: mono SeldedexServer.exe <port> <data folder>
using System;
using System.Threading;

namespace SeldedexServer
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.WriteLine("Usage: SeldedexServer.exe <port> <data folder>");
                return;
            }
            using (var server = new SeldedexServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine("Seldedex server stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
