namespace BriteDor.Core.Drive;

/// <summary>Модель преобразователя — мощность, ток, питание.</summary>
/// <param name="Series">Серия.</param>
/// <param name="Model">Обозначение модели.</param>
/// <param name="PowerKw">Мощность, кВт.</param>
/// <param name="CurrentA">Номинальный ток, А.</param>
/// <param name="Mains">Напряжение питания, В.</param>
/// <param name="OverloadPercent">Допустимая перегрузка по току, %.</param>
/// <param name="PriceRub">Цена, руб.</param>
public sealed record DriveModel(
    string Series,
    string Model,
    double PowerKw,
    double CurrentA,
    string Mains,
    int OverloadPercent,
    double PriceRub)
{
    /// <inheritdoc />
    public override string ToString() =>
        $"{Model} — {PowerKw:0.##} кВт / {CurrentA:0.#} А ({Mains} В)";
}
