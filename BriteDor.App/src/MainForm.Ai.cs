using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладка «AI-ассистент»: вопрос OpenAI-совместимому серверу, потоковый ответ и предложения параметров.</summary>
public sealed partial class MainForm
{
    private readonly TextBox _aiUrl = new() { Width = 280 }, _aiModel = new() { Width = 160 }, _aiKey = new() { Width = 160, UseSystemPasswordChar = true };
    private readonly TextBox _aiQuestion = new() { Dock = DockStyle.Top, Multiline = true, Height = 60 };
    private readonly TextBox _aiAnswer = Ui.Memo();
    private readonly DataGridView _aiSuggestions = Ui.Grid("Код", "Параметр", "Значение", "Причина");
    private readonly Label _aiState = Ui.Label("", muted: true);
    private Button _aiAsk = null!;

    private void BuildAiTab()
    {
        _aiUrl.Text = _settings.AiUrl;
        _aiModel.Text = _settings.AiModel;
        _aiKey.Text = _settings.AiKey;
        _aiAsk = Ui.Button("Спросить", AskAi);
        Ui.Weights(_aiSuggestions, 8, 25, 10, 57);
        Ui.Stack(Page("AI-ассистент"),
            Ui.Row(Ui.Field("Адрес сервера:", _aiUrl), Ui.Field("Модель:", _aiModel), Ui.Field("Ключ:", _aiKey),
                Ui.Button("Сохранить настройки", SaveAiSettings)),
            Ui.Row(Ui.Label("Вопрос (например: «поставь 22.00 = 15 и 22.01 = 20»):", muted: true)),
            _aiQuestion, Ui.Row(_aiAsk, _aiState),
            Ui.Split(_aiAnswer, _aiSuggestions, true, 220));
        _aiState.Text = _settings.AiUrl.Length == 0 ? "Укажите адрес OpenAI-совместимого сервера ИИ и сохраните настройки." : "";
    }

    private void SaveAiSettings()
    {
        _settings.AiUrl = _aiUrl.Text.Trim();
        _settings.AiModel = _aiModel.Text.Trim();
        _settings.AiKey = _aiKey.Text.Trim();
        _settings.Save();
        _aiState.Text = "Настройки сохранены.";
    }

    private void AskAi()
    {
        var question = _aiQuestion.Text.Trim();
        if (question.Length == 0) { _aiState.Text = "Введите вопрос."; return; }
        var client = new AiClient(_aiUrl.Text, _aiModel.Text, _aiKey.Text);
        var session = _session;
        _aiAsk.Enabled = false;
        _aiAnswer.Clear();
        _aiSuggestions.Rows.Clear();
        _aiState.Text = "Ждём ответ сервера…";
        RunInBackground(() =>
        {
            string series = "";
            if (session != null)
                try { series = DriveModelInfo.Series(FirmwareInfo.Decode(session.Drive.ReadIdentity()).Type); }
                catch { /* без серии */ }
            return client.Ask(question, series, piece => BeginInvoke(new Action(() => _aiAnswer.AppendText(piece.Replace("\n", Environment.NewLine)))));
        }, text =>
        {
            _aiAsk.Enabled = true;
            var suggestions = AiSuggestion.Parse(text);
            Fill(_aiSuggestions, suggestions.Select(x => new object[] { x.Code, _names.Name(x.Code), x.Value, x.Reason }));
            _aiState.Text = $"Предложений: {suggestions.Count}.";
        }, ex =>
        {
            _aiAsk.Enabled = true;
            _aiState.Text = ex is InvalidOperationException or FormatException ? ex.Message : "Сервер ИИ недоступен: " + ex.Message;
        });
    }
}
