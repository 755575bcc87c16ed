// Stand-in for the stock-media REST service (not here): starts StockServer on 127.0.0.1 until killed.
using System;
using System.IO;
using System.Threading;

namespace BrataraServer
{
    static class Program
    {
        // BrataraServer.exe --port N [--catalogue FILE] [--public-key K] [--private-key P]
        static int Main(string[] args)
        {
            int port = 0;
            string catalogue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bratara-catalogue.json");
            string publicKey = "local-public-key", privateKey = "local-private-key";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--catalogue": catalogue = args[i + 1]; break;
                    case "--public-key": publicKey = args[i + 1]; break;
                    case "--private-key": privateKey = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (port <= 0)
            {
                Console.Error.WriteLine("usage: BrataraServer.exe --port N [--catalogue FILE] [--public-key K] [--private-key P]");
                return 2;
            }
            using (var server = new StockServer(port, catalogue, publicKey, privateKey))
            {
                server.Start();
                Console.WriteLine("stock-media stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
