using System.Text.Json;

namespace BriteDor.App;

/// <summary>Настройки программы: settings.json в папке данных пользователя (подпапка BriteDor).</summary>
public sealed class AppSettings
{
    /// <summary>Папка данных: настройки, backups/, checklists/, журнал аварий.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriteDor");

    public static string PathOf(string name) => Path.Combine(DataDir, name);

    /// <summary>null — режим ещё не выбран (первый запуск).</summary>
    public bool? SimpleMode { get; set; }
    public bool TourSeen { get; set; }

    /// <summary>AI-ассистент: адрес OpenAI-совместимого сервера (…/v1), модель и ключ.</summary>
    public string AiUrl { get; set; } = "";
    public string AiModel { get; set; } = "";
    public string AiKey { get; set; } = "";

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathOf("settings.json"))) ?? new(); }
        catch { return new(); }     // нет файла или он испорчен — как при первом запуске
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(PathOf("settings.json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
