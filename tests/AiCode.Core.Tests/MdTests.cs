namespace AiCode.Core.Tests;

public class MdTests
{
	static MdSpan S(string text, MdStyle style = MdStyle.Text, string? url = null) => new(text, style, url);

	[Fact]
	public void InlineFormsOfTheDemoAnswer()
	{
		Assert.Equal([S("Нашёл: таблица "), S("VAT_RATES", MdStyle.Code), S(", функция "), S("calc_vat()", MdStyle.Code), S(" брала "), S("20 %", MdStyle.Bold), S(".")],
			Md.Inline("Нашёл: таблица `VAT_RATES`, функция `calc_vat()` брала **20 %**."));
		Assert.Equal([S("Подробнее: "), S("https://www.nalog.gov.ru", MdStyle.Link, "https://www.nalog.gov.ru"), S(".")],
			Md.Inline("Подробнее: https://www.nalog.gov.ru."));
		Assert.Equal([S("а", MdStyle.Italic), S(" "), S("б", MdStyle.Italic), S(" "), S("в", MdStyle.BoldItalic), S(" "), S("г", MdStyle.Strike), S(" "), S("сайт", MdStyle.Link, "https://x.example"), S(" "), S("**не", MdStyle.Code)],
			Md.Inline("*а* _б_ ***в*** ~~г~~ [сайт](https://x.example) `**не`"));
	}

	[Fact]
	public void UnclosedOrInnerMarkersStayText()
	{
		Assert.Equal([S("**не закрыт и snake_case_name, 2 * 3")], Md.Inline("**не закрыт и snake_case_name, 2 * 3"));
	}

	[Fact]
	public void DiffLines()
	{
		var diff = "--- a/tax.py\n+++ b/tax.py\n@@ -12,7 +12,12 @@\n VAT_RATES = {\n-    \"vat20\": 0.20,\n+    \"vat5\": 0.05,\n }";
		var toks = Md.Tokens("diff", diff);
		Assert.Equal([TokKind.Meta, TokKind.Meta, TokKind.Meta, TokKind.Plain, TokKind.Removed, TokKind.Added, TokKind.Plain], toks.Select(t => t.Kind));
		Assert.Equal(diff, string.Concat(toks.Select(t => t.Text)));
	}

	[Fact]
	public void CodeTokensByLanguage()
	{
		var py = "def calc(x):\n    # ставка\n    return x * 0.05 + len(\"a\\\"b\")\n";
		var toks = Md.Tokens("python", py);
		Assert.Equal(py, string.Concat(toks.Select(t => t.Text)));
		Assert.Contains(new Tok("def", TokKind.Keyword), toks);
		Assert.Contains(new Tok("return", TokKind.Keyword), toks);
		Assert.Contains(new Tok("# ставка", TokKind.Comment), toks);
		Assert.Contains(new Tok("0.05", TokKind.Number), toks);
		Assert.Contains(new Tok("\"a\\\"b\"", TokKind.String), toks);
		Assert.Contains(new Tok("len", TokKind.Func), toks);

		Assert.Contains(new Tok("// c", TokKind.Comment), Md.Tokens("cs", "var a = 1; // c"));
		Assert.Contains(new Tok("SELECT", TokKind.Keyword), Md.Tokens("sql", "SELECT 1 -- x"));
		Assert.Contains(new Tok("-- x", TokKind.Comment), Md.Tokens("sql", "SELECT 1 -- x"));
		var unknown = Md.Tokens("", "x = 'y' # z");
		Assert.Equal([TokKind.String, TokKind.Comment], unknown.Where(t => t.Kind != TokKind.Plain && t.Kind != TokKind.Punct).Select(t => t.Kind));
	}
}
