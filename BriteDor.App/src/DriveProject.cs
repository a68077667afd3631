/*
 * Writes tables as semicolon-separated CSV saved as UTF-8 with a byte-order mark. Reads and writes
 * a drive project as indented JSON through System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Экспорт данных в CSV (колонки с разделителем «;») — открывается в Excel.</summary>
internal static class Export
{
    public static void MonitoringCsv(string path, IReadOnlyList<MonitorReading> readings)
    {
        var sb = new StringBuilder();
        // Values use the invariant culture with up to three decimals, so 12.3456 becomes 12.346;
        // only the parameter name goes through Esc.
        sb.AppendLine("Код;Параметр;Значение;Ед.;Сырое (raw)");
        foreach (var r in readings)
            sb.AppendLine($"{r.Variable.Code};{Esc(r.Variable.NameRu)};{r.Value.ToString("0.###", CultureInfo.InvariantCulture)};{r.Variable.Unit};{r.Raw}");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// The tuple fields are code, address, raw value, scaled value and access. Address and raw
    /// value print as four hex digits, and raw also in decimal, so raw 1234 gives 0x04D2;1234.
    /// </summary>
    public static void ParametersCsv(string path, IEnumerable<(string, ushort, ushort, double, string)> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Код;Адрес;Сырое (hex);Сырое (dec);Значение;Доступ");
        foreach (var r in rows)
            sb.AppendLine($"{r.Item1};0x{r.Item2:X4};0x{r.Item3:X4};{r.Item3};{r.Item4.ToString("0.###", CultureInfo.InvariantCulture)};{r.Item5}");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// A semicolon inside a name becomes a comma, so the name cannot split into extra columns.
    /// </summary>
    private static string Esc(string s) => s.Replace(';', ',');
}

/// <summary>Файл проекта привода (JSON).</summary>
internal sealed class DriveProject
{
    public string Magic { get; set; } = "VPROJ";
    public string Name { get; set; } = "";
    public string Series { get; set; } = "";   // E2 / E3
    public string Model { get; set; } = "";
    public string Created { get; set; } = "";
    public string Notes { get; set; } = "";
    public Dictionary<string, int> Values { get; set; } = new();

    public void Save(string path) => File.WriteAllText(path,
        System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// A JSON null yields an empty project, and properties absent from the file keep their
    /// initializer defaults, such as Magic "VPROJ".
    /// </summary>
    public static DriveProject Load(string path) => System.Text.Json.JsonSerializer.Deserialize<DriveProject>(File.ReadAllText(path)) ?? new DriveProject();
}
