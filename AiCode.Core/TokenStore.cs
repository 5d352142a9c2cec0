/*
 * Keeps one saved login (server, email and token) in device.json under Paths.AppData, where only
 * the token is DPAPI-encrypted and Base64-encoded. Load reverses Save and returns null when the
 * file or token is missing or any step fails, logging the error.
 */
using System.Text.Json;

namespace AiCode.Core;

/// <summary>
/// Токены в %AppData%\aicode\device.json. Значение зашифровано DPAPI — прочитать может только своя учётка.
/// </summary>
public static class TokenStore
{
	public record Saved(string Server, string Email, string Token);

	static string FilePath => Path.Combine(Paths.AppData, "device.json");

	public static Saved? Load()
	{
		try
		{
			if (!File.Exists(FilePath)) return null;
			var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
			if (d == null || !d.TryGetValue("token", out var t)) return null;
			// Base64 decode, then Unprotect, then UTF-8: the reverse of the steps in Save.
			var plain = System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(t)));
			return new Saved(d.GetValueOrDefault("server", ""), d.GetValueOrDefault("email", ""), plain);
		}
		catch (Exception e) { Log.Error("токен не прочитан", e); return null; }
	}

	public static void Save(string server, string email, string token)
	{
		Directory.CreateDirectory(Paths.AppData);
		var enc = Convert.ToBase64String(Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(token)));
		var payload = JsonSerializer.Serialize(new Dictionary<string, string>
		{
			["server"] = server,
			["email"] = email,
			["token"] = enc,
			["saved"] = DateTime.UtcNow.ToString("o")
		});
		// Writing a temporary file and then moving it over the old one keeps an interrupted write
		// from leaving a truncated device.json.
		var tmp = FilePath + ".tmp";
		File.WriteAllText(tmp, payload);
		File.Move(tmp, FilePath, true);
	}

	public static void Clear()
	{
		try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
	}
}
