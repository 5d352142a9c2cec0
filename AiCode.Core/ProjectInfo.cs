using System.Text.Json;

namespace AiCode.Core;

/// <summary>
/// Общие метаданные открытой папки: строка RAG в MCP и карточка в Центре данных читают их одинаково.
/// </summary>
public class ProjectInfo
{
	public string Uid { get; set; } = "";
	public string Name { get; set; } = "";
	public string Root { get; set; } = "";

	/// <summary>Шаблоны .aicodeignore по умолчанию: служебные, сборочные и временные файлы и папки.</summary>
	public static readonly string[] DefaultIgnore =
	{ "node_modules/", "venv/", ".venv/", "build/", "dist/", "__pycache__/", ".git/", "*.pyc", "bin/", "obj/", ".vs/", ".idea/", ".gradle/", "*.sync-conflict-*" };

	/// <summary>Открыть/создать: uid и имя — в .aicode/project.json самого проекта (копипаста папки сохраняет uid).</summary>
	public static ProjectInfo Open(string folder)
	{
		// Trailing separators past the root are trimmed so the folder name and the equality checks
		// in Forbidden see one form of the path; a disk root keeps its own ("C:\", "/").
		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
		if (!Directory.Exists(root)) throw new InvalidOperationException("Папка не найдена: " + root);
		var bad = Forbidden(root);
		if (bad != null) throw new InvalidOperationException(bad);
		var state = Path.Combine(root, ".aicode", "project.json");
		ProjectInfo p;
		if (File.Exists(state))
		{
			using var doc = JsonDocument.Parse(File.ReadAllText(state));
			p = new ProjectInfo
			{
				Uid = doc.RootElement.TryGetProperty("uid", out var u) ? u.GetString() ?? "" : "",
				Name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : ""
			};
		}
		else p = new ProjectInfo();
		p.Root = root;
		if (string.IsNullOrWhiteSpace(p.Name)) p.Name = Path.GetFileName(root);
		// An empty or over-long uid (more than 64 characters) is replaced and project.json is
		// rewritten; a valid uid keeps the file untouched.
		if (string.IsNullOrWhiteSpace(p.Uid) || p.Uid.Length > 64)
		{
			// 16 hex characters: the first half of a 32-character dash-free GUID.
			p.Uid = Guid.NewGuid().ToString("N")[..16];
			Directory.CreateDirectory(Path.GetDirectoryName(state)!);
			File.WriteAllText(state, JsonSerializer.Serialize(new { uid = p.Uid, name = p.Name, created = DateTime.Now.ToString("s") },
				new JsonSerializerOptions { WriteIndented = true }));
		}
		// .aicodeignore создаём, если его нет.
		var ig = Path.Combine(root, ".aicodeignore");
		// An existing .aicodeignore is never overwritten, so user edits survive reopening.
		if (!File.Exists(ig))
			File.WriteAllText(ig, "# Что ИИ не видит в поиске и дереве файлов (как .gitignore)\n" + string.Join("\n", DefaultIgnore) + "\n");
		return p;
	}

	/// <summary>Корень диска, профиль пользователя и системные папки рабочей папкой быть не могут: на неё навешиваем наблюдатель файлов и рекурсивный обход.</summary>
	public static string? Forbidden(string root)
	{
		// After trimming, "C:\" becomes "C:" (length 2), and any path of three characters or fewer
		// is treated as a disk root.
		var r = Path.GetFullPath(root).TrimEnd('\\');
		if (r.Length <= 3) return "Корень диска нельзя открыть как проект — выберите папку внутри.";
		// Only exact matches are refused here: subfolders of the profile, Documents or Desktop
		// stay allowed.
		foreach (var guard in new[]
		{ Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
		  Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
		  Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
		  Environment.GetFolderPath(Environment.SpecialFolder.Windows),
		  Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		  Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
		  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		  Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
			if (guard.Length > 0 && string.Equals(r, guard.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				return "Папку «" + r + "» целиком нельзя открыть как проект — создайте или выберите папку внутри неё.";
		var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
		// Unlike the other guarded folders, everything beneath the Windows folder is refused; the
		// added "\" keeps a sibling such as "C:\WindowsApps" allowed.
		if (win.Length > 0 && r.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase))
			return "Системные папки Windows нельзя открыть как проект.";
		return null;
	}

	/// <summary>Папка по умолчанию для новых проектов: в «Документах», своя подпапка для каждого проекта.</summary>
	public static string DefaultParent => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ИИ-код");

	/// <summary>Список верхнего уровня: до 150 записей, папки — с \ в конце.</summary>
	public string Listing()
	{
		var ign = Ignore.Load(Root);
		var sb = new System.Text.StringBuilder();
		var n = 0;
		try
		{
			// Folders are listed before files, each sorted case-insensitively, and both share one
			// counter of 150 entries.
			foreach (var d in Directory.EnumerateDirectories(Root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
			{
				var name = Path.GetFileName(d);
				// The .aicode state folder is always hidden even if the ignore file does not list
				// it.
				if (ign.IsIgnored(name, true) || name == ".aicode") continue;
				if (n++ >= 150) break;
				sb.Append(name).Append("\\\n");
			}
			foreach (var f in Directory.EnumerateFiles(Root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
			{
				var name = Path.GetFileName(f);
				if (ign.IsIgnored(name, false)) continue;
				// The ellipsis marks truncation only when the cap is reached on files; a cap
				// reached among folders stops silently and files are then cut too.
				if (n++ >= 150) { sb.Append("…\n"); break; }
				sb.Append(name).Append('\n');
			}
		}
		catch (Exception e) { sb.Append("(не прочитать: " + e.Message + ")"); }
		return sb.ToString().TrimEnd();
	}

	/// <summary>AICODE.md — описание проекта для ИИ: правила, конвенции, структура, которую ИИ не выведет из кода. Отдаём первые 20000 символов.</summary>
	public string? AicodeMd()
	{
		var f = Path.Combine(Root, "AICODE.md");
		try
		{
			if (!File.Exists(f)) return null;
			var s = Text.ReadFile(f).Text;
			// A missing or unreadable file gives null; longer content is cut to the first 20000
			// characters.
			return s.Length > 20000 ? s[..20000] : s;
		}
		catch { return null; }
	}

	public object ContextForServer() => new { uid = Uid, name = Name, root = Root, listing = Listing(), aicodeMd = AicodeMd() ?? "" };
}
