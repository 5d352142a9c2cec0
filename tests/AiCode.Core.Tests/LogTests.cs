using System.Text.Json;

namespace AiCode.Core.Tests;

public class LogTests
{
	[Fact]
	public void InfoAndErrorAppendToTodaysFileAndCleanupDropsOldOnes()
	{
		using var t = new TempDir();
		Log.Info("старт");
		Log.Error("сбой", new IOException("диск"));
		var today = Path.Combine(Paths.Logs, $"aicode-{DateTime.Now:yyyyMMdd}.log");
		Assert.Equal(Path.Combine(t.Root, "data", "logs"), Paths.Logs);
		var lines = File.ReadAllLines(today);
		Assert.EndsWith("INFO старт", lines[0]);
		Assert.EndsWith("ERR  сбой: IOException: диск", lines[1]);

		var old = Path.Combine(Paths.Logs, "aicode-20000101.log");
		File.WriteAllText(old, "");
		File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
		Log.Cleanup(7);
		Assert.False(File.Exists(old));
		Assert.True(File.Exists(today));
	}

	[Fact]
	public void LatestInfoCodeAsNumberOrString()
	{
		int Code(string json) => JsonSerializer.Deserialize<LatestInfo>(json)!.CodeInt;
		Assert.Equal([5, 5, 0, 0], new[] { "{\"code\":5}", "{\"code\":\"5\"}", "{\"code\":\"beta\"}", "{}" }.Select(Code));
	}
}
