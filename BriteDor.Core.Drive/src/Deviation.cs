namespace BriteDor.Core.Drive;

/// <summary>Отклонение текущего значения параметра от заводского.</summary>
/// <param name="Param">Параметр.</param>
/// <param name="FactoryRaw">Заводское значение.</param>
/// <param name="CurrentRaw">Текущее значение.</param>
public sealed record Deviation(ParameterInfo Param, ushort FactoryRaw, ushort CurrentRaw)
{
    /// <summary>Заводское значение в инженерном представлении.</summary>
    public double FactoryValue => Param.ToDisplay(FactoryRaw);

    /// <summary>Текущее значение в инженерном представлении.</summary>
    public double CurrentValue => Param.ToDisplay(CurrentRaw);
}
