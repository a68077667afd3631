// ЗАГЛУШКА: стенд-ин OpenAI-совместимого чат-сервера (POST …/chat/completions) для вкладки
// «AI-ассистент». Настоящая модель ИИ здесь недоступна; заглушка отвечает по самому запросу:
// для последнего сообщения пользователя — короткий текст и JSON-массив предложений, по одному
// на каждую пару «NN.NN = значение» из вопроса. При "stream": true ответ идёт строками SSE
// (data: …, в конце data: [DONE]), иначе — одним JSON chat/completions.
// Запуск: ChatServer.exe <порт> [--no-stream]   (слушает только 127.0.0.1)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BriteDor.Stubs;

public sealed class ChatServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex Pair = new(@"(\d{1,2}\.\d{2})\s*=\s*(-?\d+(?:[.,]\d+)?)", RegexOptions.Compiled);
    private readonly HttpListener _listener = new();
    private readonly bool _allowStream;

    /// <param name="allowStream">false — поток не поддерживается: всегда один JSON.</param>
    public ChatServer(int port, bool allowStream)
    {
        _allowStream = allowStream;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("Запуск: ChatServer.exe <порт> [--no-stream]");
            Environment.ExitCode = 2;
            return;
        }
        using var server = new ChatServer(port, !args.Contains("--no-stream"));
        server.Start();
        Console.WriteLine($"Заглушка чат-сервера: http://127.0.0.1:{port}/v1 (Ctrl+C — выход)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Loop) { IsBackground = true, Name = "ChatServer" }.Start();
    }

    public void Dispose() => _listener.Close();

    private void Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch { return; }      // слушатель закрыт
            try { Answer(ctx); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url!.AbsolutePath.EndsWith("/chat/completions"))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        using var doc = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
        var root = doc.RootElement;
        // Only the last user message is read; the model field and any other request options are
        // ignored, whereas the real API requires a model and uses the options to tune its answer.
        string question = root.GetProperty("messages").EnumerateArray()
            .LastOrDefault(m => m.GetProperty("role").GetString() == "user") is { ValueKind: JsonValueKind.Object } last
            ? last.GetProperty("content").GetString() ?? "" : "";
        bool stream = _allowStream && root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
        string text = Reply(question);

        ctx.Response.ContentEncoding = Encoding.UTF8;
        if (!stream)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // The reply carries only choices with index and message, without the id, model,
            // finish_reason and usage fields that OpenAI's chat completions response includes.
            Write(ctx, JsonSerializer.Serialize(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = text } } } }, Json));
            return;
        }
        ctx.Response.ContentType = "text/event-stream; charset=utf-8";
        ctx.Response.SendChunked = true;
        for (int i = 0; i < text.Length; i += 24)
        {
            var delta = new { choices = new[] { new { index = 0, delta = new { content = text.Substring(i, Math.Min(24, text.Length - i)) } } } };
            // Chunks likewise omit id, model and finish_reason, so no chunk carries a stop reason
            // before the closing [DONE] line.
            Write(ctx, "data: " + JsonSerializer.Serialize(delta, Json) + "\n\n");
        }
        Write(ctx, "data: [DONE]\n\n");
    }

    /// <summary>Ответ по вопросу: текст и массив предложений по найденным парам «код = значение».</summary>
    private static string Reply(string question)
    {
        var suggestions = Pair.Matches(question).Cast<Match>().Select(m => new
        {
            code = m.Groups[1].Value,
            value = m.Groups[2].Value.Replace(',', '.'),
            reason = $"в вопросе задано {m.Groups[1].Value} = {m.Groups[2].Value}",
        }).ToList();
        return suggestions.Count == 0
            ? "В вопросе нет пар «код = значение» — предложений нет.\n[]"
            : $"Предлагаю записать {suggestions.Count} параметр(а) так, как указано в вопросе:\n" + JsonSerializer.Serialize(suggestions, Json);
    }

    private static void Write(HttpListenerContext ctx, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Flush();
    }
}
