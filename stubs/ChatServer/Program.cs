// Stand-in for the chat server, which cannot be had: see ChatServer.cs.
using System;
using System.IO;
using System.Threading;

namespace ChatStub
{
    public static class Program
    {
        /// <summary>Usage: ChatServer.exe [prefix] [data file]; the prefix defaults to http://127.0.0.1:5087/.</summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5087/";
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (var server = new ChatServer(prefix, data))
            {
                server.Start();
                Console.WriteLine("Chat server stub listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
