/*
 * Drives OBS Studio remotely over its WebSocket. ConnectAsync opens the socket and performs the
 * Hello/Identify/Identified handshake, and it must succeed before any request is sent. Every query
 * and command then goes through RequestAsync, which numbers requests from the shared _nextId
 * counter and reads messages until the matching response arrives. Status and scene queries turn
 * non-cancellation failures into null or an empty list. Start, stop and scene changes let
 * RequestAsync's exceptions propagate.
 */
using System.Text.Json.Nodes;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// Control remoto de OBS Studio por su WebSocket integrado (obs-websocket v5). Códigos de
/// operación: el 0 es Hello (con "authentication" si OBS pide contraseña), el 1 Identify y
/// el 2 Identified son el apretón de manos; una Request (6) va con "requestType", un
/// "requestId" y opcionalmente "requestData"; la RequestResponse (7) repite la "requestId"
/// y lleva un "requestStatus" con result y, si no ha ido bien, un comment.
///
/// Aquí no hay un proceso que lanzar ni cerrar. Las llamadas no llevan plazo; las agota
/// el token.
/// </summary>
public class ObsRecorder : JsonSocketRecorder
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _password;
    private readonly string _recordDir;
    /// <summary>
    /// Incremented on each request, so each reply can be paired with the request that sent it; the
    /// first request uses "1".
    /// </summary>
    private int _nextId = 1;

    public ObsRecorder(string host, int port, string password, string recordDir)
    {
        _host = host;
        _port = port;
        _password = password;
        _recordDir = recordDir;
    }

    public override string Name => "OBS";

    public override async Task<bool> ConnectAsync(CancellationToken token)
    {
        // If the socket cannot be opened, this returns false without starting the handshake.
        if (!await OpenAsync(new Uri($"ws://{_host}:{_port}"), token)) return false;
        try
        {
            var hello = await ReceiveAsync(token);
            // A null message (closed connection) also fails this check, because the cast yields
            // null, which is not 0.
            if ((int?)hello?["op"] != 0)
                throw new InvalidOperationException("OBS no ha enviado el saludo de obs-websocket v5");

            // With no event subscriptions, OBS pushes few unsolicited messages, though
            // RequestAsync skips any that do arrive.
            var identify = new JsonObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
            var auth = hello["d"]?["authentication"];
            // The password is only used when the Hello carries an authentication challenge;
            // otherwise Identify is sent without it.
            if (auth != null)
                identify["authentication"] = AuthResponse(_password,
                    auth["salt"].ToString(), auth["challenge"].ToString());

            await SendAsync(new JsonObject { ["op"] = 1, ["d"] = identify }, token);
            if ((int?)(await ReceiveAsync(token))?["op"] != 2)
                throw new InvalidOperationException("OBS ha rechazado la identificación (¿contraseña?)");
            return true;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Any handshake failure closes the socket and reports false; cancellation instead
            // propagates as an exception.
            Close();
            return false;
        }
    }

    /// <summary>
    /// authentication_response de obs-websocket:
    /// base64(sha256(base64(sha256(password+salt))+challenge)), sin ningún aderezo más.
    /// </summary>
    public static string AuthResponse(string password, string salt, string challenge)
    {
        // First round: hash password+salt and base64 the result. Second round: hash that base64
        // text plus the challenge and encode again. Both rounds hash UTF-8 bytes of concatenated
        // strings.
        var secret = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret + challenge)));
    }

    private async Task<JsonNode?> RequestAsync(string type, CancellationToken token,
                                               JsonObject? data = null)
    {
        var id = (_nextId++).ToString();
        var body = new JsonObject { ["requestType"] = type, ["requestId"] = id };
        if (data != null) body["requestData"] = data;
        await SendAsync(new JsonObject { ["op"] = 6, ["d"] = body }, token);

        for (; ; )
        {
            var msg = await ReceiveAsync(token)
                      ?? throw new InvalidOperationException(L.T("OBS ha cerrado la conexión"));
            // Skips events and responses to other ids, such as replies left over from an earlier
            // request that was cancelled mid-wait.
            if ((int?)msg["op"] != 7 || msg["d"]?["requestId"]?.ToString() != id) continue;
            var status = msg["d"]?["requestStatus"];
            // A missing status or a result other than true throws, with OBS's comment in the
            // message.
            if (status is null || status["result"]?.GetValue<bool>() != true)
                throw new InvalidOperationException(
                    L.F("OBS ha rechazado {0}: {1}", type, status?["comment"]));
            // May be null for requests that return no data, such as StartRecord, so callers use
            // null-conditional access.
            return msg["d"]?["responseData"];
        }
    }

    public override async Task<bool?> IsRecordingAsync(CancellationToken token)
    {
        try
        {
            // Null means the status is unknown: the request failed or the response has no
            // outputActive.
            return (await RequestAsync("GetRecordStatus", token))?["outputActive"]?.GetValue<bool>();
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    public override async Task<bool?> IsStreamingAsync(CancellationToken token)
    {
        try
        {
            return (await RequestAsync("GetStreamStatus", token))?["outputActive"]?.GetValue<bool>();
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    public override async Task<bool> StartRecordingAsync(CancellationToken token)
    {
        // Only a confirmed "recording" skips the request and returns false; an unknown status
        // still sends StartRecord.
        if (await IsRecordingAsync(token) == true) return false;
        await RequestAsync("StartRecord", token);
        // Pauses one second after OBS accepts the request before reporting true; cancellation
        // during the pause throws.
        await Task.Delay(1000, token);
        return true;
    }

    public override async Task<bool> StopRecordingAsync(CancellationToken token)
    {
        // Only a confirmed "not recording" skips StopRecord; an unknown status still sends it.
        if (await IsRecordingAsync(token) == false) return true;
        await RequestAsync("StopRecord", token);
        await Task.Delay(2000, token);
        return true;
    }

    public override async Task<string?> CurrentSceneAsync(CancellationToken token)
    {
        try
        {
            var data = await RequestAsync("GetCurrentProgramScene", token);
            // Reads sceneName first and falls back to currentProgramSceneName.
            return data?["sceneName"]?.ToString() ?? data?["currentProgramSceneName"]?.ToString();
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    public override async Task<List<string>> ListScenesAsync(CancellationToken token)
    {
        try
        {
            var scenes = (await RequestAsync("GetSceneList", token))?["scenes"] as JsonArray
                         ?? new JsonArray();
            // OBS devuelve las escenas en orden inverso al de la lista.
            return scenes.Select(s => s?["sceneName"]?.ToString()).OfType<string>().Reverse().ToList();
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return [];
        }
    }

    public override async Task<bool> SetSceneAsync(string name, CancellationToken token)
    {
        // The match ignores case, and OBS receives its own spelling: "gameplay" selects
        // "Gameplay". If the listing fails, the list is empty and this returns false.
        var real = (await ListScenesAsync(token)).FirstOrDefault(s =>
            string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
        if (real is null) return false;
        await RequestAsync("SetCurrentProgramScene", token,
            new JsonObject { ["sceneName"] = real });
        return true;
    }

    public override async Task<string?> RecordDirectoryAsync(CancellationToken token)
    {
        // A configured directory takes precedence over asking OBS.
        if (!string.IsNullOrWhiteSpace(_recordDir)) return _recordDir;
        try
        {
            return (await RequestAsync("GetRecordDirectory", token))?["recordDirectory"]?.ToString();
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // If the query fails, this falls back to the factory default for an empty argument.
            return RecorderFactory.DefaultRecordDirectory("");
        }
    }
}
