namespace AiCode.Core;

/// <summary>
/// Чтение/запись файлов без потери кодировки и переводов строк: при чтении запоминаем кодировку, BOM и перевод строки,
/// чтобы при записи вернуть их как было.
/// </summary>
public static class Text
{
	/// <summary>
	/// The provider must be registered before GetEncoding(1251) in Decode, since .NET 8 does not
	/// include that code page by default.
	/// </summary>
	static Text()
	{
		// кодовая страница 1251 — для файлов без BOM на русской Windows
		System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
	}

	public record Decoded(string Text, System.Text.Encoding Encoding, bool Bom, string Newline);

	public static Decoded ReadFile(string path) => Decode(File.ReadAllBytes(path));

	public static Decoded Decode(byte[] b)
	{
		System.Text.Encoding enc;
		bool bom = false;
		int skip = 0;
		if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { enc = new System.Text.UTF8Encoding(true); bom = true; skip = 3; }
		else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { enc = System.Text.Encoding.Unicode; bom = true; skip = 2; }
		else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { enc = System.Text.Encoding.BigEndianUnicode; bom = true; skip = 2; }
		else
		{
			// без BOM: валидный UTF-8 — это UTF-8, иначе — legacy 1251
			try
			{
				// The throwing decoder makes any invalid UTF-8 sequence raise an error, which
				// sends the bytes to the 1251 fallback; an empty file decodes as UTF-8.
				var utf8Text = new System.Text.UTF8Encoding(false, true).GetString(b);
				return new Decoded(utf8Text, new System.Text.UTF8Encoding(false), false, Eol(utf8Text));
			}
			catch (System.Text.DecoderFallbackException) { enc = System.Text.Encoding.GetEncoding(1251); }
		}
		var text = enc.GetString(b, skip, b.Length - skip);
		return new Decoded(text, enc, bom, Eol(text));
	}

	/// <summary>Первый перевод строки: CRLF у файлов с Windows-концами — писать LF нельзя.</summary>
	static string Eol(string s)
	{
		// Only the first line break decides; with no line break at all the result is "\n".
		var i = s.IndexOf('\n');
		return i > 0 && s[i - 1] == '\r' ? "\r\n" : "\n";
	}

	public static void WriteFile(string path, string text, System.Text.Encoding enc, bool bom)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var data = enc.GetBytes(text);
		// With bom false the preamble is skipped, so a file read without a BOM is written back
		// without one.
		var preamble = bom ? enc.GetPreamble() : Array.Empty<byte>();
		var tmp = path + ".aicode-tmp";
		// Writing to a temporary file and then moving it over the target keeps a crash from
		// leaving a half-written file.
		using (var fs = File.Create(tmp)) { fs.Write(preamble); fs.Write(data); }
		File.Move(tmp, path, true);
	}

	/// <summary>Бинарник: есть NUL в первых 8000 байтах.</summary>
	public static bool LooksBinary(string path)
	{
		try
		{
			using var fs = File.OpenRead(path);
			var buf = new byte[8000];
			var n = fs.Read(buf, 0, buf.Length);
			// A UTF-16 BOM is checked first, since UTF-16 text naturally contains zero bytes.
			if (n >= 2 && ((buf[0] == 0xFF && buf[1] == 0xFE) || (buf[0] == 0xFE && buf[1] == 0xFF))) return false; // UTF-16 с NUL-байтами — не бинарник
			// Only the n bytes actually read are searched; an unreadable file counts as binary.
			return Array.IndexOf(buf, (byte)0, 0, n) >= 0;
		}
		catch { return true; }
	}

	public static string LangOf(string path)
	{
		var e = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
		// Unknown extensions return the extension itself in lower case, and a file without one
		// returns an empty string.
		return e switch
		{
			"py" => "python",
			"cs" => "csharp",
			"js" or "mjs" or "cjs" or "jsx" => "javascript",
			"ts" or "tsx" => "typescript",
			"ps1" or "psm1" => "powershell",
			"sh" => "bash",
			"cmd" or "bat" => "batch",
			"sql" => "sql",
			"json" => "json",
			"yml" or "yaml" => "yaml",
			"xml" or "xaml" or "csproj" or "config" or "props" => "xml",
			"htm" or "html" => "html",
			"css" => "css",
			"java" => "java",
			"kt" => "kotlin",
			"go" => "go",
			"rs" => "rust",
			"c" or "h" => "c",
			"cc" or "cpp" or "hpp" => "cpp",
			"php" => "php",
			"ini" or "toml" or "conf" => "ini",
			"md" => "markdown",
			_ => e
		};
	}
}
