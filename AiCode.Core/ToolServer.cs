/*
 * Data types shared by the tool code: the result a tool returns and ToolChannel sends back, a
 * record of one file change made by a tool, and per-chat dictionaries with case-insensitive string
 * keys.
 */
using System.Collections.Concurrent;

namespace AiCode.Core;

/// <summary>Итог выполнения инструмента.</summary>
public record ToolResult(bool Ok, string Content, string Summary = "", string Body = "", string Lang = "", string? Image = null)
{
    /// <summary>
    /// Content gets the prefixed text and Body the bare message. For example, Fail("нет файла")
    /// gives Ok false, Content "Ошибка: нет файла", Summary "ошибка" and Body "нет файла".
    /// </summary>
    public static ToolResult Fail(string message, string summary = "ошибка") =>
        new(false, "Ошибка: " + message, summary, message);
}

/// <summary>Запись об изменении файла, сделанном инструментом.</summary>
public class ChangeRecord
{
    public long Id { get; init; }
    public long ChatId { get; init; }
    public string ProjectUid { get; init; } = "";
    public string RelPath { get; init; } = "";
    public string FullPath { get; init; } = "";
    /// <summary>
    /// Local time at creation unless set in the initializer.
    /// </summary>
    public DateTime Time { get; init; } = DateTime.Now;
    public string Diff { get; init; } = "";
    public string? Backup { get; init; }
    public int Added { get; init; }
    public int Removed { get; init; }
    /// <summary>
    /// The only mutable field; the rest are fixed at creation.
    /// </summary>
    public bool Reverted { get; set; }
}

/// <summary>Состояние инструментов в пределах одного чата.</summary>
public class ChatToolState
{
    /// <summary>
    /// Keys that differ only in letter case share one entry.
    /// </summary>
    public ConcurrentDictionary<string, DateTime> Read { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, bool> AllowedSecrets { get; } = new(StringComparer.OrdinalIgnoreCase);
}
