using System.Text.RegularExpressions;

namespace AiCode.Core;

/// <summary>
/// Подмножество .gitignore: поиск и дерево файлов для ИИ пропускают то же, что наш проводник — иначе vendor/ и логи вытеснили бы полезное из ограниченного объёма.
/// </summary>
public class Ignore
{
	readonly List<(Regex rx, bool dirOnly, bool neg)> rules = new();

	public static Ignore Load(string root)
	{
		var ig = new Ignore();
		var f = Path.Combine(root, ".aicodeignore");
		// The built-in defaults apply only when the ignore file is absent or unreadable; an
		// existing file replaces them entirely.
		IEnumerable<string> raw = ProjectInfo.DefaultIgnore;
		try { if (File.Exists(f)) raw = File.ReadAllLines(f); } catch { }
		foreach (var ln in raw) ig.Add(ln);
		return ig;
	}

	public void Add(string raw)
	{
		var s = raw.Trim();
		if (s.Length == 0 || s.StartsWith('#')) return;
		// A leading '!' re-includes what earlier rules ignored, since the last matching rule wins
		// in IsIgnored.
		var neg = s.StartsWith('!'); if (neg) s = s[1..];
		var dirOnly = s.EndsWith('/');
		// A leading or inner slash anchors the rule at the project root, as in .gitignore.
		var rooted = s.StartsWith('/');
		s = s.Trim('/');
		if (s.Length == 0) return;
		var anchored = rooted || s.Contains('/');
		var rx = Glob.ToRegex(anchored ? s : "**/" + s);
		rules.Add((rx, dirOnly, neg));
	}

	/// <summary>rel — путь от корня с / ; isDir — это папка.</summary>
	public bool IsIgnored(string rel, bool isDir)
	{
		rel = rel.Replace('\\', '/').Trim('/');
		var ignored = false;
		var parts = rel.Split('/');
		// Each path prefix is tested in turn, so "src/bin/x.dll" is checked as "src", then
		// "src/bin", then the full path; every prefix except the last counts as a folder.
		for (var i = 1; i <= parts.Length; i++)
		{
			var part = string.Join('/', parts.Take(i));
			var partIsDir = i < parts.Length || isDir;
			foreach (var (rx, dirOnly, neg) in rules)
				if ((!dirOnly || partIsDir) && rx.IsMatch(part)) ignored = !neg;
			// Once a parent folder is ignored, a later '!' rule cannot re-include a file inside
			// it, as in .gitignore.
			if (ignored && i < parts.Length) break;   // внутрь запрещённой папки — без проверки каждого файла
		}
		return ignored;
	}
}

/// <summary>Глоб в стиле .gitignore: * не пересекает /, ** — любое число сегментов, ? один символ, {a,b}.</summary>
public static class Glob
{
	public static Regex ToRegex(string pattern)
	{
		var p = pattern.Replace('\\', '/');
		var sb = new System.Text.StringBuilder("^");
		for (var i = 0; i < p.Length; i++)
		{
			var c = p[i];
			if (c == '*')
			{
				if (i + 1 < p.Length && p[i + 1] == '*') { i++; if (i + 1 < p.Length && p[i + 1] == '/') { i++; sb.Append("(?:.*/)?"); } else sb.Append(".*"); }
				else sb.Append("[^/]*");
			}
			else if (c == '?') sb.Append("[^/]");
			else if (c == '{')
			{
				var end = p.IndexOf('}', i);
				// Braces become alternation, e.g. "{a,b}" becomes "(?:a|b)"; an unclosed brace is
				// kept literally.
				if (end > i) { sb.Append("(?:" + string.Join("|", p[(i + 1)..end].Split(',').Select(Regex.Escape)) + ")"); i = end; }
				else sb.Append("\\{");
			}
			else sb.Append(Regex.Escape(c.ToString()));
		}
		sb.Append('$');
		// Case-insensitive matching follows Windows file-name rules.
		return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}
}
