// Stand-in for the stock-media REST service and its token backend (the real ones are not here).
// Serves search, details, download and categories over a catalogue file on 127.0.0.1, checks the
// APIKEY/EXPIRES/HMAC of each request and answers errors as {"errors": ...}; POST /bratara/auth signs a resource path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrataraServer
{
    public class StockServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly JObject _catalogue;
        readonly string _publicKey, _privateKey;

        public string BaseUrl { get; }

        public StockServer(int port, string cataloguePath, string publicKey, string privateKey)
        {
            _catalogue = JObject.Parse(File.ReadAllText(cataloguePath));
            _publicKey = publicKey;
            _privateKey = privateKey;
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
            int status;
            JToken body;
            try { (status, body) = Route(context.Request); }
            catch (Exception e) { (status, body) = Error(400, e.Message); }

            var bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static (int, JToken) Error(int status, string message) => (status, new JObject { ["errors"] = message });

        (int, JToken) Route(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/bratara/auth")
            {
                var resource = (string)ReadBody(request)["resource"];
                if (string.IsNullOrEmpty(resource)) return Error(400, "resource is required");
                var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
                return (200, new JObject { ["APIKEY"] = _publicKey, ["EXPIRES"] = expires, ["HMAC"] = Sign(resource, expires) });
            }

            var route = Regex.Match(path, @"^/api/v2/(videos|audio)/(search|stock-item/categories|stock-item/details|stock-item/download/([^/]+))$");
            if (!route.Success) return Error(404, "Unknown route " + path);

            var query = request.QueryString;
            var refused = CheckSignature(path, query);
            if (refused != null) return Error(401, refused);

            var kind = route.Groups[1].Value;
            var items = _catalogue[kind]["items"].Cast<JObject>().ToList();
            var action = route.Groups[2].Value;
            if (action == "search" && request.HttpMethod == "GET") return Search(kind, items, query);
            if (action == "stock-item/categories" && request.HttpMethod == "GET") return (200, _catalogue[kind]["categories"]);
            if (action == "stock-item/details" && request.HttpMethod == "POST") return Details(items, query, ReadBody(request));
            if (route.Groups[3].Success && request.HttpMethod == "GET") return Download(kind, items, route.Groups[3].Value);
            return Error(405, request.HttpMethod + " is not allowed on " + path);
        }

        static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return JObject.Parse(reader.ReadToEnd());
        }

        string Sign(string resource, long expires)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_privateKey + expires)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource))).Replace("-", "").ToLower();
        }

        string CheckSignature(string path, System.Collections.Specialized.NameValueCollection query)
        {
            if (query["APIKEY"] != _publicKey || !long.TryParse(query["EXPIRES"], out var expires)) return "Unauthorized";
            if (expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return "Signature expired";
            return query["HMAC"] == Sign(path, expires) ? null : "Unauthorized";
        }

        static string[] Split(string value, params char[] separators) =>
            (value ?? "").ToLowerInvariant().Split(separators, StringSplitOptions.RemoveEmptyEntries);

        static bool Has(JObject item, string field, string value) =>
            value == null || string.Equals((string)item[field], value, StringComparison.OrdinalIgnoreCase);

        static (int page, int perPage, string error) Paging(System.Collections.Specialized.NameValueCollection query)
        {
            int page = query["page"] == null ? 1 : int.Parse(query["page"]);
            int perPage = query["results_per_page"] == null ? 20 : int.Parse(query["results_per_page"]);
            if (perPage < 1 || perPage > 250) return (0, 0, "results_per_page must be between 1 and 250");
            return page < 1 ? (0, 0, "page must be 1 or more") : (page, perPage, null);
        }

        (int, JToken) Search(string kind, List<JObject> items, System.Collections.Specialized.NameValueCollection query)
        {
            var (page, perPage, error) = Paging(query);
            if (error != null) return Error(400, error);

            // Every keyword must appear in the title, keywords or description.
            var terms = Split(query["keywords"], ' ', '+');
            var found = items.Where(i => terms.All(t =>
                ((string)i["title"] + " " + (string)i["description"] + " " + string.Join(" ", i["keywords"].Values<string>()))
                    .ToLowerInvariant().Contains(t)));

            // Pipes join choices within a category group, plus signs join groups; spaces in names are written as underscores.
            foreach (var group in Split(query["categories"], ' ', '+'))
            {
                var choices = group.Split('|');
                found = found.Where(i => i["categories"].Values<string>().Any(c => choices.Contains(c.ToLowerInvariant().Replace(' ', '_'))));
            }

            var contentType = query["content_type"];
            if (contentType != null && contentType != "all") found = found.Where(i => Has(i, i["content_type"] != null ? "content_type" : "type", contentType));
            foreach (var flag in new[] { "has_talent_released", "has_property_released", "is_editorial", "quality" })
                found = found.Where(i => Has(i, flag, query[flag]));

            var list = found.ToList();
            var extended = Split(query["extended"], ',', ' ', '+').Contains("download_formats");
            var results = new JArray(list.Skip((page - 1) * perPage).Take(perPage).Select(i =>
            {
                var copy = (JObject)i.DeepClone();
                if (!extended) copy.Remove("download_formats");
                return copy;
            }));
            var searchId = Guid.NewGuid().ToString("N");
            return (200, new JObject
            {
                ["total_results"] = list.Count,
                ["search_identifiers"] = new JObject { ["searchId"] = searchId, ["searchPageId"] = searchId + "-" + page },
                ["results"] = results
            });
        }

        (int, JToken) Details(List<JObject> items, System.Collections.Specialized.NameValueCollection query, JObject body)
        {
            var (page, perPage, error) = Paging(query);
            if (error != null) return Error(400, error);
            if (!(body["stockItemIds"] is JArray ids)) return Error(400, "stockItemIds is required");

            var invalid = new JArray();
            var notFound = new JArray();
            var found = new List<JObject>();
            foreach (var id in ids)
            {
                if (id.Type != JTokenType.Integer || (long)id <= 0) { invalid.Add(id.ToString()); continue; }
                var item = items.FirstOrDefault(i => (long)i["id"] == (long)id);
                if (item == null) notFound.Add(id);
                else found.Add(item);
            }
            return (200, new JObject
            {
                ["total_results"] = found.Count,
                ["total_pages"] = (found.Count + perPage - 1) / perPage,
                ["results"] = new JObject
                {
                    ["invalid_stock_ids"] = invalid,
                    ["stock_ids_not_found"] = notFound,
                    ["stock_items"] = new JArray(found.Skip((page - 1) * perPage).Take(perPage))
                }
            });
        }

        // Video: {format: {resolution: url}}; audio: {format: url}.
        (int, JToken) Download(string kind, List<JObject> items, string id)
        {
            if (!long.TryParse(id, out var itemId) || itemId <= 0) return Error(400, "Invalid stock item id " + id);
            var item = items.FirstOrDefault(i => (long)i["id"] == itemId);
            if (item == null) return Error(404, "Stock item " + id + " not found");

            var urls = new JObject();
            foreach (var format in ((JObject)item["download_formats"]).Properties())
            {
                var url = $"{BaseUrl}/content/{kind}/{itemId}/{format.Name.ToLowerInvariant()}";
                urls[format.Name] = kind == "audio"
                    ? (JToken)url
                    : new JObject(((JObject)format.Value).Properties().Select(r => new JProperty(r.Name, url + "/" + r.Name)));
            }
            return (200, urls);
        }
    }
}
