/*
 * Turns one markdown line into styled spans and a block of code into tokens by kind, for the
 * renderers. Inline walks the line one position at a time. At each position it tries the emphasis
 * markers in a fixed order, then bracket links, then bare http/https addresses, and otherwise
 * buffers the character as plain text. That buffer is flushed before each styled span so order is
 * kept. Tokens maps the fence name through Text.LangOf and splits diff or patch code line by line;
 * for any other language it scans comments, strings, numbers, words and single characters, with
 * comment styles chosen from the language lists.
 */
using System;

namespace AiCode.Core
{
    public enum MdStyle { Text, Bold, Italic, BoldItalic, Code, Strike, Link }
    public enum TokKind { Plain, Keyword, String, Comment, Number, Type, Func, Punct, Added, Removed, Meta }

    /// <summary>A piece of a markdown line in one style; Url is set for Link only.</summary>
    public record MdSpan(string Text, MdStyle Style, string? Url = null);

    /// <summary>A piece of code of one kind; the pieces put together give the code back.</summary>
    public record Tok(string Text, TokKind Kind);

    /// <summary>Inline markdown spans and code tokens for the renderers.</summary>
    public static class Md
    {
        /// <summary>
        /// Longer markers come first so "***" is not read as "*" followed by "**", and "**" is
        /// tried before "*".
        /// </summary>
        static readonly (string mark, MdStyle style)[] Marks =
            [("***", MdStyle.BoldItalic), ("**", MdStyle.Bold), ("~~", MdStyle.Strike), ("`", MdStyle.Code), ("*", MdStyle.Italic), ("_", MdStyle.Italic)];

        /// <summary>
        /// One line of markdown as spans. A marker counts only when it opens before a non-space and
        /// its partner closes after one ('_' only at word edges); a marker with no partner stays text.
        /// </summary>
        public static List<MdSpan> Inline(string line)
        {
            var spans = new List<MdSpan>();
            var text = new System.Text.StringBuilder();
            // Pending plain text is emitted before the styled span, so spans keep the order they
            // had in the line.
            void Add(string s, MdStyle style, string? url = null)
            {
                if (text.Length > 0) { spans.Add(new MdSpan(text.ToString(), MdStyle.Text)); text.Clear(); }
                spans.Add(new MdSpan(s, style, url));
            }
            for (var i = 0; i < line.Length;)
            {
                var done = false;
                foreach (var (mark, style) in Marks)
                {
                    // Only the first marker that matches at i is tried: if it cannot open or
                    // close, the loop breaks and the character stays text, so "** x" keeps a
                    // literal '*' and the next '*' is tried one position later.
                    if (string.CompareOrdinal(line, i, mark, 0, mark.Length) != 0) continue;
                    var from = i + mark.Length;
                    if (from >= line.Length || char.IsWhiteSpace(line[from])) break;
                    if (mark == "_" && i > 0 && char.IsLetterOrDigit(line[i - 1])) break;
                    // The closer is searched from one past the opening, so the span holds at least
                    // one character, except for backticks.
                    var end = line.IndexOf(mark, from + (mark == "`" ? 0 : 1), StringComparison.Ordinal);
                    // Closers preceded by whitespace are skipped, and for '_' so are closers
                    // followed by a letter or digit; for "_a_b_" the '_' at 2 is skipped because
                    // 'b' follows, the one at 4 closes, and the span is "a_b" in Italic.
                    while (end > 0 && mark != "`" && (char.IsWhiteSpace(line[end - 1])
                        || mark == "_" && end + 1 < line.Length && char.IsLetterOrDigit(line[end + 1])))
                        end = line.IndexOf(mark, end + 1, StringComparison.Ordinal);
                    if (end < 0) break;
                    Add(line[from..end], style);
                    i = end + mark.Length;
                    done = true;
                    break;
                }
                if (done) continue;
                // "[text](url)" becomes a Link span with the bracket text and the address; without
                // a later "](" and ')' the '[' stays text.
                if (line[i] == '[')
                {
                    var close = line.IndexOf("](", i, StringComparison.Ordinal);
                    var paren = close < 0 ? -1 : line.IndexOf(')', close);
                    if (paren > 0) { Add(line[(i + 1)..close], MdStyle.Link, line[(close + 2)..paren]); i = paren + 1; continue; }
                }
                // A bare address runs until whitespace, ')' or '<', and is its own text and Url.
                if (string.CompareOrdinal(line, i, "http://", 0, 7) == 0 || string.CompareOrdinal(line, i, "https://", 0, 8) == 0)
                {
                    var end = i;
                    while (end < line.Length && !char.IsWhiteSpace(line[end]) && line[end] != ')' && line[end] != '<') end++;
                    // A sentence's closing punctuation is not part of the address.
                    while (".,;:!?\"'".Contains(line[end - 1])) end--;
                    Add(line[i..end], MdStyle.Link, line[i..end]);
                    i = end;
                    continue;
                }
                text.Append(line[i++]);
            }
            if (text.Length > 0) spans.Add(new MdSpan(text.ToString(), MdStyle.Text));
            return spans;
        }

        /// <summary>
        /// The lists are space-padded and searched for " lang ", so "c" matches only the whole
        /// name, not part of "csharp" or "css".
        /// </summary>
        static readonly string CLike = " csharp javascript typescript java kotlin go rust c cpp php css ";
        static readonly string HashComment = " python bash yaml ini powershell ";
        const string JsWords = "var let const function return if else for while do switch case default break continue new this class extends import export from as async await try catch finally throw typeof instanceof in of null undefined true false yield delete void";
        /// <summary>
        /// Only sql compares case-insensitively, so "SELECT" and "select" are both keywords; a
        /// language with no entry gets null and no keywords.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> Keywords = new()
        {
            ["python"] = Set("def class if elif else for while return import from as in not and or is None True False with try except finally raise lambda yield pass break continue async await global del assert"),
            ["csharp"] = Set("using namespace class struct record interface enum public private protected internal static readonly const var new return if else for foreach in while do switch case default break continue try catch finally throw async await void int long bool string double decimal char byte object null true false this base override virtual abstract sealed get set init out ref is as typeof nameof when partial"),
            ["javascript"] = Set(JsWords),
            ["typescript"] = Set(JsWords + " interface type enum implements public private readonly"),
            ["bash"] = Set("if then else elif fi for while do done case esac in function return local export exit set unset readonly source echo cd"),
            ["sql"] = new(Set("select from where and or not insert into values update set delete create table drop alter join left right inner outer on group by order having as distinct null is in like between case when then else end limit union all exists primary key default index view begin commit"), StringComparer.OrdinalIgnoreCase),
        };

        static HashSet<string> Set(string words) => [.. words.Split(' ')];

        /// <summary>
        /// Code as tokens: "diff" line by line; any other lang by comments, strings, numbers, its
        /// keywords, capitalised names as Type, names before '(' as Func, and punctuation.
        /// </summary>
        public static List<Tok> Tokens(string lang, string code)
        {
            var toks = new List<Tok>();
            // A fence's short name ("py", "cs", "sh") becomes the name that Text.LangOf gives.
            lang = Text.LangOf("." + (lang ?? "").Trim());
            if (lang is "diff" or "patch")
            {
                for (var i = 0; i < code.Length;)
                {
                    var nl = code.IndexOf('\n', i);
                    // Each line token keeps its '\n', so the tokens put together give the code
                    // back.
                    var end = nl < 0 ? code.Length : nl + 1;
                    var ln = code[i..end];
                    // Header prefixes are checked first, so a "--- a/file" line is Meta rather
                    // than Removed.
                    var kind = ln.StartsWith("+++") || ln.StartsWith("---") || ln.StartsWith("@@") || ln.StartsWith("diff ") || ln.StartsWith("index ")
                        ? TokKind.Meta : ln.StartsWith('+') ? TokKind.Added : ln.StartsWith('-') ? TokKind.Removed : TokKind.Plain;
                    toks.Add(new Tok(ln, kind));
                    i = end;
                }
                return toks;
            }
            var cLike = lang.Length > 0 && CLike.Contains(" " + lang + " ");
            var hashLang = lang.Length > 0 && HashComment.Contains(" " + lang + " ");
            var known = cLike || hashLang || lang == "sql";
            var slashes = !known || cLike;
            var hash = !known || hashLang;
            var keywords = Keywords.GetValueOrDefault(lang);
            void Add(string s, TokKind kind)
            {
                // Adjacent Plain or Punct pieces are merged, so a run of spaces or ");" becomes
                // one token instead of one per character.
                if (toks.Count > 0 && toks[^1].Kind == kind && kind is TokKind.Plain or TokKind.Punct) toks[^1] = new Tok(toks[^1].Text + s, kind);
                else toks.Add(new Tok(s, kind));
            }
            int LineEnd(int from) { var n = code.IndexOf('\n', from); return n < 0 ? code.Length : n; }
            for (var i = 0; i < code.Length;)
            {
                var c = code[i];
                var rest = code.AsSpan(i);
                int end;
                if (slashes && rest.StartsWith("//") || hash && c == '#' || lang == "sql" && rest.StartsWith("--"))
                { end = LineEnd(i); Add(code[i..end], TokKind.Comment); }
                else if ((slashes || lang == "sql") && rest.StartsWith("/*"))
                {
                    end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? code.Length : end + 2;
                    Add(code[i..end], TokKind.Comment);
                }
                else if (c is '"' or '\'')
                {
                    end = i + 1;
                    while (end < code.Length && code[end] != c && code[end] != '\n') end += code[end] == '\\' && end + 1 < code.Length ? 2 : 1;
                    // The closing quote is included only when it was found, so an unclosed string
                    // stops before the newline.
                    end = Math.Min(code.Length, end + (end < code.Length && code[end] == c ? 1 : 0));
                    Add(code[i..end], TokKind.String);
                }
                else if (char.IsDigit(c))
                {
                    end = i + 1;
                    while (end < code.Length && (char.IsLetterOrDigit(code[end]) || code[end] == '_' || code[end] == '.' && end + 1 < code.Length && char.IsDigit(code[end + 1]))) end++;
                    Add(code[i..end], TokKind.Number);
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    end = i + 1;
                    while (end < code.Length && (char.IsLetterOrDigit(code[end]) || code[end] == '_')) end++;
                    var word = code[i..end];
                    // Keyword wins over Func and Func over Type: in C# "Foo(" is Func and "Foo"
                    // alone is Type, while in sql a capitalised word is never Type.
                    Add(word, keywords?.Contains(word) == true ? TokKind.Keyword
                        : end < code.Length && code[end] == '(' ? TokKind.Func
                        : char.IsUpper(c) && lang != "sql" ? TokKind.Type : TokKind.Plain);
                }
                else { end = i + 1; Add(c.ToString(), "{}()[];,.:=+-*/<>!&|%^~?@$".Contains(c) ? TokKind.Punct : TokKind.Plain); }
                i = end;
            }
            return toks;
        }
    }
}
