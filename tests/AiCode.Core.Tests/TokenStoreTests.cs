/*
 * Tests that the token store saves and loads a server, email and token, deletes its file on Clear,
 * and returns null with a log line when the stored token cannot be unprotected.
 */
namespace AiCode.Core.Tests;

public class TokenStoreTests
{
	[Fact]
	public void SaveLoadClear()
	{
		using var t = new TempDir();
		TokenStore.Save("https://code.service.example", "tester@example.com", "secret-token-42");
		Assert.Equal(new TokenStore.Saved("https://code.service.example", "tester@example.com", "secret-token-42"), TokenStore.Load());
		// The raw token must not appear in device.json, so Save has to store it in a transformed
		// form.
		Assert.DoesNotContain("secret-token-42", File.ReadAllText(Path.Combine(Paths.AppData, "device.json")));
		TokenStore.Clear();
		Assert.False(File.Exists(Path.Combine(Paths.AppData, "device.json")));
		Assert.Null(TokenStore.Load());
	}

	[Fact]
	public void DamagedTokenGivesNullAndALogLine()
	{
		using var t = new TempDir();
		Directory.CreateDirectory(Paths.AppData);
		var damaged = Convert.ToBase64String("not protected"u8.ToArray());
		File.WriteAllText(Path.Combine(Paths.AppData, "device.json"), $"{{\"server\":\"s\",\"email\":\"e\",\"token\":\"{damaged}\"}}");
		Assert.Null(TokenStore.Load());
		Assert.Contains("токен не прочитан", File.ReadAllText(Path.Combine(Paths.Logs, $"aicode-{DateTime.Now:yyyyMMdd}.log")));
	}
}
