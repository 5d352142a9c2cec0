namespace AiCode.Core.Tests;

public class TextTests
{
	[Fact]
	public void ReadThenWriteKeepsEncodingBomAndLineEnds()
	{
		using var t = new TempDir();
		var utf8 = System.Text.Encoding.UTF8.GetBytes("привет\r\nмир\r\n");
		var cases = new (byte[] bytes, int codePage, bool bom)[]
		{
			([0xEF, 0xBB, 0xBF, .. utf8], 65001, true),
			([0xFF, 0xFE, .. System.Text.Encoding.Unicode.GetBytes("привет\r\nмир\r\n")], 1200, true),
			(utf8, 65001, false),
			([0xEF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2, 0x0D, 0x0A], 1251, false), // «привет» в 1251: не UTF-8
		};
		foreach (var (bytes, codePage, bom) in cases)
		{
			var f = t.File("f.txt");
			File.WriteAllBytes(f, bytes);
			var d = Text.ReadFile(f);
			Assert.Equal((codePage, bom, "\r\n"), (d.Encoding.CodePage, d.Bom, d.Newline));
			Assert.StartsWith("привет\r\n", d.Text);
			Text.WriteFile(f, d.Text, d.Encoding, d.Bom);
			Assert.Equal(bytes, File.ReadAllBytes(f));
		}
		Assert.Equal("\n", Text.Decode("a\nb\r\n"u8.ToArray()).Newline);
	}

	[Fact]
	public void LooksBinaryAndLangOf()
	{
		using var t = new TempDir();
		var bin = t.File("a.bin");
		File.WriteAllBytes(bin, [0x41, 0x00, 0x42]);
		var utf16 = t.File("u.txt");
		File.WriteAllText(utf16, "text", System.Text.Encoding.Unicode);
		Assert.True(Text.LooksBinary(bin));
		Assert.False(Text.LooksBinary(utf16));
		Assert.False(Text.LooksBinary(t.File("plain.txt", "plain")));
		Assert.Equal(["python", "csharp", "typescript", "yaml", "weird", ""],
			new[] { "a.py", "B.CS", "x.tsx", "c.yml", "f.weird", "Makefile" }.Select(Text.LangOf));
	}
}
