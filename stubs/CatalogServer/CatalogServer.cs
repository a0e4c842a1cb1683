// Stand-in for the remote community structure catalog (a Firestore-style REST collection, published_levels)
// and for the release feed: a small HTTP server on 127.0.0.1. Its documents are the structure files (*.txt and
// *.ms2.json) at the top of one folder; the id is the file name without its extension, letters and digits
// only. A side file <file name without extension>.info holds "key=value" lines: name, author, score, createdAt
// and updatedAt (RFC 3339); without them the name is the file name, the author blank, the score 0 and the
// times the file's write time. It answers the paged listing, runQuery prefix searches, single documents and
// GET /repos/<owner>/<repo>/releases/latest with the release tag it was given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Catalog
{
    public sealed class CatalogServer : IDisposable
    {
        private const string Collection = "published_levels";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener _listener = new HttpListener();

        public string Folder { get; }
        public int Port { get; }
        /// <summary>The tag the release feed answers with; none answers 404.</summary>
        public string ReleaseTag { get; set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        /// <summary>Starts serving the folder on 127.0.0.1; port 0 takes a free port.</summary>
        public CatalogServer(string folder, int port = 0, string releaseTag = null)
        {
            Folder = Path.GetFullPath(folder);
            ReleaseTag = releaseTag;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "CatalogServer" }.Start();
        }

        public void Dispose() => _listener.Close();

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: CatalogServer <port> <folder> [release tag]");
                return 2;
            }
            using var server = new CatalogServer(args[1], port, args.Length > 2 ? args[2] : null);
            Console.WriteLine($"Serving {server.Folder} at {server.BaseUrl} (release tag: {server.ReleaseTag ?? "none"}); Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e)
                {
                    try { Reply(context, 500, Error(500, e.Message)); } catch (Exception) { }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Owner and repo are never checked, and the reply holds only tag_name, where GitHub's
            // latest-release answer carries the whole release and its 404 body also has a
            // documentation_url.
            if (request.HttpMethod == "GET" && parts.Length == 5 && parts[0] == "repos" && parts[3] == "releases" && parts[4] == "latest")
            {
                Reply(context, ReleaseTag == null ? 404 : 200, ReleaseTag == null ? new JsonObject { ["message"] = "Not Found" } : new JsonObject { ["tag_name"] = ReleaseTag });
                return;
            }

            // ".../v1/projects/P/databases/D/documents..." names its documents "projects/P/databases/D/documents/...".
            int mark = path.IndexOf("/documents", StringComparison.Ordinal);
            string database = mark < 0 ? "" : path.Substring(0, mark).Trim('/');
            if (database.StartsWith("v1/", StringComparison.Ordinal)) database = database.Substring(3);
            string rest = mark < 0 ? "" : path.Substring(mark + "/documents".Length);
            if (mark >= 0 && request.HttpMethod == "POST" && rest == ":runQuery")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                Reply(context, 200, RunQuery(JsonNode.Parse(reader.ReadToEnd())?["structuredQuery"], database));
                return;
            }

            string[] segments = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (mark < 0 || request.HttpMethod != "GET" || segments.Length is 0 or > 2 || segments[0] != Collection)
            {
                Reply(context, 404, Error(404, "Not found: " + path));
                return;
            }

            var documents = LoadDocuments();
            if (segments.Length == 2)
            {
                string id = Uri.UnescapeDataString(segments[1]);
                var document = documents.FirstOrDefault(d => d.Id == id);
                Reply(context, document == null ? 404 : 200, document == null
                    ? Error(404, $"Document \"{database}/documents/{Collection}/{id}\" not found.")
                    : ToJson(document, database));
                return;
            }

            var query = request.QueryString;
            var order = (query["orderBy"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(o => o.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Select(o => (o[0], o.Length > 1 && o[1].Equals("desc", StringComparison.OrdinalIgnoreCase)));
            var sorted = Sort(documents, order);
            // The page token is the plain offset into the sorted list, unlike Firestore's opaque
            // token; a token that is not a number restarts at the first document instead of being
            // refused.
            int start = int.TryParse(query["pageToken"], out int token) ? Math.Max(0, token) : 0;
            int size = int.TryParse(query["pageSize"], out int pageSize) && pageSize > 0 ? pageSize : sorted.Count;
            var page = new JsonObject { ["documents"] = new JsonArray(sorted.Skip(start).Take(size).Select(d => (JsonNode)ToJson(d, database)).ToArray()) };
            if (start + size < sorted.Count) page["nextPageToken"] = (start + size).ToString(CultureInfo.InvariantCulture);
            Reply(context, 200, page);
        }

        private JsonArray RunQuery(JsonNode query, string database)
        {
            // Only from, where, orderBy and limit are read; Firestore's offset, startAt, endAt and
            // select are ignored here.
            var documents = (string)query?["from"]?["collectionId"] == Collection ? LoadDocuments() : new List<Document>();
            var order = (query?["orderBy"] as JsonArray ?? new JsonArray())
                .Select(o => ((string)o?["field"]?["fieldPath"] ?? "", (string)o?["direction"] == "DESCENDING"));
            int limit = query?["limit"] is JsonNode l ? (int)l : int.MaxValue;
            string readTime = Rfc3339(DateTime.UtcNow);
            var rows = new JsonArray();
            foreach (var document in Sort(documents.Where(d => Matches(d, query?["where"])), order).Take(limit))
                rows.Add(new JsonObject { ["document"] = ToJson(document, database), ["readTime"] = readTime });
            if (rows.Count == 0) rows.Add(new JsonObject { ["readTime"] = readTime });
            return rows;
        }

        /// <summary>compositeFilter AND, and fieldFilter EQUAL, GREATER_THAN_OR_EQUAL, LESS_THAN on a string field.</summary>
        private static bool Matches(Document document, JsonNode filter)
        {
            if (filter == null) return true;
            if (filter["compositeFilter"] is JsonNode composite)
                return (string)composite["op"] == "AND" && (composite["filters"] as JsonArray ?? new JsonArray()).All(f => Matches(document, f));
            var field = filter["fieldFilter"];
            string want = (string)field?["value"]?["stringValue"];
            if (want == null || Value(document, (string)field["field"]?["fieldPath"] ?? "") is not string have) return false;
            int c = string.CompareOrdinal(have, want);
            // Firestore also filters with other operators, OR composites and non-string values;
            // here each of those matches no document.
            return (string)field["op"] switch
            {
                "EQUAL" => c == 0,
                "GREATER_THAN_OR_EQUAL" => c >= 0,
                "LESS_THAN" => c < 0,
                _ => false
            };
        }

        /// <summary>
        /// Any other field name reads the id, so orders and filters on an unknown field compare
        /// ids, where Firestore leaves out documents lacking that field.
        /// </summary>
        private static IComparable Value(Document d, string field) => field switch
        {
            "name" => d.Name,
            "author" => d.Author,
            "code" => d.Code,
            "score" => d.Score,
            "createdAt" => d.CreatedAt,
            "updatedAt" => d.UpdatedAt,
            _ => d.Id
        };

        /// <summary>Orders by the given fields, then by id, as Firestore does.</summary>
        private static List<Document> Sort(IEnumerable<Document> documents, IEnumerable<(string Field, bool Descending)> order)
        {
            var list = documents.ToList();
            var keys = order.ToList();
            list.Sort((a, b) =>
            {
                foreach (var (field, descending) in keys)
                {
                    IComparable x = Value(a, field), y = Value(b, field);
                    int c = x is string s ? string.CompareOrdinal(s, (string)y) : x.CompareTo(y);
                    if (c != 0) return descending ? -c : c;
                }
                return string.CompareOrdinal(a.Id, b.Id);
            });
            return list;
        }

        private sealed class Document
        {
            public string Id, Name, Author, Code;
            public long Score;
            public DateTime CreatedAt, UpdatedAt;
        }

        private List<Document> LoadDocuments()
        {
            var documents = new List<Document>();
            if (!Directory.Exists(Folder)) return documents;
            foreach (string file in Directory.GetFiles(Folder))
            {
                string name = Path.GetFileName(file);
                string stem = name.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase) ? name[..^9]
                    : name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? name[..^4] : null;
                string id = stem == null ? "" : new string(stem.Where(char.IsAsciiLetterOrDigit).ToArray());
                if (id.Length == 0) continue;
                var info = ReadInfo(Path.Combine(Folder, stem + ".info"));
                DateTime created = Time(info, "createdAt") ?? File.GetLastWriteTimeUtc(file);
                documents.Add(new Document
                {
                    Id = id,
                    Name = info.GetValueOrDefault("name", stem),
                    Author = info.GetValueOrDefault("author", ""),
                    Score = long.TryParse(info.GetValueOrDefault("score"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long score) ? score : 0,
                    CreatedAt = created,
                    UpdatedAt = Time(info, "updatedAt") ?? created,
                    Code = File.ReadAllText(file)
                });
            }
            return documents;
        }

        private static Dictionary<string, string> ReadInfo(string path)
        {
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return info;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) info[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return info;
        }

        private static DateTime? Time(Dictionary<string, string> info, string key) =>
            DateTime.TryParse(info.GetValueOrDefault(key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;

        private static string Rfc3339(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Firestore documents also carry updateTime; this one gives only createTime, taken from
        /// createdAt.
        /// </summary>
        private static JsonObject ToJson(Document d, string database) => new JsonObject
        {
            ["name"] = $"{database}/documents/{Collection}/{d.Id}",
            ["fields"] = new JsonObject
            {
                ["name"] = new JsonObject { ["stringValue"] = d.Name },
                ["author"] = new JsonObject { ["stringValue"] = d.Author },
                ["code"] = new JsonObject { ["stringValue"] = d.Code },
                ["score"] = new JsonObject { ["integerValue"] = d.Score.ToString(CultureInfo.InvariantCulture) },
                ["createdAt"] = new JsonObject { ["timestampValue"] = Rfc3339(d.CreatedAt) },
                ["updatedAt"] = new JsonObject { ["timestampValue"] = Rfc3339(d.UpdatedAt) }
            },
            ["createTime"] = Rfc3339(d.CreatedAt)
        };

        /// <summary>
        /// Google API errors also name a status such as NOT_FOUND; this body has only code and
        /// message.
        /// </summary>
        private static JsonObject Error(int code, string message) => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        private static void Reply(HttpListenerContext context, int status, JsonNode body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString(JsonOptions));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
