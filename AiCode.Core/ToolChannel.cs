/*
 * Keeps a WebSocket connection to the server alive, receives tool calls over it, runs each through
 * the supplied handler on its own task and sends the outcome back as a tool_result message. Loop
 * connects with a bearer token and sends hello with the known projects. It then starts a 25-second
 * ping task and reads messages until the socket closes or fails. After that it cancels running
 * calls, disposes the socket and waits a growing pause before retrying. Send passes every write
 * through one semaphore, because the pinger, call tasks and outside callers share the current
 * socket.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiCode.Core;

/// <summary>Вызов инструмента, пришедший с сервера.</summary>
public class ToolCall
{
    [JsonPropertyName("call_id")]
    public string CallId { get; set; } = "";

    [JsonPropertyName("chat_id")]
    public long ChatId { get; set; }

    [JsonPropertyName("project_uid")]
    public string ProjectUid { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Dispatch clones Args after deserialising, because the element would otherwise belong to a
    /// JsonDocument that is disposed when Dispatch returns.
    /// </summary>
    [JsonPropertyName("args")]
    public JsonElement Args { get; set; }
}

/// <summary>
/// Канал инструментов: постоянное WebSocket-соединение клиента с сервером.
/// Без него серверная часть не может прочитать файл или запустить команду —
/// инструменты выполняются здесь, на машине пользователя. Канал сам себя
/// восстанавливает: после обрыва переподключается с паузой.
/// </summary>
public class ToolChannel : IDisposable
{
    private readonly string url;
    /// <summary>
    /// The token is read anew on each connection attempt, so a changed token takes effect on the
    /// next reconnect.
    /// </summary>
    private readonly Func<string> token;
    private readonly Func<IEnumerable<string>> projects;
    private readonly Func<ToolCall, CancellationToken, Task<ToolResult>> handler;
    private readonly CancellationTokenSource life = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    /// <summary>
    /// Maps a call id to the source that cancels its handler; an entry lives from Dispatch until
    /// the handler finishes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> running = new();
    /// <summary>
    /// Replaced on each attempt; Send reads it without locking.
    /// </summary>
    private ClientWebSocket? ws;

    /// <summary>Связь есть только между отправкой «hello» и обрывом.</summary>
    public bool Connected { get; private set; }
    /// <summary>
    /// Raised only when Connected actually flips, from the loop's background task.
    /// </summary>
    public event Action<bool>? StateChanged;

    public ToolChannel(string server, Func<string> token,
        Func<IEnumerable<string>> projects,
        Func<ToolCall, CancellationToken, Task<ToolResult>> handler)
    {
        var root = server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "wss://" + server[8..]
            : server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? "ws://" + server[7..] : server;
        url = root.TrimEnd('/') + "/api/ws";
        this.token = token;
        this.projects = projects;
        this.handler = handler;
    }

    /// <summary>
    /// Runs Loop on the thread pool without awaiting it; nothing connects until this is called.
    /// </summary>
    public void Start() => _ = Task.Run(Loop);

    public void Dispose()
    {
        // Cancelling life ends the loop, its pauses, pending receives and sends, and every running
        // call through its linked source. Abort breaks a socket that is still connecting or open.
        life.Cancel();
        try { ws?.Abort(); } catch { }
    }

    // ── Поддержание соединения ──────────────────────────────────────────

    private async Task Loop()
    {
        // Pause after a connection fails or ends: 2, 5 and 10 seconds, then 30 for every later
        // attempt.
        int[] delays = [2, 5, 10, 30];
        int attempt = 0;
        while (!life.IsCancellationRequested)
        {
            var tok = token();
            // Without a token no connection is tried, and the token is polled every 3 seconds.
            if (string.IsNullOrEmpty(tok)) { await Delay(3); continue; }

            try
            {
                // sock keeps this attempt's socket for the pinger, so the pinger stops when its
                // own socket closes, even after ws points to a newer one.
                var sock = ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + tok);
                ws.Options.SetRequestHeader("X-App-Version", Paths.Version);
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // The 15-second limit covers only the handshake; the linked source also stops it
                // on Dispose.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(life.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(new Uri(url), timeout.Token);
                }
                await Send(new { type = "hello", version = Paths.Version, projects = projects().ToArray() });
                // Reset only after hello is sent. Failed handshakes keep lengthening the pause,
                // while a session that worked and then dropped waits 2 seconds.
                attempt = 0;
                SetState(true);
                _ = Task.Run(async () =>
                {
                    while (sock.State == WebSocketState.Open && !life.IsCancellationRequested)
                    {
                        await Delay(25);
                        // A failed ping ends the pinger.
                        try { await Send(new { type = "ping" }); } catch { break; }
                    }
                });
                await Receive(ws);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !life.IsCancellationRequested)
            {
                // Cancellation caused by Dispose is not caught and leaves Loop. Any other failure,
                // including a handshake timeout, is logged only on the first attempt of a series.
                if (attempt == 0) Log.Error("канал инструментов", ex);
            }

            SetState(false);
            // Calls started on the lost connection are cancelled.
            foreach (var r in running.Values) Cancel(r);
            try { ws?.Dispose(); } catch { }
            // Math.Min holds the index at the last delay. For example, the fifth failure in a row
            // has attempt 4, uses delays[3] and waits 30 seconds.
            await Delay(delays[Math.Min(attempt++, delays.Length - 1)]);
        }
    }

    /// <summary>
    /// ContinueWith swallows the cancellation of Task.Delay, so Dispose ends a pause without an
    /// exception and the loop condition then stops.
    /// </summary>
    private Task Delay(int sec) => Task.Delay(TimeSpan.FromSeconds(sec), life.Token)
        .ContinueWith(_ => { });

    /// <summary>
    /// A call that ended just after its source was looked up has disposed that source already, and
    /// Cancel on it throws; such a call needs no cancelling.
    /// </summary>
    private static void Cancel(CancellationTokenSource cts)
    {
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void SetState(bool on)
    {
        // Repeated states are ignored, so listeners see only changes.
        if (Connected == on) return;
        Connected = on;
        StateChanged?.Invoke(on);
    }

    // ── Приём ───────────────────────────────────────────────────────────

    private async Task Receive(ClientWebSocket s)
    {
        // Fragments collect in msg until EndOfMessage, so a message may exceed the buffer. For
        // example, a 150 KB message takes at least three reads before it is decoded.
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        while (s.State == WebSocketState.Open && !life.IsCancellationRequested)
        {
            var r = await s.ReceiveAsync(new ArraySegment<byte>(buf), life.Token);
            // A Close frame ends receiving; Loop then disposes the socket and reconnects.
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // GetBuffer avoids a copy, but only the first Length bytes are valid; SetLength(0)
            // reuses the stream for the next message.
            var json = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
            msg.SetLength(0);
            Dispatch(json);
        }
    }

    /// <summary>
    /// tool_call starts the handler on its own task, tool_cancel cancels a running call by id, and
    /// other types are ignored. Malformed JSON or a missing type is logged and skipped, so the
    /// receive loop keeps going.
    /// </summary>
    private void Dispatch(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.GetProperty("type").GetString();
            if (type == "tool_call")
            {
                var call = JsonSerializer.Deserialize<ToolCall>(doc.RootElement)!;
                call.Args = call.Args.Clone();
                var cts = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
                // A repeated call id overwrites the earlier source, so a later tool_cancel reaches
                // only the newer call.
                running[call.CallId] = cts;
                _ = Task.Run(async () =>
                {
                    ToolResult res;
                    // Cancellation becomes a failed result with summary прервано, and any other
                    // exception a failed result carrying its message. Either way the entry is
                    // removed and the source disposed before the reply is sent.
                    try { res = await handler(call, cts.Token); }
                    catch (OperationCanceledException) { res = ToolResult.Fail("выполнение прервано", "прервано"); }
                    catch (Exception ex) { Log.Error($"инструмент {call.Name}", ex); res = ToolResult.Fail("сбой инструмента: " + ex.Message); }
                    finally { running.TryRemove(call.CallId, out _); cts.Dispose(); }
                    try
                    {
                        // Send drops the reply if no connection is open at that moment, and a send
                        // failure is only logged.
                        await Send(new
                        {
                            type = "tool_result",
                            call_id = call.CallId,
                            ok = res.Ok,
                            content = res.Content,
                            summary = res.Summary,
                            body = res.Body,
                            lang = res.Lang,
                            image = res.Image,
                        });
                    }
                    catch (Exception ex) { Log.Error("ответ инструмента не ушёл", ex); }
                });
            }
            else if (type == "tool_cancel"
                && doc.RootElement.TryGetProperty("call_id", out var cid)
                && running.TryGetValue(cid.GetString() ?? "", out var cts))
                Cancel(cts);
        }
        catch (Exception ex) { Log.Error("сообщение канала", ex); }
    }

    // ── Отправка ────────────────────────────────────────────────────────

    /// <summary>Отправляет сообщение серверу; без открытого соединения ничего не делает.</summary>
    public async Task Send(object obj)
    {
        // The socket is captured once, so a reconnect that swaps ws cannot split the check from
        // the send.
        var s = ws;
        if (s == null || s.State != WebSocketState.Open) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(obj);
        // ClientWebSocket allows one send at a time, so concurrent senders queue here.
        await sendLock.WaitAsync();
        try { await s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, life.Token); }
        finally { sendLock.Release(); }
    }

    /// <summary>Сообщает серверу, какие проекты этот клиент знает.</summary>
    public Task UpdateProjects() => Send(new { type = "projects", projects = projects().ToArray() });
}
