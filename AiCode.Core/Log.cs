namespace AiCode.Core;

/// <summary>Лог в файл: без него «почему ИИ ковыряется через PowerShell» не разобрать — MCP-сервер и мост запускаются скрытыми.</summary>
public static class Log
{
	static readonly object Gate = new();

	public static void Info(string msg) => Write("INFO", msg);
	public static void Error(string msg, Exception? e = null) => Write("ERR ", e is null ? msg : $"{msg}: {e.GetType().Name}: {e.Message}");

	static void Write(string level, string msg)
	{
		try
		{
			// The lock serialises writers inside this process so concurrent lines do not
			// interleave in the same daily file.
			lock (Gate)
			{
				Directory.CreateDirectory(Paths.Logs);
				// The file name follows local time, so each calendar day gets its own file, e.g.
				// aicode-20240131.log.
				var f = Path.Combine(Paths.Logs, $"aicode-{DateTime.Now:yyyyMMdd}.log");
				File.AppendAllText(f, $"{DateTime.Now:HH:mm:ss.fff} {level} {msg}{Environment.NewLine}", System.Text.Encoding.UTF8);
			}
		}
		catch { /* лог — не повод падать */ }
	}

	public static void Cleanup(int days = 7)
	{
		try
		{
			if (!Directory.Exists(Paths.Logs)) return;
			// Age is judged by last write time, so a log still being appended to today is never
			// removed.
			foreach (var f in Directory.GetFiles(Paths.Logs, "aicode-*.log"))
				if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)) File.Delete(f);
		}
		catch { }
	}
}
