/*
 * Supplies the WebSocket plumbing shared by recorders that exchange JSON text messages. Subclasses
 * call OpenAsync to connect a fresh socket, then pair SendAsync with ReceiveAsync over the single
 * Socket field. The connect and each reply wait have their own timeouts. Close tears the socket
 * down so the next OpenAsync starts clean.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace EvsaZo.Clips;

/// <summary>
/// Base para grabadoras que intercambian mensajes JSON sobre un ClientWebSocket.
/// </summary>
public abstract class JsonSocketRecorder : IRecorder, IDisposable
{
    /// <summary>
    /// The limit applies to each ReceiveAsync call, not to a whole exchange, so a caller that loops
    /// over several messages gets a fresh 5 seconds per message.
    /// </summary>
    protected static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
    protected ClientWebSocket? Socket;

    public abstract string Name { get; }
    public abstract Task<bool> ConnectAsync(CancellationToken token);
    public abstract Task<bool?> IsRecordingAsync(CancellationToken token);
    public abstract Task<bool?> IsStreamingAsync(CancellationToken token);
    public abstract Task<bool> StartRecordingAsync(CancellationToken token);
    public abstract Task<bool> StopRecordingAsync(CancellationToken token);
    public abstract Task<string?> CurrentSceneAsync(CancellationToken token);
    public abstract Task<List<string>> ListScenesAsync(CancellationToken token);
    public abstract Task<bool> SetSceneAsync(string name, CancellationToken token);
    public abstract Task<string?> RecordDirectoryAsync(CancellationToken token);

    protected async Task<bool> OpenAsync(Uri uri, CancellationToken token)
    {
        // A ClientWebSocket can connect only once, so any previous socket is discarded before a
        // new one is created.
        Close();
        Socket = new ClientWebSocket();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        // A 4-second timeout or a WebSocketException yields false with the socket closed, while
        // cancellation of the caller's own token propagates as an exception.
        try { await Socket.ConnectAsync(uri, timeout.Token); return true; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { Close(); return false; }
        catch (WebSocketException) { Close(); return false; }
    }

    protected async Task SendAsync(JsonNode message, CancellationToken token)
    {
        byte[] buffer = Encoding.UTF8.GetBytes(message.ToJsonString());
        // Assumes OpenAsync succeeded; the whole JSON goes out as one final text frame.
        await Socket!.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, token);
    }

    protected async Task<JsonNode?> ReceiveAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ReplyTimeout);
        var buffer = new byte[16 * 1024];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            // Fragments are appended until EndOfMessage, and a Close frame returns null so callers
            // can detect that the peer hung up; an expired timeout throws
            // OperationCanceledException.
            result = await Socket!.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // Parse throws if the reassembled text is not valid JSON.
        return JsonNode.Parse(Encoding.UTF8.GetString(stream.ToArray()));
    }

    protected void Close()
    {
        // Abort can throw depending on socket state, and that is swallowed so disposal and nulling
        // still happen.
        try { Socket?.Abort(); } catch { }
        Socket?.Dispose();
        Socket = null;
    }

    public void Dispose() => Close();
}
