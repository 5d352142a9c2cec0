using System.Reflection;

namespace AiCode.Core;

public static class Paths
{
	/// <summary>`%AppData%\aicode` — токен и прочие настройки.</summary>
	public static string AppData { get; private set; } =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "aicode");

	public static string Logs => Path.Combine(AppData, "logs");

	/// <summary>В тестах AppData уводим во временную папку, чтобы не затирать реальный токен.</summary>
	public static void Override(string dir) => AppData = dir;

	/// <summary>
	/// Drops build metadata after '+': "1.4.2+abc123" becomes "1.4.2"; without an informational
	/// version the result is "0.0.0".
	/// </summary>
	public static string Version => Assembly.GetEntryAssembly()
		?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
		?.InformationalVersion.Split('+')[0] ?? "0.0.0";

	/// <summary>
	/// Read from an assembly metadata entry keyed "VersionCode"; a missing or non-numeric value
	/// gives 0.
	/// </summary>
	public static int VersionCode
		=> int.TryParse(Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(x => x.Key == "VersionCode")?.Value, out var n) ? n : 0;
}
