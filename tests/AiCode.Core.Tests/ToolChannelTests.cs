/*
 * Tests the tool channel against a local service stub: the handshake and a served call, error and
 * cancellation answers, reconnecting after a dropped connection, and refusing a missing or wrong
 * token. Each test starts a channel through Start, which records every StateChanged value in
 * states. It then polls the stub or the channel with Until until the expected state shows up.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AiCode.Stubs;

namespace AiCode.Core.Tests;

public sealed class ToolChannelTests : IDisposable
{
	const string Token = "test-token";
	readonly TempDir temp = new();
	readonly ServiceStub stub;
	readonly List<bool> states = [];
	/// <summary>
	/// Read through a closure each time the channel asks, so reassigning it changes what
	/// UpdateProjects sends.
	/// </summary>
	string[] projects = ["p1"];

	public ToolChannelTests()
	{
		// Binding to port 0 makes the OS pick a free loopback port, and the listener is stopped
		// right away so the stub can take that port.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		var port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		stub = new ServiceStub(port, Token);
	}

	public void Dispose() { stub.Dispose(); temp.Dispose(); }

	/// <summary>
	/// Polls every 20 ms and throws TimeoutException once the deadline passes, so a stuck test
	/// fails instead of hanging.
	/// </summary>
	static async Task Until(Func<bool> done, int seconds = 10)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!done())
		{
			if (DateTime.UtcNow > end) throw new TimeoutException();
			await Task.Delay(20);
		}
	}

	ToolChannel Start(Func<ToolCall, CancellationToken, Task<ToolResult>> handler, string token = Token)
	{
		var ch = new ToolChannel(stub.Address.TrimEnd('/'), () => token, () => projects, handler);
		ch.StateChanged += on => { lock (states) states.Add(on); };
		ch.Start();
		return ch;
	}

	[Fact]
	public async Task ConnectsWithHelloAndServesACall()
	{
		ToolCall? got = null;
		using var ch = Start((call, _) => { got = call; return Task.FromResult(new ToolResult(true, "текст", "a.py", "print(1)", "python")); });
		await Until(() => states.Count == 1 && stub.Hello != null);
		Assert.Equal(("/api/ws", Paths.Version), (stub.Path, stub.AppVersion));
		Assert.Equal(Paths.Version, stub.Hello!.Value.GetProperty("version").GetString());
		Assert.Equal(["p1"], stub.Projects);
		Assert.Equal([true], states);

		var id = await stub.Call("read", "p1", "{\"path\":\"a.py\"}", 7);
		var r = await stub.Result(id).WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal((id, 7L, "p1", "read", "a.py"), (got!.CallId, got.ChatId, got.ProjectUid, got.Name, got.Args.GetProperty("path").GetString()));
		Assert.True(r.GetProperty("ok").GetBoolean());
		// The four ToolResult strings come back as content, summary, body and lang, in constructor
		// order.
		Assert.Equal(["текст", "a.py", "print(1)", "python"], new[] { "content", "summary", "body", "lang" }.Select(k => r.GetProperty(k).GetString()));

		projects = ["p1", "p2"];
		await ch.UpdateProjects();
		await Until(() => stub.Projects.Length == 2);
		Assert.Contains(stub.Messages, m => m.GetProperty("type").GetString() == "projects");
	}

	[Fact]
	public async Task FailingAndCancelledCallsAnswerWithErrors()
	{
		using var ch = Start(async (call, ct) =>
		{
			if (call.Name == "boom") throw new IOException("диск");
			await Task.Delay(Timeout.Infinite, ct);
			return new ToolResult(true, "");
		});
		await Until(() => ch.Connected);
		var r = await stub.Result(await stub.Call("boom", "p1", "{}")).WaitAsync(TimeSpan.FromSeconds(10));
		Assert.False(r.GetProperty("ok").GetBoolean());
		Assert.Equal("Ошибка: сбой инструмента: диск", r.GetProperty("content").GetString());

		var id = await stub.Call("wait", "p1", "{}");
		// The pause gives the call time to reach the handler, which then blocks until its
		// cancellation token fires.
		await Task.Delay(200);
		await stub.Cancel(id);
		r = await stub.Result(id).WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal(("Ошибка: выполнение прервано", "прервано"), (r.GetProperty("content").GetString(), r.GetProperty("summary").GetString()));
	}

	[Fact]
	public async Task ReconnectsAfterADrop()
	{
		using var ch = Start((_, _) => Task.FromResult(new ToolResult(true, "")));
		await Until(() => stub.Hellos == 1);
		stub.Drop();
		await Until(() => !ch.Connected);
		// Dropping the socket yields false, then the reconnect yields true again along with a
		// second hello.
		await Until(() => stub.Hellos == 2 && states.Count == 3);
		Assert.Equal([true, false, true], states);
	}

	[Fact]
	public async Task NoOrWrongTokenNeverConnects()
	{
		using var empty = Start((_, _) => Task.FromResult(new ToolResult(true, "")), "");
		using var wrong = Start((_, _) => Task.FromResult(new ToolResult(true, "")), "wrong");
		// The empty-token channel never reaches the stub, so only the wrong token is refused. The
		// extra half second checks that no further refusal or hello follows.
		await Until(() => stub.Refused == 1);
		await Task.Delay(500);
		Assert.Equal((1, 0, false, false), (stub.Refused, stub.Hellos, empty.Connected, wrong.Connected));
	}
}
