// The library's example: opens a project, keeps a sign-in, and serves the service's tool calls
// ("read" gives a file of the project) until Enter.
using AiCode.Core;

if (args.Length < 3) { Console.Error.WriteLine("usage: AiCode.Example PROJECT_FOLDER SERVER TOKEN"); return 2; }
// As in the App: AICODE_DATA points the data folder (sign-in, log) elsewhere.
var data = Environment.GetEnvironmentVariable("AICODE_DATA");
if (!string.IsNullOrEmpty(data)) Paths.Override(data);

var project = ProjectInfo.Open(args[0]);
Console.WriteLine($"project {project.Name}, uid {project.Uid}");
Console.WriteLine(project.Listing());

TokenStore.Save(args[1], "example@localhost", args[2]);
var saved = TokenStore.Load() ?? throw new InvalidOperationException("the saved sign-in did not load");
Console.WriteLine($"sign-in kept for {saved.Email} at {saved.Server}");

using var channel = new ToolChannel(saved.Server, () => saved.Token, () => [project.Uid], (call, _) => Task.FromResult(Serve(call)));
channel.StateChanged += on => Console.WriteLine(on ? "channel: connected" : "channel: disconnected");
channel.Start();
Console.WriteLine("Serving tool calls; Enter stops.");
Console.ReadLine();
return 0;

ToolResult Serve(ToolCall call)
{
	Console.WriteLine($"tool call {call.Name} {call.Args}");
	if (call.Name != "read") return ToolResult.Fail("неизвестный инструмент " + call.Name);
	var rel = call.Args.GetProperty("path").GetString() ?? "";
	var file = Path.Combine(project.Root, rel);
	var text = Text.ReadFile(file).Text;
	return new ToolResult(true, text, rel, text, Text.LangOf(file));
}
