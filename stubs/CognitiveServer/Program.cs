// Stand-in for the hub's cognitive-services REST backend (not here): starts CognitiveServer on 127.0.0.1 until killed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CognitiveServer
{
    static class Program
    {
        // CognitiveServer.exe --port N [--service ID=NAME]... [--inactive ID]... [--subscription-key K] [--region R]
        static int Main(string[] args)
        {
            int port = 0;
            string key = "", region = "local";
            var services = new List<CognitiveServer.Service>();
            var inactive = new HashSet<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--service":
                        string[] kv = args[i + 1].Split(new[] { '=' }, 2);
                        services.Add(new CognitiveServer.Service { Id = kv[0], Name = kv.Length > 1 ? kv[1] : kv[0] });
                        break;
                    case "--inactive": inactive.Add(args[i + 1]); break;
                    case "--subscription-key": key = args[i + 1]; break;
                    case "--region": region = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (port <= 0)
            {
                Console.Error.WriteLine("usage: CognitiveServer.exe --port N [--service ID=NAME]... [--inactive ID]... [--subscription-key K] [--region R]");
                return 2;
            }
            foreach (var s in services)
                s.Active = !inactive.Contains(s.Id);
            using (var server = new CognitiveServer(port, services, key, region))
            {
                server.Start();
                Console.WriteLine("cognitive-services stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
