namespace BriteDor.Core.Drive;

/// <summary>
/// Контроль замедления механизма на векторном преобразователе: энергия/мощность торможения,
/// расчёт тормозного резистора.
/// </summary>
public static class BrakingCalc
{
    /// <summary>
    /// Angular speeds below are rad/s from rpm: w = 2·π·n/60, e.g. 1500 rpm gives about 157.1
    /// rad/s.
    /// </summary>
    private const double Pi = Math.PI;

    /// <summary>
    /// Перевод маховых масс GD² (кг·м²) в момент инерции J (кг·м²).
    /// J = GD²/4.
    /// </summary>
    public static double GD2ToInertia(double gd2)
    {
        // The negated comparison also sends NaN to 0, not only zero and negative values; e.g. GD²
        // = 8 gives J = 2.
        if (!(gd2 > 0)) return 0;
        return gd2 / 4.0;
    }

    /// <summary>
    /// Расчёт торможения в сравнении с собственным рассеянием ПЧ: энергия, мощность при идеальном
    /// линейном замедлении, подсказка по тормозному резистору. Синхр. скорости n1/n2 — об/мин.
    /// BusThresholdV — порог прерывателя по шине DC, подбирается по паспорту ПЧ.
    /// DutyCyclePercent — ПВ торможения резистора; SelfDissipationFrac — доля собственного рассеяния ПЧ.
    /// LoadTorqueNm — реактивный момент сопротивления на валу (потери трения), Н·м. Если по расчёту
    /// требуемый момент торможения меньше момента нагрузки, механизм тормозится собственной нагрузкой и
    /// энергия НЕ возвращается в шину DC — резистор не нужен.
    /// </summary>
    public static BrakingResult Compute(
        double motorKw, double inertia,
        double n1, double n2, double decelTime,
        double busThresholdV = 760,
        double dutyCyclePercent = 10,
        double selfDissipationFrac = 0.2,
        double loadTorqueNm = 0)
    {
        // All checks run before any arithmetic, so the divisions below by decelTime, selfW and
        // avgPowerW never see zero from these inputs.
        if (motorKw <= 0)
            throw new ArgumentException("Номинальная мощность двигателя должна быть больше нуля.");
        if (inertia <= 0)
            throw new ArgumentException("Момент инерции J должен быть больше нуля.");
        // n1 must be strictly greater than n2, so w1 − w2 and the kinetic energy are always
        // positive.
        if (n2 < 0 || n1 <= n2)
            throw new ArgumentException("Скорости должны удовлетворять n1 > n2 >= 0 — расчёт только для замедления.");
        if (decelTime <= 0)
            throw new ArgumentException("Время замедления должно быть больше нуля.");
        if (busThresholdV <= 0)
            throw new ArgumentException("Порог прерывателя по шине DC должен быть больше нуля.");
        if (dutyCyclePercent <= 0 || dutyCyclePercent > 100)
            throw new ArgumentException("ПВ торможения должна быть в диапазоне (0; 100] %.");
        // The open range keeps selfW above zero, so recommendedDecelTime never divides by zero.
        if (selfDissipationFrac <= 0 || selfDissipationFrac >= 1)
            throw new ArgumentException("Доля собственного рассеяния должна быть в диапазоне (0; 1).");
        if (loadTorqueNm < 0)
            throw new ArgumentException("Момент сопротивления нагрузки не может быть отрицательным.");

        double w1 = 2 * Pi * n1 / 60.0;
        double w2 = 2 * Pi * n2 / 60.0;

        // Кинетическая энергия вращения механизма, которую надо вывести на замедлении.
        // Ek = J·(w1² − w2²)/2
        double energyJ = 0.5 * inertia * (w1 * w1 - w2 * w2);

        // Средний требуемый момент на валу: M_явное = J·Δw/t; из него вычитается M_нагрузки,
        // если механизм тормозится собственной нагрузкой, и умножается на среднюю скорость.
        double decelTorqueNm = inertia * (w1 - w2) / decelTime;
        // Clamped at zero: when load torque exceeds the decel torque, the power is 0 and the
        // no-resistor branch uses the load-braking message. Example: J = 2, 1500→0 rpm in 5 s
        // gives about 62.8 N·m × 78.5 rad/s ≈ 4.9 kW.
        double avgPowerW = Math.Max(0.0, (decelTorqueNm - loadTorqueNm) * (w1 + w2) / 2.0);
        // J and w are SI, so energyJ is in joules; dividing by watts gives seconds.
        double selfW = selfDissipationFrac * motorKw * 1000.0;

        // Время торможения, при котором выделяющаяся мощность окажется ровно равна собственному
        // рассеянию ПЧ.
        double recommendedDecelTime = energyJ / selfW;

        // Strict comparison: power exactly equal to self dissipation still counts as no resistor
        // needed.
        bool needsResistor = avgPowerW > selfW;
        // Zero values in the result mean "no resistor" and are not real ratings.
        double rResistorOhm = 0;
        double recommendedResistorW = 0;
        var messages = new List<string>();

        // The else branch divides by avgPowerW, which is safe there because needsResistor implies
        // it is above zero.
        if (!needsResistor)
        {
            // Резистор не нужен — либо мощность ниже собственного лимита, либо реактивный момент
            // сопротивления сам тормозит механизм и энергия в шину не возвращается.
            messages.Add(avgPowerW > 0
                ? FormattableString.Invariant($"Резистор не требуется: мощность торможения {avgPowerW/1000:0.##} кВт ниже собственного рассеяния {selfW/1000:0.##} кВт. Запас {(selfW / avgPowerW - 1) * 100:0} %.")
                : "Резистор не требуется: момент сопротивления нагрузки тормозит механизм сам — энергия в шину DC не возвращается.");
        }
        else
        {
            // R_max такой, чтобы при пороге прерывателя резистор снимал всю мощность: R ≤ U²/P.
            double rMax = busThresholdV * busThresholdV / avgPowerW;
            // Округляем вниз до целого Ом, но не ниже 1 Ом.
            rResistorOhm = Math.Max(1.0, Math.Floor(rMax));
            // Резистор должен рассеивать мощность с запасом ×1.25 на случай колебаний
            // напряжения сети и нагрева; длительная мощность = P·ПВ.
            recommendedResistorW = avgPowerW * (dutyCyclePercent / 100.0) * 1.25;
            // With 760 V and 4.9 kW, R ≤ 760²/4900 ≈ 117.9, which is floored to 117 Ω. The rating
            // is 4.9 kW × 10 % × 1.25 ≈ 0.61 kW.
            messages.Add(FormattableString.Invariant($"Установите тормозной резистор: R ≈ {rResistorOhm:0} Ом (не ниже минимального для вашего прерывателя — сверьте с руководством), мощность не менее {recommendedResistorW/1000:0.##} кВт (с запасом 25 % при ПВ {dutyCyclePercent:0.#} %)."));
        }

        // Второй вариант ответа — удлинить время; выводится всегда, чтобы варианты можно было сравнить.
        messages.Add(FormattableString.Invariant($"Либо удлините время замедления до {recommendedDecelTime:0.#} с — тогда резистор не нужен."));
        // This advice line is added in both branches, so there are always at least three messages.
        messages.Add("При срабатывании аварии перенапряжения: 1) удлинить время замедления, 2) проверить/установить тормозной резистор, 3) проверить порог прерывателя и напряжение сети.");

        return new BrakingResult(
            energyJ,
            avgPowerW,
            recommendedDecelTime,
            needsResistor,
            rResistorOhm,
            recommendedResistorW,
            messages);
    }

    /// <summary>
    /// Длительная допустимая мощность резистора с учётом импульса 10 с: max(cont, 3·pulse10/tb).
    /// Кратковременная импульсная способность 3·P10/tb, но не ниже длительной.
    /// </summary>
    public static double ResistorAllowedPowerW(double contPowerW, double pulsePower10W, double brakeTimeSec)
    {
        // The pulse power may be zero, in which case the result is just contPowerW.
        if (contPowerW <= 0) throw new ArgumentException("Длительная мощность резистора должна быть больше нуля.");
        if (pulsePower10W < 0) throw new ArgumentException("Импульсная мощность резистора не может быть отрицательной.");
        if (brakeTimeSec <= 0) throw new ArgumentException("Время торможения должно быть больше нуля.");
        // Example: a 10 s pulse of 2 kW used over 5 s gives 3·2000/5 = 1.2 kW, compared with the
        // continuous rating.
        return Math.Max(contPowerW, 3.0 * pulsePower10W / brakeTimeSec);
    }

    /// <summary>
    /// Проверка выбранного резистора по мощности, времени и сопротивлению.
    /// Возвращает (готов, сообщение). Кратковременная импульсная способность
    /// 3·P10/tb, но не ниже длительной. Мощность торможения берётся из расчёта настройки.
    /// </summary>
    public static (bool IsReady, string Message) CheckResistor(
        double resistorOhm, double contPowerW, double pulsePower10W,
        double brakePowerW, double brakeTimeSec, double busThresholdV)
    {
        if (resistorOhm <= 0)
            throw new ArgumentException("Сопротивление резистора должно быть больше нуля.");
        if (brakePowerW < 0)
            throw new ArgumentException("Мощность торможения не может быть отрицательной.");
        if (busThresholdV <= 0)
            throw new ArgumentException("Порог прерывателя должен быть больше нуля.");

        // Zero brake power returns before ResistorAllowedPowerW, so contPowerW and brakeTimeSec
        // are not validated in this case.
        if (brakePowerW <= 0)
            return (true, "Торможение не возвращает энергию в шину — резистор не нагружается.");

        double allowed = ResistorAllowedPowerW(contPowerW, pulsePower10W, brakeTimeSec);
        // Peak power at the chopper threshold is U²/R; the resistance is acceptable only while
        // this covers the brake power.
        double peak = busThresholdV * busThresholdV / resistorOhm;

        bool powerOk = brakePowerW <= allowed;
        bool resistanceOk = peak >= brakePowerW;

        // When both checks fail, only the power failure is reported.
        string message = (powerOk && resistanceOk)
            ? FormattableString.Invariant($"ПОДХОДИТ: допустимо {allowed/1000:0.##} кВт за {brakeTimeSec:0.#} с (нужно {brakePowerW/1000:0.##} кВт); через {resistorOhm:0.#} Ом прерыватель снимает до {peak/1000:0.##} кВт.")
            : !powerOk
                ? FormattableString.Invariant($"НЕ ПОДХОДИТ по мощности: нужно {brakePowerW/1000:0.##} кВт за {brakeTimeSec:0.#} с, резистор допускает {allowed/1000:0.##} кВт — возьмите мощнее.")
                : FormattableString.Invariant($"НЕ ПОДХОДИТ по сопротивлению: через {resistorOhm:0.#} Ом снимается лишь {peak/1000:0.##} кВт (нужно {brakePowerW/1000:0.##} кВт) — нужно меньшее R (но не ниже минимума прерывателя).");

        return (powerOk && resistanceOk, message);
    }
}
