using System.Text.Json;

namespace BriteDor.Core.Drive;

/// <summary>
/// Разбор ответа OpenAI-совместимого чат-API: итоговый JSON и поток SSE.
/// Чистая логика вынесена в ядро, чтобы формат ответа ИИ проверялся юнит-тестами.
/// </summary>
public static class ChatResponse
{
    /// <summary>Извлекает текст ответа из итогового JSON chat/completions.</summary>
    public static string ExtractContent(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Any missing or mistyped field falls through to the same FormatException as invalid
            // JSON.
            if (doc.RootElement.TryGetProperty("choices", out JsonElement choices)
                && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
            {
                JsonElement first = choices[0];
                if (first.TryGetProperty("message", out JsonElement message)
                    && message.TryGetProperty("content", out JsonElement content)
                    && content.ValueKind == JsonValueKind.String)
                {
                    // A present but empty content string returns "" rather than an error.
                    return content.GetString() ?? "";
                }
            }
        }
        catch (JsonException)
        {
            // ниже — единая понятная ошибка
        }
        throw new FormatException("Не удалось разобрать ответ ИИ (неожиданный формат ответа сервера).");
    }

    /// <summary>
    /// Извлекает порцию текста из payload строки SSE (<c>data: {...}</c> стриминга chat/completions).
    /// Возвращает true при непустой порции.
    /// </summary>
    public static bool TryParseSseDelta(string dataPayload, out string piece)
    {
        piece = "";
        // "[DONE]" marks the end of the stream and is treated as "no text", not as a parse
        // failure.
        if (string.IsNullOrEmpty(dataPayload) || dataPayload == "[DONE]") return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(dataPayload);
            if (doc.RootElement.TryGetProperty("choices", out JsonElement choices)
                && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
            {
                JsonElement first = choices[0];
                if (first.TryGetProperty("delta", out JsonElement delta)
                    && delta.TryGetProperty("content", out JsonElement content)
                    && content.ValueKind == JsonValueKind.String)
                {
                    piece = content.GetString() ?? "";
                    // Frames with empty content, such as a role-only first delta, report false so
                    // callers skip them.
                    return piece.Length > 0;
                }
            }
        }
        catch (JsonException)
        {
            // битый кадр потока — пропускаем
        }
        return false;
    }
}
