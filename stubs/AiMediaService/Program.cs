// Stand-in for the speech service AiMediaService.exe (not here): "-m -stt -start-server -server-port N"
// serves speech-to-text on 127.0.0.1:N (default: ServerPort from appsettings.json beside it) until killed.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace AiMediaService
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 0;
            bool startServer = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-start-server") startServer = true;
                else if (args[i] == "-server-port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            }
            if (!startServer)
            {
                Console.Error.WriteLine("usage: AiMediaService.exe -m -stt -start-server [-server-port N]");
                return 2;
            }
            if (port <= 0)
            {
                string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                Match m = Regex.Match(File.Exists(config) ? File.ReadAllText(config) : "", "\"ServerPort\"\\s*:\\s*(\\d+)");
                port = m.Success ? int.Parse(m.Groups[1].Value) : 5001;
            }
            var server = SpeechService.Start(port);
            Console.WriteLine("speech service stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
