namespace BriteDor.App;

/// <summary>
/// Члены новых версий .NET, которых нет в .NET Framework 4.8. Режим DPI и шрифт по умолчанию
/// здесь не задаются: вызовы бросают PlatformNotSupportedException, Program ловит их как «старую ОС».
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>Миллисекунды монотонных часов (без переполнения через 24.9 суток).</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => throw new PlatformNotSupportedException("Режим DPI задаётся манифестом приложения.");
        public static void SetDefaultFont(Font font) => throw new PlatformNotSupportedException("Шрифт по умолчанию в .NET Framework не задаётся.");
    }
}

/// <summary>Режимы DPI (как в новых WinForms).</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
