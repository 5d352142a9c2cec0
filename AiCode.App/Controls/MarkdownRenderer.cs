using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AiCode.Core;

namespace AiCode.App.Controls;

/// <summary>
/// Markdown ответа в FlowDocument: абзацы, заголовки, списки, блоки кода с подсветкой, таблицы,
/// цитаты; внутри строк — стили и ссылки (<see cref="Md.Inline"/>).
/// </summary>
public static class MarkdownRenderer
{
    static readonly Regex Heading = new(@"^(#{1,6})\s+(.*)$");
    static readonly Regex Item = new(@"^(?:([-*+])|(\d+)[.)])\s+(.*)$");

    /// <summary>Replaces the document's blocks with the rendered markdown.</summary>
    public static void Render(FlowDocument doc, string markdown)
    {
        doc.Blocks.Clear();
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length;)
        {
            var t = lines[i].Trim();
            if (t.Length == 0) { i++; continue; }
            if (t.StartsWith("```"))
            {
                // A fence still open at the end (a stream cut mid-block) runs to the end.
                var code = new List<string>();
                for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```"); i++) code.Add(lines[i]);
                i++;
                doc.Blocks.Add(new BlockUIContainer(CodeBlock(t[3..].Trim(), string.Join("\n", code))) { Margin = new Thickness(0, 4, 0, 10) });
                continue;
            }
            if (Heading.Match(t) is { Success: true } h)
            {
                var level = h.Groups[1].Length;
                var p = Paragraph(h.Groups[2].Value);
                p.FontSize = level switch { 1 => 22, 2 => 18.5, 3 => 16, _ => 14.5 };
                p.FontWeight = FontWeights.SemiBold;
                p.Margin = new Thickness(0, 10, 0, 6);
                doc.Blocks.Add(p);
                i++;
                continue;
            }
            if (t.StartsWith('|'))
            {
                var rows = new List<string>();
                for (; i < lines.Length && lines[i].Trim().StartsWith('|'); i++) rows.Add(lines[i].Trim());
                doc.Blocks.Add(Table(rows));
                continue;
            }
            if (t.StartsWith('>'))
            {
                var quote = new Section { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 2, 0, 2), Margin = new Thickness(0, 0, 0, 10) };
                quote.SetResourceReference(Block.BorderBrushProperty, "Line");
                quote.SetResourceReference(TextElement.ForegroundProperty, "Muted");
                for (; i < lines.Length && lines[i].TrimStart().StartsWith('>'); i++)
                {
                    var q = lines[i].TrimStart()[1..].Trim();
                    if (q.Length > 0) quote.Blocks.Add(Paragraph(q));
                }
                doc.Blocks.Add(quote);
                continue;
            }
            if (Item.Match(t) is { Success: true } first)
            {
                var numbered = first.Groups[2].Success;
                var list = new List { MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(22, 0, 0, 0) };
                if (numbered) list.StartIndex = int.Parse(first.Groups[2].Value);
                for (; i < lines.Length && Item.Match(lines[i].Trim()) is { Success: true } m && m.Groups[2].Success == numbered; i++)
                {
                    var p = Paragraph(m.Groups[3].Value);
                    p.Margin = new Thickness(0, 0, 0, 3);
                    list.ListItems.Add(new ListItem(p));
                }
                doc.Blocks.Add(list);
                continue;
            }
            // A paragraph runs to a blank line or to the start of another block.
            var text = new List<string>();
            for (; i < lines.Length; i++)
            {
                var l = lines[i].Trim();
                if (l.Length == 0 || text.Count > 0 && (l.StartsWith("```") || l.StartsWith('|') || l.StartsWith('>') || Heading.IsMatch(l) || Item.IsMatch(l))) break;
                text.Add(l);
            }
            doc.Blocks.Add(Paragraph(string.Join(" ", text)));
        }
    }

    static Paragraph Paragraph(string text)
    {
        var p = new Paragraph { Margin = new Thickness(0, 0, 0, 10), LineHeight = 21 };
        foreach (var s in Md.Inline(text)) p.Inlines.Add(Inline(s));
        return p;
    }

    static Inline Inline(MdSpan s)
    {
        if (s.Style == MdStyle.Link)
        {
            var link = new Hyperlink(new Run(s.Text)) { ToolTip = s.Url };
            link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
            link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(s.Url!) { UseShellExecute = true }); } catch (Exception e) { Log.Error("ссылка " + s.Url, e); } };
            return link;
        }
        var run = new Run(s.Text);
        if (s.Style is MdStyle.Bold or MdStyle.BoldItalic) run.FontWeight = FontWeights.SemiBold;
        if (s.Style is MdStyle.Italic or MdStyle.BoldItalic) run.FontStyle = FontStyles.Italic;
        if (s.Style == MdStyle.Strike) run.TextDecorations = TextDecorations.Strikethrough;
        if (s.Style == MdStyle.Code)
        {
            run.FontFamily = Ui.Mono;
            run.FontSize = 13;
            run.SetResourceReference(TextElement.BackgroundProperty, "CodeBg");
        }
        return run;
    }

    static string[] Cells(string row) => row.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();

    /// <summary>The second row, such as |---|--:|:-:|, sets each column's alignment.</summary>
    static Table Table(List<string> rows)
    {
        var head = Cells(rows[0]);
        var spec = rows.Count > 1 ? Cells(rows[1]) : [];
        var hasAlign = spec.Length > 0 && spec.All(c => c.Length > 0 && c.Trim(':', '-', ' ').Length == 0);
        var align = head.Select((_, k) =>
        {
            var c = hasAlign && k < spec.Length ? spec[k] : "";
            return c.EndsWith(':') ? (c.StartsWith(':') ? TextAlignment.Center : TextAlignment.Right) : TextAlignment.Left;
        }).ToArray();
        var table = new Table { CellSpacing = 0, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 0, 0, 10) };
        table.SetResourceReference(Block.BorderBrushProperty, "Line");
        foreach (var _ in head) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        foreach (var (row, n) in rows.Select((r, n) => (r, n)).Where(x => !(hasAlign && x.n == 1)))
        {
            var tr = new TableRow();
            var cells = Cells(row);
            for (var k = 0; k < head.Length; k++)
            {
                var p = Paragraph(k < cells.Length ? cells[k] : "");
                p.Margin = new Thickness(0);
                p.TextAlignment = align[k];
                if (n == 0) p.FontWeight = FontWeights.SemiBold;
                var cell = new TableCell(p) { BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(8, 4, 8, 4) };
                cell.SetResourceReference(TableCell.BorderBrushProperty, "Line");
                tr.Cells.Add(cell);
            }
            group.Rows.Add(tr);
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>Блок кода: моноширинный текст на CodeBg в рамке Line, цвет каждого токена — из темы (Tok.*).</summary>
    public static FrameworkElement CodeBlock(string lang, string text)
    {
        var tb = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(12, 9, 12, 9), LineHeight = 19 };
        foreach (var tok in Md.Tokens(lang, text.TrimEnd('\n')))
        {
            var run = new Run(tok.Text);
            run.SetResourceReference(TextElement.ForegroundProperty, "Tok." + tok.Kind);
            tb.Inlines.Add(run);
        }
        var border = new Border { Child = tb, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        border.SetResourceReference(Border.BackgroundProperty, "CodeBg");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        return border;
    }
}
