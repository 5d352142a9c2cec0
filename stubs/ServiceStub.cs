// Stand-in for the AI service's tool channel endpoint (/api/ws), which is not here: a WebSocket
// server on 127.0.0.1 that accepts only the bearer token it is given, keeps the client's hello and
// "projects" messages, sends tool_call and tool_cancel, hands back each call's tool_result, and can
// drop the connection. Not the service's code. Run alone it is a console program:
//   dotnet run --project stubs -- PORT TOKEN
// it prints what arrives, and each typed line "NAME PROJECT_UID {json args}" becomes a tool call
// ("drop" drops the connection).
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace AiCode.Stubs;

public sealed class ServiceStub : IDisposable
{
	readonly HttpListener listener = new();
	readonly string token;
	readonly SemaphoreSlim sendLock = new(1, 1);
	readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> results = new();
	WebSocket? socket;
	HttpListenerContext? context;
	int nextCall;

	public string Address { get; }
	/// <summary>Each message that arrived, in order.</summary>
	public ConcurrentQueue<JsonElement> Messages { get; } = new();
	public JsonElement? Hello { get; private set; }
	public int Hellos { get; private set; }
	public string[] Projects { get; private set; } = [];
	/// <summary>Path and X-App-Version of the last accepted connection; refused ones are counted.</summary>
	public string? Path { get; private set; }
	public string? AppVersion { get; private set; }
	public int Refused { get; private set; }
	public event Action<string>? Print;

	public ServiceStub(int port, string token)
	{
		this.token = token;
		Address = $"http://127.0.0.1:{port}/";
		listener.Prefixes.Add(Address);
		listener.Start();
		_ = Task.Run(Accept);
	}

	async Task Accept()
	{
		while (listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = await listener.GetContextAsync(); } catch { return; }
			var req = ctx.Request;
			if (req.Url?.AbsolutePath != "/api/ws" || !req.IsWebSocketRequest) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
			if (req.Headers["Authorization"] != "Bearer " + token) { Refused++; ctx.Response.StatusCode = 401; ctx.Response.Close(); continue; }
			Path = req.Url.AbsolutePath;
			AppVersion = req.Headers["X-App-Version"];
			var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
			(socket, context) = (ws, ctx);
			Print?.Invoke("connected");
			_ = Task.Run(() => Receive(ws));
		}
	}

	async Task Receive(WebSocket ws)
	{
		var buf = new byte[64 * 1024];
		var msg = new MemoryStream();
		try
		{
			while (ws.State == WebSocketState.Open)
			{
				var r = await ws.ReceiveAsync(buf, CancellationToken.None);
				if (r.MessageType == WebSocketMessageType.Close) break;
				msg.Write(buf, 0, r.Count);
				if (!r.EndOfMessage) continue;
				var text = Encoding.UTF8.GetString(msg.ToArray());
				msg.SetLength(0);
				var m = JsonDocument.Parse(text).RootElement;
				Print?.Invoke(JsonSerializer.Serialize(m, Readable));
				Messages.Enqueue(m);
				switch (m.GetProperty("type").GetString())
				{
					case "hello": Hello = m; Hellos++; Projects = Strings(m); break;
					case "projects": Projects = Strings(m); break;
					case "tool_result":
						if (results.TryGetValue(m.GetProperty("call_id").GetString() ?? "", out var tcs)) tcs.TrySetResult(m);
						break;
				}
			}
		}
		catch (Exception e) { Print?.Invoke("connection lost: " + e.Message); }
	}

	static readonly JsonSerializerOptions Readable = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	static string[] Strings(JsonElement m) => m.GetProperty("projects").EnumerateArray().Select(p => p.GetString() ?? "").ToArray();

	async Task Send(object obj)
	{
		var s = socket ?? throw new InvalidOperationException("no client connected");
		await sendLock.WaitAsync();
		try { await s.SendAsync(JsonSerializer.SerializeToUtf8Bytes(obj), WebSocketMessageType.Text, true, CancellationToken.None); }
		finally { sendLock.Release(); }
	}

	/// <summary>Sends a tool_call and gives its call_id; Result(call_id) gives the tool_result.</summary>
	public async Task<string> Call(string name, string projectUid, string argsJson, long chatId = 1)
	{
		var id = "c" + Interlocked.Increment(ref nextCall);
		results[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
		using var args = JsonDocument.Parse(argsJson);
		await Send(new { type = "tool_call", call_id = id, chat_id = chatId, project_uid = projectUid, name, args = args.RootElement });
		return id;
	}

	public Task<JsonElement> Result(string callId) => results[callId].Task;

	public Task Cancel(string callId) => Send(new { type = "tool_cancel", call_id = callId });

	/// <summary>Drops the connection without a close handshake, as a lost network does.</summary>
	public void Drop()
	{
		socket?.Abort();
		// Closing the WebSocket alone leaves the listener's connection open.
		context?.Response.Abort();
	}

	public void Dispose()
	{
		Drop();
		listener.Close();
	}

	static async Task Main(string[] args)
	{
		if (args.Length < 2 || !int.TryParse(args[0], out var port)) { Console.Error.WriteLine("usage: PORT TOKEN"); return; }
		using var stub = new ServiceStub(port, args[1]);
		stub.Print += Console.WriteLine;
		Console.WriteLine($"listening on {stub.Address}api/ws; type: NAME PROJECT_UID {{json args}}, or drop");
		while (Console.ReadLine() is { } line)
		{
			try
			{
				if (line.Trim() == "drop") { stub.Drop(); continue; }
				var parts = line.Trim().Split(' ', 3);
				if (parts.Length < 2) continue;
				var id = await stub.Call(parts[0], parts[1], parts.Length > 2 ? parts[2] : "{}");
				Console.WriteLine("sent " + id);
			}
			catch (Exception e) { Console.WriteLine("error: " + e.Message); }
		}
	}
}
