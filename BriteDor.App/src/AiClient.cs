using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>
/// Клиент OpenAI-совместимого чат-сервера: POST {адрес}/chat/completions с "stream": true.
/// Поток SSE читается построчно (ChatResponse.TryParseSseDelta), ответ одним JSON —
/// целиком (ChatResponse.ExtractContent).
/// </summary>
internal sealed class AiClient
{
    public const string SystemPrompt =
        "Ты — помощник наладчика преобразователей частоты NORTAVEL. Отвечай кратко, по-русски. " +
        "Предложения по параметрам давай JSON-массивом объектов {\"code\",\"value\",\"reason\"}, " +
        "где code — код параметра «ГГ.ИИ», value — значение в единицах параметра, reason — почему.";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly string _url, _model, _key;

    public AiClient(string url, string model, string key)
    {
        _url = url.Trim().TrimEnd('/');
        _model = model.Trim();
        _key = key.Trim();
    }

    /// <summary>Вопрос серверу; <paramref name="onPiece"/> получает текст по мере прихода. Итог — весь текст ответа.</summary>
    public string Ask(string question, string series, Action<string> onPiece)
    {
        if (_url.Length == 0)
            throw new InvalidOperationException("Адрес сервера ИИ не задан: укажите OpenAI-совместимый адрес (например http://127.0.0.1:5005/v1) и сохраните настройки.");
        var body = JsonSerializer.Serialize(new
        {
            model = _model,
            stream = true,
            messages = new[]
            {
                new { role = "system", content = SystemPrompt },
                new { role = "user", content = series.Length > 0 ? $"{question}\n(Подключён привод серии {series}.)" : question },
            },
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, _url + "/chat/completions")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (_key.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        using var response = Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер ИИ ответил {(int)response.StatusCode} {response.ReasonPhrase}.");
        using var reader = new StreamReader(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), Encoding.UTF8);
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
        {
            var whole = ChatResponse.ExtractContent(reader.ReadToEnd());
            onPiece(whole);
            return whole;
        }
        var text = new StringBuilder();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!line.StartsWith("data:")) continue;
            var payload = line.Substring(5).Trim();
            if (payload == "[DONE]") break;
            if (!ChatResponse.TryParseSseDelta(payload, out var piece)) continue;
            text.Append(piece);
            onPiece(piece);
        }
        return text.ToString();
    }
}
