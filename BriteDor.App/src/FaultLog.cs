using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>
/// Журнал аварий программы: фронт бита аварии активного привода → код активной аварии →
/// событие в истории, которая сохраняется в папке данных после каждого события.
/// </summary>
internal sealed class FaultLog
{
    private readonly FaultEdgeDetector _edge = new();
    private readonly FaultHistory _history;
    private readonly string _path;
    private readonly FaultTable _table;

    public FaultLog(string path, FaultTable table)
    {
        _path = path;
        _table = table;
        _history = FaultHistory.Load(path);
    }

    /// <summary>Бит аварии очередного опроса; на фронте читает код и возвращает новое событие.</summary>
    public FaultEvent? Observe(bool fault, Func<ushort> readCode)
    {
        if (!_edge.Update(fault)) return null;
        int code;
        try { code = readCode(); }
        catch { _edge.Update(false); throw; }   // код не прочитан — фронт повторится на следующем опросе
        var e = new FaultEvent(DateTime.UtcNow, code, _table.NameRu(code));
        lock (_history)
        {
            _history.Append(e);
            _history.Save(_path);
        }
        return e;
    }

    public List<FaultEvent> Events()
    {
        lock (_history) return _history.Events.ToList();
    }
}

/// <summary>Справка по коду аварии: имена, что делать, что сообщить инженеру, случаи из практики.</summary>
internal static class FaultReference
{
    /// <summary>Коды, смысл которых зависит от версии прошивки (см. FirmwareInfo.CompatibilityNote).</summary>
    public static bool VersionDependent(int code) => FirmwareInfo.FaultCodesVersionDependent && code is >= 37 and <= 43;

    public static string Describe(FaultTable table, FaultAdvice advice, int code)
    {
        var lines = new List<string> { $"Код {code}: {table.NameRu(code)}" };
        if (table.All.TryGetValue(code, out var n)) lines.Add("DE: " + n.NameDe);
        if (advice.For(code) is { } a)
        {
            lines.Add("");
            lines.Add("Что делать: " + a.Action);
            lines.Add(a.EngineerAsks);
        }
        if (FaultCases.For(code) is { Count: > 0 } cases)
        {
            lines.Add("");
            lines.Add("Случаи из практики:");
            lines.AddRange(cases.Select(c => "• " + c));
        }
        if (VersionDependent(code)) lines.AddRange(["", FirmwareInfo.CompatibilityNote]);
        return string.Join(Environment.NewLine, lines);
    }
}
