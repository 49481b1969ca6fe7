// Starts the Discord stand-in on the socket folder the library looks in, and turns lines typed
// on standard input into the events that the Discord client would send.
using System;

namespace DiscordStandIn
{
    public static class Program
    {
        const string Usage = "usage: request <user id> <name> | join <secret>";

        public static void Main()
        {
            using var server = new DiscordIpcServer(DiscordIpcServer.DefaultDirectory(), Console.Out);
            Console.WriteLine("listening on " + server.SocketPath);
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "request")
                {
                    server.SendJoinRequest(words[1], words[2]);
                }
                else if (words.Length == 2 && words[0] == "join")
                {
                    server.SendJoin(words[1]);
                }
                else
                {
                    Console.WriteLine(Usage);
                }
            }
        }
    }
}
