// Stand-in for the hub's URL-provider service (not here): on 127.0.0.1 only, over https with a
// self-signed certificate made at start (or the one --cert FILE saved before), it answers
// GET /?detail=D&productkey=K&major=A&minor=B&patch=C&culture=L with {"link": ...}, the page
// address for that detail, product, version and culture, under the link base it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace UrlProvider
{
    public class UrlProviderServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string linkBase;

        /// <summary>Port 0 takes a free port.</summary>
        public UrlProviderServer(int port, string linkBase = "https://127.0.0.1/", X509Certificate2 certificate = null)
        {
            this.linkBase = linkBase.TrimEnd('/');
            listener = new TcpListener(IPAddress.Loopback, port);
            Certificate = certificate ?? SelfSignedCertificate("CN=127.0.0.1");
        }

        public X509Certificate2 Certificate { get; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Address => "https://127.0.0.1:" + Port + "/";

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(client));
            }
        }

        void Answer(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string target = requestLine.Length > 1 ? requestLine[1] : "/";
                    Dictionary<string, string> q = Query(target);
                    string link = LinkFor(q, "detail", "productkey", "major", "minor", "patch", "culture");
                    byte[] body = Encoding.UTF8.GetBytes(link == null ? "{\"error\":\"detail, productkey, major, minor, patch and culture are needed\"}" : JsonConvert.SerializeObject(new { link }));
                    byte[] head = Encoding.ASCII.GetBytes((link == null ? "HTTP/1.1 400 Bad Request" : "HTTP/1.1 200 OK")
                        + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                    ssl.Flush();
                }
                catch (Exception e) { Console.Error.WriteLine("URL provider: " + e.Message); }
            }
        }

        static Dictionary<string, string> Query(string target)
        {
            var q = new Dictionary<string, string>();
            int start = target.IndexOf('?');
            if (start < 0) return q;
            foreach (string part in target.Substring(start + 1).Split('&'))
            {
                string[] kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2) q[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            }
            return q;
        }

        string LinkFor(Dictionary<string, string> q, params string[] needed)
        {
            foreach (string name in needed)
                if (!q.TryGetValue(name, out string v) || string.IsNullOrEmpty(v)) return null;
            return linkBase + "/" + Uri.EscapeDataString(q["detail"]) + "/" + Uri.EscapeDataString(q["culture"]) + "/"
                + q["major"] + "." + q["minor"] + "." + q["patch"] + "?productkey=" + Uri.EscapeDataString(q["productkey"]);
        }

        static X509Certificate2 SelfSignedCertificate(string subject)
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name(subject);
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, "urlprovider".ToCharArray(), random);
                return new X509Certificate2(pfx.ToArray(), "urlprovider", X509KeyStorageFlags.Exportable);
            }
        }

        public void Dispose() => listener.Stop();

        /// <summary>UrlProvider.exe [--port N] [--links BASE] [--cert FILE]: serves until stopped; FILE receives its certificate and
        /// FILE.pfx its key, both reused when there.</summary>
        static void Main(string[] args)
        {
            int port = 5300;
            string links = "https://127.0.0.1/", certFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--links") links = args[i + 1];
                else if (args[i] == "--cert") certFile = args[i + 1];
            }
            string keyFile = certFile + ".pfx";
            X509Certificate2 saved = certFile != null && File.Exists(certFile) && File.Exists(keyFile)
                ? new X509Certificate2(keyFile, "urlprovider", X509KeyStorageFlags.Exportable) : null;
            using (var server = new UrlProviderServer(port, links, saved))
            {
                server.Start();
                if (certFile != null && saved == null)
                {
                    File.WriteAllBytes(certFile, server.Certificate.Export(X509ContentType.Cert));
                    File.WriteAllBytes(keyFile, server.Certificate.Export(X509ContentType.Pfx, "urlprovider"));
                }
                Console.WriteLine("URL provider on " + server.Address + " (Enter stops it)");
                if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
