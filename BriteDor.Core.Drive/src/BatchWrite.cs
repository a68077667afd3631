namespace BriteDor.Core.Drive;

/// <summary>Итог применения группы: каждый адрес с проверкой записи по чтению.</summary>
public sealed class BatchWriteReport
{
    public IReadOnlyList<WriteResult> Results { get; init; } = Array.Empty<WriteResult>();
    public bool RolledBack { get; init; }

    /// <summary>
    /// Written counts only verified writes; after a rollback the restored ones become RolledBack
    /// and no longer count.
    /// </summary>
    public int Written => Results.Count(r => r.Status == WriteStatus.Written);
    public int Failed => Results.Count(r => r.Status is WriteStatus.Mismatch or WriteStatus.Error);
    /// <summary>Успех — все записаны и проверены, отката не было.</summary>
    public bool Success => Failed == 0 && !RolledBack && Results.Count > 0;
}

/// <summary>
/// Пакетная запись с верификацией по чтению и откатом к исходным значениям при ошибке.
/// </summary>
public static class BatchWriter
{
    /// <param name="targets">Разрешённый набор «адрес → новое значение».</param>
    /// <param name="rollbackOnError">Откатывать ли уже записанное при первой неудаче.</param>
    public static BatchWriteReport Apply(IParamIo io,
        IReadOnlyList<(ushort addr, ushort raw)> targets, bool rollbackOnError = true,
        Action<int, int>? progress = null)
    {
        var results = new List<WriteResult>(targets.Count);
        var originals = new Dictionary<ushort, ushort>();
        var stopped = false;

        for (var i = 0; i < targets.Count; i++)
        {
            var (addr, raw) = targets[i];
            progress?.Invoke(i + 1, targets.Count);
            try
            {
                // Исходное значение снимаем строго ОДИН раз — иначе откат запишет
                // уже записанное новое значение.
                if (!originals.ContainsKey(addr)) originals[addr] = io.ReadParameterRaw(addr);
                io.WriteParameterRaw(addr, raw);
                // Verification reads the value back; a device that clamps or rounds the value
                // reports Mismatch.
                var read = io.ReadParameterRaw(addr);
                if (read == raw)
                {
                    results.Add(new WriteResult(addr, raw, read, WriteStatus.Written, null));
                    continue;
                }
                results.Add(new WriteResult(addr, raw, read, WriteStatus.Mismatch,
                    $"прочитано 0x{read:X4}, ожидалось 0x{raw:X4}"));
            }
            catch (Exception ex)
            {
                results.Add(new WriteResult(addr, raw, null, WriteStatus.Error, ex.Message));
            }

            // Without rollback the loop continues past failures and nothing is restored.
            if (rollbackOnError) { stopped = true; break; }
        }

        // Only a stopped run rolls back; RolledBack is false when a written value could not be
        // restored, since the drive then keeps it.
        var rolledBack = stopped && Rollback(io, results, originals);
        return new BatchWriteReport { Results = results, RolledBack = rolledBack };
    }

    private static bool Rollback(IParamIo io, List<WriteResult> results,
        Dictionary<ushort, ushort> originals)
    {
        // Originals include the failing address too, so it is also rewritten to its old value;
        // dictionary order, not write order, is used.
        var notRestored = new HashSet<ushort>();
        foreach (var (addr, raw) in originals)
        {
            try { io.WriteParameterRaw(addr, raw); }
            catch { notRestored.Add(addr); }   // откат best-effort: адрес остаётся с новым значением
        }
        for (var i = 0; i < results.Count; i++)
            if (results[i].Status == WriteStatus.Written && !notRestored.Contains(results[i].Address))
                results[i] = results[i] with { Status = WriteStatus.RolledBack };
        return results.All(r => r.Status != WriteStatus.Written);
    }
}
