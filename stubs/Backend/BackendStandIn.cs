// STAND-IN for the Ixterel community backend (the server IXTEREL_API_URL names). A plain HTTP
// server on 127.0.0.1 that keeps JSON documents by path, seeded from a folder (file
// "iracing/leagues.json" is the document "iracing/leagues"), and does the few things the program's
// services ask of the real one, written from those callers: users (create, look-up by iRacing or
// backend id, rename, ping), communities (list, requests, admin review behind X-Admin-Key), MVP
// votes, the press conference, driver notes and the countries look-up. Every seeded file is also
// served as it is at its relative path (e.g. a voice bank under downloads/voz/). Not the real
// backend; tests start it in-process, a run starts it with
// `dotnet run --project stubs/Backend -- [port] [seed folder]`.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace IxterelBackend;

public sealed class BackendStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, JsonNode?> _docs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _requests = new();
    private int _nextId;

    /// <summary>The address to put in IXTEREL_API_URL (ends in a slash).</summary>
    public Uri BaseUri { get; }

    /// <summary>The key the admin calls must send in X-Admin-Key; null means admin is not set up.</summary>
    public string? AdminKey { get; set; }

    private BackendStandIn(int port)
    {
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts on the given port (0 picks a free one), seeded from the folder if given.</summary>
    public static BackendStandIn Start(int port = 0, string? seedFolder = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new BackendStandIn(port);
        if (seedFolder != null) server.Seed(seedFolder);
        return server;
    }

    /// <summary>
    /// Loads every *.json file under the folder as the document named by its relative path, and
    /// keeps every file as it is, served at its relative path with its extension.
    /// </summary>
    public void Seed(string folder)
    {
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            var key = Path.GetRelativePath(folder, file).Replace('\\', '/');
            if (key.EndsWith(".json")) Put(key[..^".json".Length], File.ReadAllText(file));
            _files[key] = File.ReadAllBytes(file);
        }
    }

    public void Put(string path, string json)
    {
        lock (_docs) _docs[Key(path)] = JsonNode.Parse(json);
    }

    /// <summary>Adds an item to the list document at the path, so tests sharing the server keep each other's items.</summary>
    public void Add(string listPath, string json)
    {
        lock (_docs) Collection(Key(listPath)).Add(JsonNode.Parse(json));
    }

    public string? Get(string path)
    {
        lock (_docs) return _docs.TryGetValue(Key(path), out var doc) ? doc?.ToJsonString() : null;
    }

    /// <summary>Every request so far as "METHOD path?query".</summary>
    public List<string> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public void Dispose() => _listener.Close();

    private static string Key(string path) => path.Trim('/');

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = Key(Uri.UnescapeDataString(request.Url!.AbsolutePath));
        var query = request.Url.Query.TrimStart('?');
        lock (_requests) _requests.Add($"{request.HttpMethod} {path}{(query.Length > 0 ? "?" + query : "")}");

        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        var body = buffer.ToArray();

        (int Status, object? Reply) result;
        lock (_docs)
        {
            try { result = Route(request, path, query, body); }
            catch (Exception)
            {
                result = (400, Error("Petición no válida"));
            }
        }

        var response = context.Response;
        response.StatusCode = result.Status;
        byte[] bytes;
        if (result.Reply is byte[] raw)
        {
            response.ContentType = "application/octet-stream";
            bytes = raw;
        }
        else
        {
            response.ContentType = "application/json; charset=utf-8";
            bytes = Encoding.UTF8.GetBytes(result.Reply is JsonNode node ? node.ToJsonString() : "null");
        }
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private (int, object?) Route(HttpListenerRequest request, string path, string query, byte[] body)
    {
        var parts = path.Split('/');
        var method = request.HttpMethod;
        var args = ParseQuery(query);

        switch (method, parts)
        {
            case ("POST", ["users"]):
                return CreateUser(JsonNode.Parse(body)!);
            case ("POST", ["users", var id, "ping"]):
                return Ping(id, JsonNode.Parse(body));
            case ("POST", ["users", "image", var id]):
                return UserImage(id, request.ContentType, body);
            case ("GET", ["iracing", "countries"]):
                return Countries(args.GetValueOrDefault("custIds") ?? "");
            case ("POST", ["iracing", "votes", "mvp"]):
                return Vote(JsonNode.Parse(body)!);
            case ("GET", ["iracing", "votes", "mvp", var subsession]):
                return (200, Tally(subsession, args.GetValueOrDefault("voterId")));
            case ("GET", ["iracing", "press", var subsession]):
                return (200, Press(subsession));
            case ("POST", ["iracing", "press"]):
                return Publish(JsonNode.Parse(body)!);
            case ("DELETE", ["iracing", "press", var subsession, var author]):
                Replace("iracing/press/" + subsession, "author_id", author);
                return (200, Press(subsession));
            case ("GET", ["iracing", "notes", var owner]):
                return (200, Collection("iracing/notes/" + owner).DeepClone());
            case ("POST", ["iracing", "notes"]):
                return SaveNote(JsonNode.Parse(body)!);
            case ("DELETE", ["iracing", "notes", var owner, var driver]):
                Replace("iracing/notes/" + owner, "driver_id", driver);
                return (200, new JsonObject { ["ok"] = true });
            case ("GET", ["communities"]):
                return (200, Filter(Collection("communities"), "status", "approved"));
            case ("GET", ["communities", "requests", "mine", var requester]):
                return (200, Filter(Collection("communities"), "requester_id", requester));
            case ("POST", ["communities", "requests"]):
                return CommunityRequest(Multipart.Read(request.ContentType, body));
            case (_, ["communities", "requests", ..]) or ("DELETE", ["communities", _]):
                return Admin(request, method, parts, args, body);
        }
        return Documents(method, path, query, body);
    }

    // ── Documents by path ────────────────────────────────────────────────────

    /// <summary>
    /// GET, PUT, PATCH (merges the fields), DELETE a document; POST adds an item to the list at
    /// the path. An item of a list is also reached as list/{id}, by any of its id fields.
    /// </summary>
    private (int, object?) Documents(string method, string path, string query, byte[] body)
    {
        if (method == "GET" && _files.TryGetValue(path, out var file)) return (200, file);
        var exact = query.Length > 0 && _docs.ContainsKey(path + "?" + query) ? path + "?" + query : path;
        var found = _docs.TryGetValue(exact, out var doc);
        var item = found ? null : Item(path);

        switch (method)
        {
            case "GET":
                return found ? (200, doc?.DeepClone()) : item != null ? (200, item.DeepClone()) : (404, Error("No encontrado"));
            case "PUT":
                _docs[path] = JsonNode.Parse(body);
                return (200, _docs[path]?.DeepClone());
            case "PATCH":
                var target = found ? doc as JsonObject : item;
                if (target == null) return (404, Error("No encontrado"));
                foreach (var (name, value) in JsonNode.Parse(body)!.AsObject())
                    target[name] = value?.DeepClone();
                return (200, target.DeepClone());
            case "DELETE":
                if (found) { _docs.Remove(path); return (200, new JsonObject { ["ok"] = true }); }
                if (item == null) return (404, Error("No encontrado"));
                ((JsonArray)item.Parent!).Remove(item);
                return (200, new JsonObject { ["ok"] = true });
            case "POST":
                var list = Collection(path);
                var added = JsonNode.Parse(body);
                list.Add(added);
                return (201, added?.DeepClone());
        }
        return (405, Error("Método no admitido"));
    }

    /// <summary>The list document at the path, created empty when missing.</summary>
    private JsonArray Collection(string path)
    {
        if (_docs.TryGetValue(path, out var doc) && doc is JsonArray list) return list;
        list = new JsonArray();
        _docs[path] = list;
        return list;
    }

    /// <summary>The item of the list at the parent path whose _id, id or *Id field equals the last segment.</summary>
    private JsonObject? Item(string path)
    {
        var cut = path.LastIndexOf('/');
        if (cut < 0 || !_docs.TryGetValue(path[..cut], out var doc) || doc is not JsonArray list) return null;
        var id = path[(cut + 1)..];
        return list.OfType<JsonObject>().FirstOrDefault(o => o.Any(p =>
            (p.Key.Equals("id", StringComparison.OrdinalIgnoreCase) || p.Key.EndsWith("id", StringComparison.OrdinalIgnoreCase))
            && p.Value is JsonValue v && v.ToString() == id));
    }

    private static JsonArray Filter(JsonArray list, string field, string value) =>
        new(list.OfType<JsonObject>().Where(o => o[field]?.ToString() == value).Select(o => o.DeepClone()).ToArray());

    /// <summary>Takes out of the list at the path the items whose field has the value, and adds the item if given.</summary>
    private void Replace(string listPath, string field, string value, JsonNode? item = null)
    {
        var list = Collection(listPath);
        foreach (var old in list.OfType<JsonObject>().Where(o => o[field]?.ToString() == value).ToList())
            list.Remove(old);
        if (item != null) list.Add(item);
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static Dictionary<string, string> ParseQuery(string query) =>
        query.Split('&', StringSplitOptions.RemoveEmptyEntries)
             .Select(p => p.Split('=', 2))
             .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "",
                           StringComparer.OrdinalIgnoreCase);

    private string NewId() => (++_nextId).ToString("x24");

    // ── Users ────────────────────────────────────────────────────────────────

    private (int, object?) CreateUser(JsonNode request)
    {
        var iracingId = request["userId"]!.GetValue<int>();
        var users = Collection("users");
        if (users.OfType<JsonObject>().Any(u => u["iracingId"]?.GetValue<int>() == iracingId))
            return (409, Error("El usuario ya existe"));
        var user = new JsonObject
        {
            ["_id"] = NewId(),
            ["externalType"] = "iracing",
            ["iracingId"] = iracingId,
            ["username"] = request["driverName"]?.GetValue<string>(),
            ["createdAt"] = DateTime.UtcNow,
            ["sessions"] = 0,
            ["isAdmin"] = false,
            ["isCaster"] = false,
        };
        users.Add(user);
        return (201, user.DeepClone());
    }

    private (int, object?) Ping(string id, JsonNode? request)
    {
        if (Item("users/" + id) is not { } user) return (404, Error("Usuario no encontrado"));
        user["sessions"] = (user["sessions"]?.GetValue<int>() ?? 0) + 1;
        user["lastSession"] = DateTime.UtcNow;
        user["appVersion"] = request?["appVersion"]?.DeepClone();
        return (200, user.DeepClone());
    }

    private (int, object?) UserImage(string id, string? contentType, byte[] body)
    {
        if (Item("users/" + id) is not { } user) return (404, Error("Usuario no encontrado"));
        if (!Multipart.Read(contentType, body).Files.TryGetValue("image", out var image))
            return (400, Error("Falta la imagen"));
        var name = id + Path.GetExtension(image.FileName).ToLowerInvariant();
        _files["pics/" + name] = image.Data;
        user["picUrl"] = name;
        return (200, user.DeepClone());
    }

    // ── iRacing look-ups ─────────────────────────────────────────────────────

    /// <summary>The codes of the asked drivers, each kept as document "iracing/countries/{id}"; null for unknown ones.</summary>
    private (int, object?) Countries(string custIds)
    {
        var reply = new JsonObject();
        foreach (var id in custIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
            reply[id] = _docs.GetValueOrDefault("iracing/countries/" + id)?.DeepClone();
        return (200, reply);
    }

    /// <summary>One vote per voter and subsession; a new vote replaces the voter's last one.</summary>
    private (int, object?) Vote(JsonNode vote)
    {
        var subsession = vote["subsession_id"]!.GetValue<int>().ToString();
        var voter = vote["voter_id"]!.GetValue<int>();
        var ballots = Collection("iracing/votes/mvp/" + subsession + "/ballots");
        foreach (var old in ballots.OfType<JsonObject>().Where(b => b["voter_id"]!.GetValue<int>() == voter).ToList())
            ballots.Remove(old);
        ballots.Add(vote.DeepClone());
        return (200, Tally(subsession, voter.ToString()));
    }

    private JsonObject Tally(string subsession, string? voterId)
    {
        var ballots = Collection("iracing/votes/mvp/" + subsession + "/ballots").OfType<JsonObject>().ToList();
        var votes = ballots
            .GroupBy(b => b["driver_id"]!.GetValue<int>())
            .Select(g => new JsonObject
            {
                ["driver_id"] = g.Key,
                ["display_name"] = g.First()["driver_name"]?.DeepClone(),
                ["votes"] = g.Count(),
            })
            .OrderByDescending(v => v["votes"]!.GetValue<int>())
            .ToArray<JsonNode?>();
        var mine = ballots.FirstOrDefault(b => b["voter_id"]!.ToString() == voterId);
        return new JsonObject
        {
            ["subsession_id"] = int.Parse(subsession),
            ["total_votes"] = ballots.Count,
            ["votes"] = new JsonArray(votes),
            ["my_vote"] = mine == null ? null : new JsonObject
            {
                ["driver_id"] = mine["driver_id"]!.DeepClone(),
                ["display_name"] = mine["driver_name"]?.DeepClone(),
            },
        };
    }

    // ── Press conference and driver notes ────────────────────────────────────

    /// <summary>One statement per author and subsession; a new one replaces the author's last one.</summary>
    private (int, object?) Publish(JsonNode statement)
    {
        var subsession = statement["subsession_id"]!.GetValue<int>().ToString();
        Replace("iracing/press/" + subsession, "author_id", statement["author_id"]!.ToString(), statement);
        return (200, Press(subsession));
    }

    private JsonObject Press(string subsession)
    {
        var statements = Collection("iracing/press/" + subsession);
        return new JsonObject { ["statements"] = statements.DeepClone(), ["total"] = statements.Count };
    }

    /// <summary>One note per driver and owner (viewer_id); a newer one replaces the owner's last one.</summary>
    private (int, object?) SaveNote(JsonNode note)
    {
        Replace("iracing/notes/" + note["viewer_id"]!.GetValue<int>(), "driver_id", note["driver_id"]!.ToString(), note);
        return (200, note.DeepClone());
    }

    // ── Communities ──────────────────────────────────────────────────────────

    private (int, object?) CommunityRequest(Multipart form)
    {
        string Field(string name) => form.Fields.GetValueOrDefault(name)?.Trim() ?? "";
        var name = Field("name");
        if (name.Length == 0) return (400, Error("Falta el nombre"));
        foreach (var (link, host) in new[] { ("discord", "discord"), ("twitch", "twitch.tv"), ("youtube", "youtube"), ("website", "") })
        {
            var value = Field(link);
            if (value.Length > 0 && !(Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    && uri.Scheme is "http" or "https" && uri.Host.Contains(host)))
                return (400, Error($"El enlace de {link} no es válido"));
        }

        var all = Collection("communities").OfType<JsonObject>().ToList();
        if (all.Any(c => c["status"]?.ToString() != "rejected"
                         && string.Equals(c["name"]?.ToString(), name, StringComparison.OrdinalIgnoreCase)))
            return (409, Error("Esa comunidad ya está en el listado o pendiente de revisar"));
        var requester = int.Parse(Field("requester_id"));
        if (all.Count(c => c["status"]?.ToString() == "pending" && c["requester_id"]?.GetValue<int>() == requester) >= 3)
            return (409, Error("Ya tienes 3 solicitudes pendientes de revisar"));

        var id = NewId();
        var logoUrl = "";
        if (form.Files.TryGetValue("logo", out var logo))
        {
            var ext = Path.GetExtension(logo.FileName).ToLowerInvariant();
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) return (400, Error("El logo tiene que ser PNG, JPG o WEBP"));
            if (logo.Data.Length > 1024 * 1024) return (400, Error("El logo no puede pasar de 1 MB"));
            logoUrl = "communities/logos/" + id + ext;
            _files[logoUrl] = logo.Data;
        }

        var community = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["description"] = Field("description"),
            ["discord"] = Field("discord"), ["twitch"] = Field("twitch"), ["youtube"] = Field("youtube"),
            ["website"] = Field("website"), ["contact"] = Field("contact"), ["logo_url"] = logoUrl,
            ["status"] = "pending", ["requester_id"] = requester, ["requester_name"] = Field("requester_name"),
            ["reject_reason"] = "",
        };
        Collection("communities").Add(community);
        return (201, community.DeepClone());
    }

    private (int, object?) Admin(HttpListenerRequest request, string method, string[] parts, Dictionary<string, string> args, byte[] body)
    {
        if (string.IsNullOrEmpty(AdminKey)) return (503, Error("La administración no está configurada en el servidor"));
        if (request.Headers["X-Admin-Key"] != AdminKey) return (401, Error("Clave de administrador no válida"));

        var list = Collection("communities");
        JsonObject? Find(string id) => list.OfType<JsonObject>().FirstOrDefault(c => c["id"]?.ToString() == id);
        switch (method, parts)
        {
            case ("GET", ["communities", "requests"]):
                return (200, Filter(list, "status", args.GetValueOrDefault("status") ?? "pending"));
            case ("POST", ["communities", "requests", var id, var action]) when action is "approve" or "reject":
                if (Find(id) is not { } pending || pending["status"]?.ToString() != "pending")
                    return (404, Error("Solicitud no encontrada"));
                pending["status"] = action == "approve" ? "approved" : "rejected";
                if (action == "reject") pending["reject_reason"] = JsonNode.Parse(body)?["reason"]?.ToString() ?? "";
                return (200, pending.DeepClone());
            case ("DELETE", ["communities", var id]):
                if (Find(id) is not { } community) return (404, Error("Comunidad no encontrada"));
                list.Remove(community);
                return (200, new JsonObject { ["ok"] = true });
        }
        return (404, Error("No encontrado"));
    }

    /// <summary>The fields and files of a multipart/form-data body.</summary>
    private sealed class Multipart
    {
        public Dictionary<string, string> Fields { get; } = new();
        public Dictionary<string, (string FileName, byte[] Data)> Files { get; } = new();

        public static Multipart Read(string? contentType, byte[] body)
        {
            var form = new Multipart();
            var boundary = contentType?.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?[9..].Trim('"');
            if (boundary == null) return form;
            var marker = Encoding.ASCII.GetBytes("--" + boundary);
            var start = IndexOf(body, marker, 0);
            while (start >= 0)
            {
                var headersAt = start + marker.Length + 2;   // past the marker and its CRLF
                var next = IndexOf(body, marker, headersAt);
                if (next < 0) break;
                var headersEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), headersAt);
                var headers = Encoding.UTF8.GetString(body, headersAt, headersEnd - headersAt);
                var data = body[(headersEnd + 4)..(next - 2)];   // the part ends in CRLF
                string? Param(string name) => headers.Split(';', '\n').Select(p => p.Trim())
                    .FirstOrDefault(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim('"', '\r');
                var fieldName = Param("name") ?? "";
                if (Param("filename") is { } fileName) form.Files[fieldName] = (fileName, data);
                else form.Fields[fieldName] = Encoding.UTF8.GetString(data);
                start = next;
            }
            return form;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from) =>
            haystack.AsSpan(from).IndexOf(needle) is var i and >= 0 ? from + i : -1;
    }
}
