using System.Collections.Generic;
using System.Text;

namespace BriteDor.Core.Drive;

/// <param name="Value">Фактическое значение регистра — то, что запишем и что контроллер вернёт.</param>
/// <param name="Text">Текст варианта по-русски.</param>
/// <param name="TextEn">Текст варианта по-английски.</param>
public sealed record EnumOption(int Value, string Text, string TextEn);

/// <summary>
/// Заводское значение параметра, приведённое к удобному виду.
/// </summary>
/// <param name="Raw">Фактическое значение регистра (для перечислимого — <see cref="EnumOption.Value"/> выбранного варианта).</param>
/// <param name="RawReliable">Можно ли доверять <see cref="Raw"/>.</param>
/// <param name="IsOption">Перечислимый ли параметр.</param>
/// <param name="Text">Текст выбранного варианта; для числового — текст значения.</param>
public readonly record struct FactoryDefault(ushort Raw, bool RawReliable, bool IsOption, string Text);

/// <summary>
/// Профиль нагрузки — исходные данные для расчёта экономии энергии.
/// </summary>
public sealed record EnergyProfile(string Name, IReadOnlyList<LoadPoint> Points)
{
    /// <summary>
    /// Text rendering of a profile shows only its Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record EnergyResult(
    double KwhVfd,
    double KwhThrottle,
    double KwhSaved,
    double MoneySaved,
    double? PaybackMonths,
    double Co2SavedTons)
{
    public string Summary
    {
        get
        {
            var s = new StringBuilder();
            s.AppendLine($"Годовое потребление: с ЧРП {KwhVfd:0} кВт·ч, с дросселем {KwhThrottle:0} кВт·ч.");
            // Exactly zero savings also takes the else branch and reads as "0 kWh more".
            if (KwhSaved > 0)
            {
                s.AppendLine($"Экономия с ЧРП: {KwhSaved:0} кВт·ч ≈ {MoneySaved:0} руб в год.");
                // When PaybackMonths is null, the payback line is left out instead of printing an
                // empty value.
                if (PaybackMonths is { } pb) s.AppendLine($"Окупаемость ЧРП: {pb:0.#} мес.");
                s.AppendLine($"Снижение выбросов CO2: {Co2SavedTons:0.##} т в год.");
            }
            else
            {
                // KwhSaved is zero or negative here, so negating it prints the extra use as a
                // non-negative figure, e.g. -1200 shows as 1200.
                s.AppendLine($"Экономии нет: на этом профиле ЧРП потребляет на {-KwhSaved:0} кВт·ч в год больше.");
                s.AppendLine("ЧРП не окупается за счёт энергии (выгода — плавный пуск, защита, регулирование).");
            }
            // TrimEnd drops the line break left by the last AppendLine.
            return s.ToString().TrimEnd();
        }
    }
}
