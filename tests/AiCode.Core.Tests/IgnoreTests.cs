namespace AiCode.Core.Tests;

public class IgnoreTests
{
	[Fact]
	public void DefaultsApplyOnlyWithoutTheFile()
	{
		using var t = new TempDir();
		var ig = Ignore.Load(t.Root);
		Assert.True(ig.IsIgnored("node_modules", true));
		Assert.True(ig.IsIgnored("src\\x.pyc", false));
		Assert.False(ig.IsIgnored("src/a.cs", false));

		t.File(".aicodeignore", "# свои правила\n*.log\n");
		ig = Ignore.Load(t.Root);
		Assert.False(ig.IsIgnored("node_modules", true));
		Assert.True(ig.IsIgnored("deep/a.log", false));
	}

	[Fact]
	public void NegationFolderRulesAndParents()
	{
		var ig = new Ignore();
		foreach (var r in new[] { "*.log", "!keep.log", "build/", "!build/keep.txt", "logs/" }) ig.Add(r);
		Assert.True(ig.IsIgnored("a.log", false));
		Assert.False(ig.IsIgnored("sub/keep.log", false));
		// Внутри игнорируемой папки «!» не возвращает файл.
		Assert.True(ig.IsIgnored("build/keep.txt", false));
		// «logs/» — только папка.
		Assert.False(ig.IsIgnored("logs", false));
		Assert.True(ig.IsIgnored("logs", true));
		Assert.True(ig.IsIgnored("src/logs/x.txt", false));
	}

	[Fact]
	public void GlobSyntax()
	{
		Assert.Matches(Glob.ToRegex("*.cs"), "a.cs");
		Assert.DoesNotMatch(Glob.ToRegex("*.cs"), "src/a.cs");
		Assert.Matches(Glob.ToRegex("src/**/*.cs"), "src/a.cs");
		Assert.Matches(Glob.ToRegex("src/**/*.cs"), "src/x/y/A.CS");
		Assert.Matches(Glob.ToRegex("a/**"), "a/b/c");
		Assert.Matches(Glob.ToRegex("?.txt"), "a.txt");
		Assert.DoesNotMatch(Glob.ToRegex("?.txt"), "ab.txt");
		Assert.DoesNotMatch(Glob.ToRegex("?"), "/");
		Assert.Matches(Glob.ToRegex("*.{js,ts}"), "a.ts");
		Assert.DoesNotMatch(Glob.ToRegex("*.{js,ts}"), "a.cs");
		Assert.Matches(Glob.ToRegex("a{b"), "a{b");
	}
}
