/*
 * Drives the recorder with JSON-RPC calls over the base class socket. ConnectAsync opens a
 * connection and optionally authenticates. Every query and command then goes through RequestAsync,
 * which sends one numbered call and waits for the reply carrying the same id. Status queries map
 * getModel strings to true, false or null, and return null on failure. Start and stop share one
 * toggle method, so _startedByUs and _stopRequested track whether this instance started the
 * recording and whether a stop has already been sent.
 */
using System.Text.Json.Nodes;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// Grabadora = Streamlabs Desktop, mediante JSON-RPC 2.0 sobre WebSocket.
/// Estados de grabación: offline|starting|recording|stopping|wrote; el servicio es
/// StreamingService, resource = getModel.
/// </summary>
public class StreamlabsRecorder : JsonSocketRecorder
{
    private readonly string _host;
    private readonly int _port;
    private readonly string? _token;
    private readonly string? _recordDir;
    /// <summary>
    /// StopRecordingAsync toggles only when this is set, so a recording started elsewhere is left
    /// running.
    /// </summary>
    private bool _startedByUs;
    /// <summary>
    /// Prevents a second stop call from toggling again, which would turn recording back on.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Ids keep increasing for the life of the instance and are not reset when ConnectAsync
    /// reconnects.
    /// </summary>
    private int _nextId = 1;

    public StreamlabsRecorder(string host, int port, string? token, string? recordDir)
    {
        _host = host;
        _port = port;
        _token = token;
        _recordDir = recordDir;
    }

    public override string Name => "Streamlabs";

    /// <summary>Conecta y autentica, probando las rutas /api/websocket y /api.</summary>
    public override async Task<bool> ConnectAsync(CancellationToken token)
    {
        // Tries "/api/websocket" first, then "/api". A path whose socket fails to open, or whose
        // auth request fails, is closed before the next path is tried.
        foreach (var path in new[] { "/api/websocket", "/api" })
        {
            if (!await OpenAsync(new Uri($"ws://{_host}:{_port}{path}"), token)) continue;
            try
            {
                // With no token, no auth call is sent, and success only means the socket opened.
                if (!string.IsNullOrEmpty(_token))
                    await RequestAsync("auth", "TcpServerService", token, JsonValue.Create(_token));
                return true;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                Close();
            }
        }
        return false;
    }

    private async Task<JsonNode?> RequestAsync(string method, string resource, CancellationToken token,
        params JsonNode[] args)
    {
        int id = _nextId++;
        var parameters = new JsonObject { ["resource"] = resource };
        if (args.Length > 0) parameters["args"] = new JsonArray(args);
        await SendAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters,
        }, token);
        // Any message whose id is not a number equal to this call's id is skipped. Each skipped
        // message restarts ReceiveAsync's 5-second timeout.
        while (true)
        {
            var reply = await ReceiveAsync(token)
                ?? throw new InvalidOperationException(L.T("Streamlabs ha cerrado la conexión"));
            if (reply["id"] is not JsonValue identifier || identifier.GetValueKind() != System.Text.Json.JsonValueKind.Number || (int)reply["id"]! != id)
                continue;
            // A non-null error member becomes an exception naming the method and carrying the
            // error text.
            if (reply["error"] != null)
                throw new InvalidOperationException(L.F("Streamlabs ha rechazado {0}: {1}", method, reply["error"]));
            return reply["result"];
        }
    }

    public override async Task<bool?> IsRecordingAsync(CancellationToken token)
    {
        try
        {
            // The status is lowercased before matching, so "Wrote" gives false. "starting" and
            // "stopping" count as recording. A missing or unrecognised status gives null.
            string? status = (await RequestAsync("getModel", "StreamingService", token))?["recordingStatus"]?.ToString()?.ToLowerInvariant();
            return status switch { "recording" or "starting" or "stopping" => true,
                                   "offline" or "wrote" => false, _ => null };
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>Estado del stream según streamingStatus.</summary>
    public override async Task<bool?> IsStreamingAsync(CancellationToken token)
    {
        try
        {
            string? status = (await RequestAsync("getModel", "StreamingService", token))?["streamingStatus"]?.ToString()?.ToLowerInvariant();
            return status switch { "live" or "starting" or "reconnecting" or "ending" => true,
                                   "offline" => false, _ => null };
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    public override async Task<bool> StartRecordingAsync(CancellationToken token)
    {
        // Proceeds only when the status is definitely false. An unknown status (null) or an active
        // recording returns false without sending the toggle.
        if (await IsRecordingAsync(token) is not false) return false; // ya graba o no se sabe
        await RequestAsync("toggleRecording", "StreamingService", token);
        _startedByUs = true;
        _stopRequested = false;
        // If the token is cancelled during this wait, the delay throws, but the flags above are
        // already set.
        await Task.Delay(1000, token); // margen para que empiece
        return true;
    }

    public override async Task<bool> StopRecordingAsync(CancellationToken token)
    {
        if (!_startedByUs || _stopRequested) return true;
        // Set before sending, so if the request throws, later calls return true without sending
        // the toggle again.
        _stopRequested = true;
        await RequestAsync("toggleRecording", "StreamingService", token);
        _startedByUs = false;
        // This call also returns true when there was nothing to stop.
        await Task.Delay(2000, token); // margen para que Streamlabs vacíe el buffer a disco
        return true;
    }

    public override async Task<string?> CurrentSceneAsync(CancellationToken token)
    {
        try { return (await RequestAsync("activeScene", "ScenesService", token))?["name"]?.ToString(); }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    private async Task<List<(string id, string name)>> ScenesAsync(CancellationToken token)
    {
        var scenes = (await RequestAsync("getScenes", "ScenesService", token)) as JsonArray ?? new JsonArray();
        // A result that is not an array gives an empty list, and entries missing an id or a name
        // are dropped.
        return scenes.Where(s => s?["id"] != null && s["name"] != null)
                     .Select(s => (s!["id"]!.ToString(), s["name"]!.ToString())).ToList();
    }

    public override async Task<List<string>> ListScenesAsync(CancellationToken token)
    {
        try { return (await ScenesAsync(token)).Select(s => s.name).ToList(); }
        catch (Exception) when (!token.IsCancellationRequested) { return new List<string>(); }
    }

    public override async Task<bool> SetSceneAsync(string name, CancellationToken token)
    {
        // The name match ignores case and takes the first scene on duplicates. When nothing
        // matches, the default tuple has a null id, which the next line turns into false.
        var scene = (await ScenesAsync(token)).FirstOrDefault(s =>
            string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
        if (scene.id == null) return false;
        await RequestAsync("makeSceneActive", "ScenesService", token, JsonValue.Create(scene.id));
        return true;
    }

    /// <summary>Devuelve la carpeta de grabación configurada, o Vídeos.</summary>
    public override Task<string?> RecordDirectoryAsync(CancellationToken token) =>
        Task.FromResult<string?>(RecorderFactory.DefaultRecordDirectory(_recordDir));
}
