// Stand-in for the hub's cognitive-services REST backend (not here): serves GET cognitive/v1/Services
// and GET cognitive/v1/Token?serviceId=ID on 127.0.0.1. A request needs a bearer token (a signed-in
// user) and, when the server has one, the matching Ocp-Apim-Subscription-Key; a token is issued for a
// known, active service only (inactive: 204, unknown: 404) and lives for the server's lifetime setting.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CognitiveServer
{
    public class CognitiveServer : IDisposable
    {
        public class Service { public string Id, Name; public bool Active = true; }

        readonly HttpListener _listener = new HttpListener();
        readonly List<Service> _services;
        readonly string _subscriptionKey, _region;
        readonly TimeSpan _lifeTime;

        public string BaseUrl { get; }

        public CognitiveServer(int port, IEnumerable<Service> services, string subscriptionKey = "", string region = "local", TimeSpan? lifeTime = null)
        {
            _services = services.ToList();
            _subscriptionKey = subscriptionKey ?? "";
            _region = region;
            _lifeTime = lifeTime ?? TimeSpan.FromMinutes(10);
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose() => _listener.Close();

        async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var (status, body) = Route(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body?.ToString(Newtonsoft.Json.Formatting.None) ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        (int, JToken) Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod != "GET")
                return (405, new JObject { ["error"] = "method not allowed" });
            string auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
                return (401, new JObject { ["error"] = "not signed in" });
            if (_subscriptionKey.Length > 0 && request.Headers["Ocp-Apim-Subscription-Key"] != _subscriptionKey)
                return (401, new JObject { ["error"] = "invalid subscription key" });

            if (path.EndsWith("/cognitive/v1/Services", StringComparison.OrdinalIgnoreCase))
                return (200, new JArray(_services.Select(s => new JObject { ["id"] = s.Id, ["name"] = s.Name, ["active"] = s.Active })));
            if (path.EndsWith("/cognitive/v1/Token", StringComparison.OrdinalIgnoreCase))
            {
                string id = request.QueryString["serviceId"];
                var service = _services.FirstOrDefault(s => s.Id == id);
                if (service == null)
                    return (404, new JObject { ["error"] = "unknown service " + id });
                if (!service.Active)
                    return (204, null);
                var now = DateTime.UtcNow;
                var random = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                return (200, new JObject { ["bearer"] = Convert.ToBase64String(random), ["region"] = _region, ["creationTime"] = now, ["lifeTime"] = now + _lifeTime });
            }
            return (404, new JObject { ["error"] = "not found" });
        }
    }
}
