/*
 * Keeps fault events in a list capped at MaxEvents, saves and loads it as JSON, and ranks events
 * by code for a Pareto view. Load returns an empty history for a missing or unreadable file;
 * Pareto is static and takes any event sequence, such as Events.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteDor.Core.Drive;

/// <summary>Local fault history (edges 0→1) with JSON persistence + Pareto.</summary>
public sealed class FaultHistory
{
    public const int MaxEvents = 2000;               // cap against file growth
    public const string DefaultFileName = "fault_history.json";
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public List<FaultEvent> Events { get; set; } = new();

    public void Append(FaultEvent e)
    {
        Events.Add(e);
        // Drops the oldest entries from the front so at most MaxEvents remain, e.g. 2001 events
        // lose index 0.
        if (Events.Count > MaxEvents)
            Events.RemoveRange(0, Events.Count - MaxEvents);
    }

    public static FaultHistory Load(string path)
    {
        try
        {
            // A JSON null result also yields an empty history; exceptions from reading or parsing
            // fall to the empty catch.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<FaultHistory>(File.ReadAllText(path)) ?? new FaultHistory();
        }
        catch { /* start fresh if corrupt */ }
        return new FaultHistory();
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // Creates the folder first if the path names one.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>Pareto by code over events since sinceUtc (null — all).</summary>
    public static IReadOnlyList<FaultParetoRow> Pareto(IEnumerable<FaultEvent> events, DateTime? sinceUtc = null)
    {
        IEnumerable<FaultEvent> src = sinceUtc is { } s ? events.Where(e => e.TimestampUtc >= s) : events;
        var list = src.ToList();
        if (list.Count == 0) return Array.Empty<FaultParetoRow>();
        // Each code keeps the name of its latest event; rows sort by count descending, ties by
        // lower code.
        var grouped = list.GroupBy(e => e.Code)
            .Select(g => { var f = g.OrderByDescending(e => e.TimestampUtc).First(); return (Code: g.Key, Name: f.Name, Count: g.Count(), Last: f.TimestampUtc); })
            .OrderByDescending(x => x.Count).ThenBy(x => x.Code).ToList();
        var rows = new List<FaultParetoRow>(grouped.Count);
        double cum = 0;
        foreach (var g in grouped)
        {
            double pct = g.Count * 100.0 / list.Count;
            // Running sum of shares, capped at 100 against rounding; e.g. counts 3 and 1 of 4
            // events give 75/75 and 25/100.
            cum += pct;
            rows.Add(new FaultParetoRow(g.Code, g.Name, g.Count, pct, Math.Min(100, cum), g.Last));
        }
        return rows;
    }
}

/// <summary>Одно возникновение аварии (фронт 0→1).</summary>
public sealed record FaultEvent(DateTime TimestampUtc, int Code, string Name);

/// <summary>Строка Парето: код, число случаев, доля и накопленная доля (%), последний случай.</summary>
public sealed record FaultParetoRow(int Code, string Name, int Count, double Percent, double CumulativePercent, DateTime Last);
