using AiCode.Core;

// Paths is static: tests that set it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiCode.Core.Tests;

/// <summary>A fresh temporary folder, also used as the data folder (Paths.Override).</summary>
public sealed class TempDir : IDisposable
{
	public string Root { get; } = Directory.CreateTempSubdirectory("aicode-test-").FullName;

	public TempDir() => Paths.Override(Path.Combine(Root, "data"));

	public string File(string rel, string text = "")
	{
		var f = Path.Combine(Root, rel);
		Directory.CreateDirectory(Path.GetDirectoryName(f)!);
		System.IO.File.WriteAllText(f, text);
		return f;
	}

	public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
}
