using System.Text.Json;

namespace AiCode.Core.Tests;

public class ProjectInfoTests
{
	[Fact]
	public void OpenWritesStateOnceAndKeepsIt()
	{
		using var t = new TempDir();
		var dir = Path.Combine(t.Root, "billing");
		Directory.CreateDirectory(dir);
		var p = ProjectInfo.Open(dir + "/");
		Assert.Matches("^[0-9a-f]{16}$", p.Uid);
		Assert.Equal(("billing", dir), (p.Name, p.Root));
		Assert.Contains(p.Uid, File.ReadAllText(Path.Combine(dir, ".aicode", "project.json")));
		Assert.Contains("node_modules/", File.ReadAllText(Path.Combine(dir, ".aicodeignore")));

		File.WriteAllText(Path.Combine(dir, ".aicodeignore"), "*.tmp\n");
		var again = ProjectInfo.Open(dir);
		Assert.Equal(p.Uid, again.Uid);
		Assert.Equal("*.tmp\n", File.ReadAllText(Path.Combine(dir, ".aicodeignore")));
	}

	[Fact]
	public void OpenRefusesMissingRootAndHome()
	{
		using var t = new TempDir();
		string Refusal(string f) => Assert.Throws<InvalidOperationException>(() => ProjectInfo.Open(f)).Message;
		Assert.StartsWith("Папка не найдена", Refusal(Path.Combine(t.Root, "nope")));
		Assert.StartsWith("Корень диска", Refusal(Path.GetPathRoot(t.Root)!));
		Assert.Contains("целиком нельзя", Refusal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
	}

	[Fact]
	public void ListingAicodeMdAndContext()
	{
		using var t = new TempDir();
		foreach (var d in new[] { "src", "node_modules", "Docs" }) Directory.CreateDirectory(Path.Combine(t.Root, d));
		t.File("b.txt"); t.File("x.pyc"); t.File("A.md");
		var p = ProjectInfo.Open(t.Root);
		var listing = p.Listing();
		Assert.Equal("Docs\\\nsrc\\\n.aicodeignore\nA.md\nb.txt", listing);
		Assert.Null(p.AicodeMd());

		t.File("AICODE.md", "# Правила\n");
		var ctx = JsonSerializer.SerializeToElement(p.ContextForServer());
		Assert.Equal(p.Uid, ctx.GetProperty("uid").GetString());
		Assert.Equal(p.Name, ctx.GetProperty("name").GetString());
		Assert.Equal(t.Root, ctx.GetProperty("root").GetString());
		Assert.Contains("AICODE.md", ctx.GetProperty("listing").GetString());
		Assert.Equal("# Правила\n", ctx.GetProperty("aicodeMd").GetString());
	}
}
