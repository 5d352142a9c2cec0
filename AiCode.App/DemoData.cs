/*
 * Fills the main window with fixed sample content for screenshots. With SnapshotLogin it only puts
 * the login overlay into its waiting-for-confirmation state and returns. Otherwise it fills the
 * account header, status bar and chat list, then builds a feed: a user message, tool cards in
 * finished and unfinished states, a completed formatted answer, and a reply still thinking. It
 * writes straight into named controls and a private field of MainWindow, so it depends on those
 * names and must run after the window's controls exist.
 */
using System.Windows;
using AiCode.App.Controls;
using AiCode.Core;

namespace AiCode.App;

/// <summary>Вымышленный экран чата для демонстрационных снимков.</summary>
static class DemoData
{
    public static void Fill(MainWindow w)
    {
        // Returns early, so a login snapshot leaves the chat area empty.
        if (App.SnapshotLogin)
        {
            w.LoginOverlay.Visibility = Visibility.Visible;
            w.LoginCodePanel.Visibility = Visibility.Visible;
            w.LoginCode.Text = "9B22N7";
            w.LoginStatus.Text = "Ждём подтверждения в браузере…";
            // The login button is hidden and the reopen and cancel buttons are shown, as in the
            // waiting state.
            w.BtnLogin.Visibility = Visibility.Collapsed;
            w.BtnLoginReopen.Visibility = Visibility.Visible;
            w.BtnLoginCancel.Visibility = Visibility.Visible;
            w.LoginServer.Text = "Сервер: https://code.service.example";
            return;
        }
        w.AccountEmail.Text = "tester@example.com";
        w.Avatar.Text = "T";
        w.AccountBalance.Text = "Баланс 42,15 ₽";
        w.ModelName.Text = "GPT-6 Luna";
        w.ChatTitle.Text = "Расчёт НДС в счёте";
        w.SetOnline(true);
        w.StatusText.Text = "GPT-6 Luna  ·  проект billing  ·  42,15 ₽  ·  контекст 3%";

        // Times are relative to now, so age labels stay stable between runs: 60 s, 1 h, 25 h
        // (90000 s), 4 days (345600 s) and 20 days (1728000 s).
        long now = DateTimeOffset.Now.ToUnixTimeSeconds();
        var chats = new List<ChatInfo>
        {
            new() { Id = 1, Title = "Расчёт НДС в счёте",          Updated = now - 60,    Running = true },
            new() { Id = 2, Title = "Письмо поставщику о сроках",  Updated = now - 3600  },
            new() { Id = 3, Title = "Почему падает сборка на JDK 25", Updated = now - 90000 },
            new() { Id = 4, Title = "SQL: отчёт по должникам за квартал", Updated = now - 345600 },
            new() { Id = 5, Title = "Регулярка для телефонов", Updated = now - 1728000 },
        };
        // RenderChatList reads `chats`; set it through the private field.
        typeof(MainWindow).GetField("chats", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(w, chats);
        // Must follow the reflection write. If the field is renamed, GetField returns null and
        // that line throws. The selection after it needs RenderChatList to produce ListBoxItem
        // entries, at least two of them.
        w.RenderChatList();
        ((System.Windows.Controls.ListBoxItem)w.ChatList.Items[1]).IsSelected = true;

        w.AddToFeed(new UserMessageView("В счёте неправильно считается НДС 5 % — найди, где это, и поправь. Вот кусок из calc.py."));

        var grep = new ToolCardView("Grep", "\"vat\" src", "3 файла");
        grep.SetStatus(ToolStatus.Ok, null);
        w.AddToFeed(grep);

        var edit = new ToolCardView("Edit", "src\\tax.py", "+6 −1");
        edit.SetStatus(ToolStatus.Ok, null);
        edit.SetBody(
            "@@ -12,7 +12,12 @@\n VAT_RATES = {\n-    \"vat20\": 0.20,\n+    \"vat20\": 0.20,\n+    \"vat5\": 0.05,\n+    \"vat7\": 0.07,\n }", "diff");
        edit.Toggle();
        w.AddToFeed(edit);

        // SetStatus is never called on this card, so it keeps its initial state to match the
        // in-progress summary.
        var bash = new ToolCardView("Bash", "python -m pytest -q tests", "выполняется…");
        w.AddToFeed(bash);

        var answer = new AssistantMessageView();
        // The text covers a heading, a numbered list, a fenced code block, a table and a quote, so
        // one screenshot shows every formatting case.
        answer.SetText(
            "Нашёл: ставка 5 % не была добавлена в таблицу `VAT_RATES`, поэтому функция `calc_vat()` молча брала **20 %**.\n\n" +
            "## Что изменил\n\n" +
            "1. Добавил ставки `vat5` и `vat7` в `src/tax.py`.\n" +
            "2. В `calc_vat()` неизвестная ставка теперь даёт ошибку, а не 20 %:\n\n" +
            "```python\n" +
            "def calc_vat(amount: Decimal, rate: str) -> Decimal:\n" +
            "    # ставка из таблицы, иначе — ошибка\n" +
            "    if rate not in VAT_RATES:\n" +
            "        raise ValueError(f\"нет ставки {rate}\")\n" +
            "    return (amount * VAT_RATES[rate]).quantize(Decimal(\"0.01\"))\n" +
            "```\n\n" +
            "| Ставка | Было | Стало |\n|---|--:|--:|\n| vat5 | 20,00 | 5,00 |\n| vat20 | 20,00 | 20,00 |\n\n" +
            "> Тесты запущены — результат выше. Подробнее о ставках: https://www.nalog.gov.ru");
        // Closes the answer with its footer line, in contrast to the last reply, which is left
        // unfinished.
        answer.Finish("gpt-6-luna · 0,07 ₽");
        w.AddToFeed(answer);

        w.AddToFeed(new UserMessageView("А округление по закону как?"));
        var live = new AssistantMessageView();
        // Thinking starts before the view joins the feed, so the feed ends on an open turn, in
        // line with the running first chat.
        live.StartThinking();
        w.AddToFeed(live);
    }
}
