namespace BriteDor.Core.Drive;

/// <summary>
/// Код типа, семейства и раскладки клемм моделей привода.
/// </summary>
public static class DriveModelInfo
{
    /// <summary>
    /// Серия (семейство моделей) по коду типа; пустая строка для <c>0</c> и неизвестных типов.
    /// </summary>
    public static string Series(int driveType) => driveType switch
    {
        0 => "",
        1 => "ES580",
        2 => "ES850",
        3 => "ES350",
        4 => "ES580L",
        5 => "ES850L",
        6 => "ES350L",
        7 => "ES850S",
        20 => "ES560",
        21 => "ES560L",
        28 => "ES355",
        30 => "ES355L",
        34 => "ES710",
        _ => "",
    };

    /// <summary>
    /// Референс-раскладка по префиксу строки модели, обычно
    /// <c>ES350…</c>, <c>ES580L…</c>, <c>ES850L…</c>, иначе без раскладки.
    /// </summary>
    public static DriveSeries? LayoutForSeries(string? series)
    {
        if (string.IsNullOrWhiteSpace(series))
            return null;
        // Trimming and upper-casing make the prefix match ignore surrounding spaces and letter
        // case, so " es580l " still maps to ES580_850.
        var u = series.Trim().ToUpperInvariant();
        if (u.StartsWith("ES350")) return DriveSeries.ES350;
        if (u.StartsWith("ES355")) return DriveSeries.ES355;
        if (u.StartsWith("ES560")) return DriveSeries.ES560;
        // A prefix match also covers suffixed variants such as ES580L, ES850L and ES850S, so both
        // families share one layout.
        if (u.StartsWith("ES580") || u.StartsWith("ES850"))
            return DriveSeries.ES580_850;
        if (u.StartsWith("ES610") || u.StartsWith("ES710"))
            return DriveSeries.ES610_710;
        // Any other model text has no reference layout; callers must handle null.
        return null;
    }
}

/// <summary>Референс-раскладки клемм по семействам моделей.</summary>
public enum DriveSeries { ES350, ES355, ES560, ES580_850, ES610_710 }
