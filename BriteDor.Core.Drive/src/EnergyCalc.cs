using System;
using System.Collections.Generic;
using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Расчёт энергоэффективности привода.
/// </summary>
/// <remarks>
/// Доля времени работы на каждой точке профиля умножается на соответствующую ей долю мощности
/// (сумма долей времени всегда равна 1).
/// Модель ПЧ: мощность ∝ доля скорости в кубе, делённая на КПД.
/// Модель дросселирования: 0,3 + 0,7 · доля скорости.
/// </remarks>
public static class EnergyCalc
{
    /// <summary>КПД тракта ПЧ при номинальной нагрузке.</summary>
    public const double VfdEfficiency = 0.97;

    /// <summary>Коэффициент выбросов CO₂, т/МВт·ч. Редактируется пользователем.</summary>
    public const double DefaultCo2PerKwh = 0.322;

    /// <summary>Доля мощности ЧРП: куб доли скорости, делённый на КПД.</summary>
    public static double VfdPowerFrac(double speedFrac)
    {
        // At half speed: 0.125 / 0.97 ≈ 0.129 of rated power, against 0.65 for throttling.
        return speedFrac * speedFrac * speedFrac / VfdEfficiency;
    }

    /// <summary>Доля мощности при дросселировании (линейная модель).</summary>
    public static double ThrottlePowerFrac(double speedFrac)
    {
        // Even at zero speed throttling still draws 0.3 of rated power; at full speed both models
        // give about 1.0.
        return 0.3 + 0.7 * speedFrac;
    }

    /// <summary>Годовое снижение выбросов CO₂, т при заданном коэффициенте выбросов.</summary>
    public static double Co2Tons(double kwhSaved, double co2PerKwh)
    {
        // kWh × t/MWh gives kg, hence the division by 1000: 100 000 kWh × 0.322 / 1000 = 32.2 t.
        return kwhSaved * co2PerKwh / 1000.0;
    }

    /// <exception cref="ArgumentException">
    /// Профиль пуст, доля вне 0..1, сумма долей ≠ 1, отрицательная стоимость или коэффициент CO₂,
    /// неположительная мощность двигателя или тариф, а также часы в году вне диапазона 0..8760.
    /// </exception>
    public static EnergyResult Compute(double motorKw,
                                       IReadOnlyList<LoadPoint> profile,
                                       double hoursPerYear = 4000,
                                       double tariff = 6.0,
                                       double driveCost = 0,
                                       double co2PerKwh = DefaultCo2PerKwh)
    {
        if (motorKw <= 0)
        {
            throw new ArgumentException("Мощность двигателя должна быть больше 0 кВт.", nameof(motorKw));
        }
        // 8760 is the number of hours in a 365-day year.
        if (hoursPerYear < 0 || hoursPerYear > 8760)
        {
            throw new ArgumentException("Наработка должна быть в пределах 0..8760 часов в год.", nameof(hoursPerYear));
        }
        if (profile == null || profile.Count == 0)
        {
            throw new ArgumentException("Профиль нагрузки пуст.", nameof(profile));
        }
        if (tariff <= 0)
        {
            throw new ArgumentException("Тариф должен быть больше 0 руб/кВт·ч.", nameof(tariff));
        }
        if (driveCost < 0)
        {
            throw new ArgumentException("Цена ЧРП не может быть отрицательной.", nameof(driveCost));
        }
        if (co2PerKwh < 0)
        {
            throw new ArgumentException("Коэффициент CO2 не может быть отрицательным.", nameof(co2PerKwh));
        }

        double sumTime = 0;
        foreach (LoadPoint p in profile)
        {
            if (p.SpeedFrac < 0 || p.SpeedFrac > 1) throw new ArgumentException($"Доля скорости {p.SpeedFrac:0.###} вне диапазона 0..1.", nameof(profile));
            if (p.TimeFrac < 0 || p.TimeFrac > 1) throw new ArgumentException($"Доля времени {p.TimeFrac:0.###} вне диапазона 0..1.", nameof(profile));
            sumTime += p.TimeFrac;
        }
        // A tolerance of 0.001 lets decimal fractions such as 0.1 + 0.4 + 0.4 + 0.1 pass despite
        // floating-point rounding.
        if (Math.Abs(sumTime - 1.0) > 0.001)
        {
            throw new ArgumentException($"Сумма долей времени профиля должна быть равна 1 (сейчас {sumTime:0.###}).", nameof(profile));
        }

        // Each sum is a time-weighted mean power fraction, so the yearly kWh below scale linearly
        // with motor power and hours.
        double vfdSum = profile.Sum(p => p.TimeFrac * VfdPowerFrac(p.SpeedFrac));
        double throttleSum = profile.Sum(p => p.TimeFrac * ThrottlePowerFrac(p.SpeedFrac));

        double kwhVfd = motorKw * hoursPerYear * vfdSum;
        double kwhThrottle = motorKw * hoursPerYear * throttleSum;
        // This can be negative when the profile runs mostly near full speed, because the VFD model
        // divides by efficiency: Constant100 gives 1/0.97 against 1.0.
        double kwhSaved = kwhThrottle - kwhVfd;
        double moneySaved = kwhSaved * tariff;

        // Payback is in months; it is null when nothing is saved, so zero or negative savings
        // never divide. With driveCost 0 it is 0.
        double? payback = moneySaved > 0 ? driveCost / moneySaved * 12 : null;

        return new EnergyResult(kwhVfd, kwhThrottle, kwhSaved, moneySaved, payback, Co2Tons(kwhSaved, co2PerKwh));
    }

    /// <summary>
    /// Time shares sum to 1 (0.1 + 0.4 + 0.4 + 0.1), so this profile passes the Compute check.
    /// </summary>
    public static readonly EnergyProfile PumpTypical = new EnergyProfile(
        "Насос типовой",
        new[]
        {
            new LoadPoint(1.00, 0.10),
            new LoadPoint(0.80, 0.40),
            new LoadPoint(0.60, 0.40),
            new LoadPoint(0.40, 0.10),
        });

    public static readonly EnergyProfile FanTypical = new EnergyProfile(
        "Вентилятор типовой",
        new[]
        {
            new LoadPoint(1.00, 0.20),
            new LoadPoint(0.85, 0.50),
            new LoadPoint(0.70, 0.30),
        });

    public static readonly EnergyProfile Constant100 = new EnergyProfile(
        "Постоянная 100%",
        new[] { new LoadPoint(1.00, 1.00) });

    public static IReadOnlyList<EnergyProfile> Presets { get; } = new[] { PumpTypical, FanTypical, Constant100 };
}
