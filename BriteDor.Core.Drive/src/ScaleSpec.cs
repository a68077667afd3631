namespace BriteDor.Core.Drive;

/// <summary>Масштаб параметра: инженерное значение = сырое (со знаком) × <see cref="Factor"/>.</summary>
public sealed record ScaleSpec(double Factor)
{
    public double ToDisplay(short raw) => raw * Factor;

    /// <summary>Сырое значение, ограниченное 16-битным диапазоном со знаком.</summary>
    public int FromDisplay(double display) => Math.Clamp(FromDisplay(display, 0), short.MinValue, short.MaxValue);

    /// <summary>Сырое значение без ограничения; для NaN и бесконечности — <paramref name="fallback"/>.</summary>
    public int FromDisplay(double display, int fallback)
    {
        if (double.IsNaN(display) || double.IsInfinity(display)) return fallback;
        return (int)Math.Clamp(Math.Round(display / Factor), int.MinValue, int.MaxValue);
    }
}
