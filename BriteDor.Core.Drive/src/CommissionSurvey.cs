/*
 * Builds a motor-drive commissioning questionnaire as data and does not apply any of the answers
 * itself. Mechanism returns the first question, and each of its answers carries an application id
 * in Opt.App. That id is passed to StepsFor, which returns the ordered questions for that id, and
 * to Advice, which returns tip strings. Each Choice answer names a parameter code and a raw value
 * to write there, while each Number step names a code, a unit and optional presets. The app ids
 * are compared by exact, case-sensitive equality, so "other" or any unknown string falls to the
 * generic branches. Each call builds fresh objects, and no state is shared.
 */
using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Интерактивный мастер ВВОДА ЗАДАЧИ: опрос оператора «что за задача → рекомендованные
/// параметры».
///
/// Для числовых параметров — список ТИПОВЫХ значений (например 220/380/400 В) и точный ввод числа.
///
/// 1 вопрос = 1 параметр.
///
/// Коды параметров: 63.x двигатель, 20.x скорость, 22.x рампы,
/// 10.x команды, 21.x задание, 42.x мех. тормоз, 31.00 тепловая защита.
/// </summary>
public static class CommissionSurvey
{
    /// <summary>
    /// Selects which Step fields are meaningful: a Choice step uses Options, and a Number step uses
    /// NumCode, Unit and Presets.
    /// </summary>
    public enum Kind { Choice, Number }

    /// <param name="Code">Код параметра привода, в который записывается Raw (пусто — ничего не записывать).</param>
    /// <param name="Raw">Значение, записываемое в параметр Code.</param>
    /// <param name="App">Идентификатор задачи для шага выбора механизма: pump/fan/conveyor/compressor/crane/other.</param>
    /// <param name="Resistor">Если true — вариант ответа на вопрос о тормозном резисторе.</param>
    /// <param name="ResistorYes">С Resistor: это ветвь «Да».</param>
    public sealed record Opt(string Label, string Code = "", int Raw = 0, string App = "",
                             bool Resistor = false, bool ResistorYes = false);

    /// <summary>Типовой пресет числа: подпись + значение в сырой числовой единице параметра.</summary>
    public sealed record Preset(string Label, double Value);

    /// <summary>
    /// Один шаг опроса = один параметр (один вопрос → один список значений).
    /// </summary>
    /// <param name="NumCode">код параметра для ввода Kind.Number.</param>
    /// <param name="Unit">единица вывода («кВт», «с», «об/мин», «%», «В», «Гц», «А», ...).</param>
    /// <param name="Presets">типовые значения; помимо них — точный ввод.</param>
    /// <param name="AllowSkip">показать «пропустить — не трогать».</param>
    /// <param name="Note">пояснение под вопросом.</param>
    public sealed record Step(
        string Id,
        string Question,
        Kind Kind,
        IReadOnlyList<Opt> Options,
        string NumCode,
        string Unit,
        IReadOnlyList<Preset> Presets,
        bool AllowSkip,
        string Note);

    /// <summary>
    /// Choice steps always get an empty NumCode and Unit, no presets and AllowSkip false. A skip is
    /// therefore expressed as an answer with an empty Code, such as the third motor-type option.
    /// </summary>
    private static Step Choice(string id, string q, string note, params Opt[] opts) =>
        new(id, q, Kind.Choice, opts, "", "", Array.Empty<Preset>(), false, note);

    /// <summary>
    /// Number steps carry no options. The preset list may be empty, as for power, current and
    /// maximum speed, which leaves only exact entry.
    /// </summary>
    private static Step Number(string id, string q, string code, string unit, bool allowSkip, string note, params Preset[] presets) =>
        new(id, q, Kind.Number, Array.Empty<Opt>(), code, unit, presets, allowSkip, note);

    /// <summary>
    /// Short helper that keeps the preset lists compact.
    /// </summary>
    private static Preset P(string label, double v) => new(label, v);

    /// <summary>Шаг 0: задача.</summary>
    public static Step Mechanism() => Choice("app", "Каким механизмом управляет привод?",
        "Подберём настройки именно под ваш случай.",
        new Opt("Насос", App: "pump"),
        new Opt("Вентилятор / дымосос", App: "fan"),
        new Opt("Конвейер / транспортёр", App: "conveyor"),
        new Opt("Компрессор", App: "compressor"),
        new Opt("Кран / подъём / лебёдка", App: "crane"),
        new Opt("Другое", App: "other"));

    /// <summary>Последовательность шагов под задачу (минимум, необходимый для логики задачи).</summary>
    public static IReadOnlyList<Step> StepsFor(string app)
    {
        // Eleven steps are shared by every app, in this fixed order: motor type, then the
        // nameplate power, voltage, current, frequency and speed, then control mode, autotune,
        // command source, speed-reference source and maximum speed. The "don't know" motor-type
        // answer has Raw 0 but no Code, so nothing is written for it. The six number steps here
        // all allow skipping.
        var s = new List<Step>
        {
            Choice("mtype", "Какой двигатель? (на шильдике-табличке)", "Большинство — обычные асинхронные.",
                new Opt("Обычный асинхронный", "63.05", 0),
                new Opt("Синхронный (PMSM)", "63.05", 1),
                new Opt("Не знаю — пропустить", Raw: 0)),
            Number("pwr", "Мощность двигателя с шильдика, кВт", "63.00", "кВт", true, "Например 1.5, 5.5, 11."),
            Number("volt", "Напряжение двигателя с шильдика, В", "63.01", "В", true, "Выберите типовое или введите своё.",
                P("220 В", 220), P("380 В", 380), P("400 В", 400)),
            Number("cur", "Номинальный ток двигателя с шильдика, А", "63.02", "А", true, "Указан как In или I."),
            Number("freq", "Частота двигателя с шильдика, Гц", "63.04", "Гц", true, "Почти всегда 50 Гц.", P("50 Гц", 50), P("60 Гц", 60)),
            Number("rpm", "Скорость двигателя с шильдика, об/мин", "63.03", "об/мин", true, "Например 1450, 2900.",
                P("1500", 1500), P("3000", 3000), P("1000", 1000), P("750", 750)),
            CtrlMode(app),
            Autotune(app),
            Choice("cmd", "Откуда подавать команды Пуск / Стоп?", "Как оператор будет пускать/останавливать привод.",
                new Opt("Кнопками на самом приводе (панель)", "10.00", 6),
                new Opt("Внешними кнопками — провода на клеммы", "10.00", 3),
                new Opt("По сети Modbus", "10.00", 5)),
            Choice("spd", "Чем задавать скорость?", "Откуда привод берёт величину нужной скорости.",
                new Opt("Ручкой-потенциометром (0–10 В)", "21.00", 515),
                new Opt("Сигналом с датчика 4–20 мА", "21.00", 517),
                new Opt("С панели привода (кнопки ↑↓ или число)", "21.00", 525),
                new Opt("По сети Modbus", "21.00", 527)),
            Number("maxrpm", "Максимальная рабочая скорость, об/мин", "20.00", "об/мин", true, "Обычно = скорости с шильдика."),
        };

        // Only pump and compressor get a minimum-speed step, inserted right after maximum speed.
        // The note text depends on the app, but both share the 0/150/300 rpm presets, and 0 means
        // no lower limit.
        if (app == "pump" || app == "compressor")
            s.Add(Number("minrpm", "Минимальная рабочая скорость, об/мин (0 — без ограничения)", "20.01", "об/мин", true,
                app == "pump" ? "Чтобы насос не работал «в тупик» (перегрев / кавитация)."
                              : "Для надёжной смазки компрессора.",
                P("0 — без огр.", 0), P("150", 150), P("300", 300)));

        // Ramps come after the optional minimum-speed step for every app. For a pump the sequence
        // is therefore maxrpm, minrpm, accel, decel, thermal.
        s.Add(Accel(app));
        s.Add(Decel(app));
        // The listed raw values for 31.00 are 1 to trip on overheating, 2 to warn only and 0 to
        // disable. The recommended option comes first.
        s.Add(Choice("thermal", "Тепловая защита двигателя от перегрева", "Рекомендуется оставить включённой.",
            new Opt("Включить — отключать привод при перегреве", "31.00", 1),
            new Opt("Только предупреждать", "31.00", 2),
            new Opt("Выключить", "31.00", 0)));

        // Crane-only steps are appended after thermal protection. The list is built before any
        // answer exists, so the three delay and torque steps are present even if the operator
        // answers that there is no brake.
        if (app == "crane")
        {
            // Writes 42.00 as 1 when the drive controls the brake and 0 when there is no brake.
            s.Add(Choice("brake", "Есть механический тормоз на двигателе крана?",
                    "Привод сам открывает/закрывает тормоз через релейный выход.",
                    new Opt("Да — управлять тормозом от привода", "42.00", 1),
                    new Opt("Нет тормоза", "42.00", 0)));
            // The opening delay (42.02) and closing delay (42.03) share the presets of 0.3, 0.5
            // and 1.0 seconds. Both are skippable, like the holding-torque percentage at 42.04.
            s.Add(Number("brakeopen", "Задержка открытия тормоза при пуске, с", "42.02", "с", true,
                "Время на набор момента перед снятием тормоза.", P("0.3 с", 0.3), P("0.5 с", 0.5), P("1.0 с", 1.0)));
            s.Add(Number("brakeclose", "Задержка закрытия тормоза при остановке, с", "42.03", "с", true,
                "Чтобы тормоз успел сработать до снятия момента.", P("0.3 с", 0.3), P("0.5 с", 0.5), P("1.0 с", 1.0)));
            s.Add(Number("brakehold", "Момент удержания при открытии тормоза, %", "42.04", "%", true,
                "Подхват груза в момент снятия тормоза.", P("0 %", 0), P("50 %", 50), P("100 %", 100)));
            // Neither answer has a Code, so this step writes no parameter. The result is carried
            // only by the Resistor and ResistorYes flags, and the caller has to read those flags
            // itself.
            s.Add(Choice("resistor", "Установлен ли тормозной резистор?", "Нужен при опускании груза (отвод энергии торможения).",
                new Opt("Да, установлен", Resistor: true, ResistorYes: true),
                new Opt("Нет", Resistor: true, ResistorYes: false)));
        }
        if (app == "conveyor")
        {
            // Reuses the same Resistor flags as the crane question, so answering "inclined" is
            // reported exactly like "resistor installed".
            s.Add(Choice("incline", "Конвейер наклонный (груз может тянуть вниз)?",
                    "При спуске двигатель тормозит — энергию нужно отвести в резистор.",
                    new Opt("Да — наклонный (нужен тормозной резистор)", Resistor: true, ResistorYes: true),
                    new Opt("Нет — горизонтальный", Resistor: true, ResistorYes: false)));
        }
        // The step counts follow from the branches above: fan and unknown apps get 14 steps (11
        // common plus accel, decel and thermal). Pump, compressor and conveyor each get 15, and
        // crane gets 19.
        return s;
    }

    /// <summary>
    /// Conveyor, compressor and crane are the constant-torque cases, where vector control (63.07 =
    /// 1) is listed first and is also what "don't know" selects. Every other app gets U/f (0) in
    /// those positions. Both variants have three answers, and the "don't know" answer always
    /// repeats the recommended value.
    /// </summary>
    private static Step CtrlMode(string app)
    {
        if (app == "conveyor" || app == "compressor" || app == "crane")
            return Choice("ctrlmode", "Режим управления двигателем",
                "Постоянный момент (конвейер/компрессор/кран) — точнее держит векторный режим.",
                new Opt("Точный векторный — рекомендуется", "63.07", 1),
                new Opt("Простой U/f", "63.07", 0),
                new Opt("Не знаю — векторный", "63.07", 1));
        return Choice("ctrlmode", "Режим управления двигателем",
            "Для насоса/вентилятора достаточно простого U/f (надёжно, экономично).",
            new Opt("Простой U/f — рекомендуется", "63.07", 0),
            new Opt("Точный векторный", "63.07", 1),
            new Opt("Не знаю — оставить U/f", "63.07", 0));
    }

    /// <summary>
    /// The crane variant has no rotating autotune answer (63.06 = 1). It leaves only 2, autotune
    /// without rotation, and 0, no autotune, because the load may be hanging on the hook.
    /// </summary>
    private static Step Autotune(string app)
    {
        if (app == "crane")
            return Choice("autotune", "Автоподстройка под двигатель при первом пуске?", "У крана выполняйте БЕЗ вращения (груз на крюке).",
                new Opt("Да — без вращения (безопасно)", "63.06", 2),
                new Opt("Нет", "63.06", 0));
        // Every non-crane app gets three answers, with the non-rotating option (2) listed first.
        return Choice("autotune", "Автоподстройка под двигатель при первом пуске?", "Привод сам измерит параметры двигателя — точнее работа.",
            new Opt("Да — без вращения двигателя (безопасно)", "63.06", 2),
            new Opt("Да — с вращением (точнее)", "63.06", 1),
            new Opt("Нет", "63.06", 0));
    }

    /// <summary>
    /// Ramp time is in seconds and cannot be skipped. A fan gets longer presets of 30, 15 and 8
    /// seconds, while every other app gets 10, 5 and 2 seconds. Only the note text varies, for
    /// pump, conveyor or the generic case.
    /// </summary>
    private static Step Accel(string app)
    {
        if (app == "fan")
            return Number("accel", "Время разгона до полной скорости, с", "22.00", "с", false, "Вентилятор — большая инерция: рампа длиннее.",
                P("Плавно (30 с)", 30), P("Средне (15 с)", 15), P("Быстро (8 с)", 8));
        // The nested conditional picks the note: pump, then conveyor, and any other app, including
        // compressor and crane, gets the generic sentence.
        return Number("accel", "Время разгона до полной скорости, с", "22.00", "с", false,
            (app == "pump" ? "Плавнее — меньше гидроудар в трубопроводе." :
             app == "conveyor" ? "Плавно (S-образно) — без рывка груза." : "Чем больше — тем плавнее пуск."),
            P("Плавно (10 с)", 10), P("Средне (5 с)", 5), P("Быстро (2 с)", 2));
    }

    /// <summary>
    /// Deceleration mirrors Accel, writing 22.01, and it is also mandatory. The fan's third preset
    /// is labelled as coasting, but it still writes a 60-second time to the same parameter.
    /// </summary>
    private static Step Decel(string app)
    {
        if (app == "fan")
            return Number("decel", "Время торможения до остановки, с", "22.01", "с", false, "Без резистора вентилятор лучше останавливать выбегом.",
                P("Плавно (30 с)", 30), P("Средне (15 с)", 15), P("Выбег (60 с)", 60));
        // For non-fan apps, only pump gets its own note. Every other app is warned that fast
        // braking needs a braking resistor, and the presets are 10, 5 and 2 seconds.
        return Number("decel", "Время торможения до остановки, с", "22.01", "с", false,
            (app == "pump" ? "Плавнее — меньше гидроудар." : "Быстрое торможение требует тормозного резистора."),
            P("Плавно (10 с)", 10), P("Средне (5 с)", 5), P("Быстро (2 с)", 2));
    }

    /// <summary>Короткие рекомендации по задаче.</summary>
    public static IReadOnlyList<string> Advice(string app) => app switch
    {
        "pump" => new[]
        {
            "Центробежный насос — нагрузка квадратичная: режим U/f достаточен и экономит энергию.",
            "Поддержание давления/расхода — включите ПИД-регулятор (группа 27) по датчику обратной связи.",
            "Подхват на ходу (60.06) — насос может вращаться обратным потоком до пуска.",
            "Плавная остановка — меньше гидроудар в трубопроводе."
        },
        "fan" => new[]
        {
            "Вентилятор — большая инерция: время разгона/торможения увеличено, останов часто выбегом.",
            "Подхват на ходу (60.06) ОБЯЗАТЕЛЕН — крыльчатка вращается от тяги (в т.ч. обратно) до пуска.",
            "Нагрузка квадратичная — режим U/f экономит энергию.",
            "При вибрации — обойдите резонансные частоты воздуховода (пропуск частот)."
        },
        "conveyor" => new[]
        {
            "Конвейер — момент постоянный: предпочтителен векторный режим для стабильной тяги.",
            "Плавные (S-образные) рампы — пуск и останов без рывка груза.",
            "Наклонная трасса — тормозной резистор (отвод энергии при спуске) и/или мех. тормоз для удержания.",
            "Тяжёлый пуск под нагрузкой — форсировка момента (60.02)."
        },
        "compressor" => new[]
        {
            "Компрессор — постоянный момент, высокий пусковой: векторный режим + форсировка момента (60.02).",
            "Минимальная скорость для надёжной смазки (винтовой/поршневой).",
            "Плавный пуск снижает механические и гидравлические удары."
        },
        "crane" => new[]
        {
            "Кран/подъём — векторный режим (лучше с энкодером) для удержания и точного момента.",
            "Мех. тормоз (группа 42): последовательность «поднять момент → снять тормоз», обратная при останове.",
            "Тормозной резистор — отвод энергии при опускании груза.",
            "Автонастройку — БЕЗ вращения (груз на крюке) ради безопасности."
        },
        _ => new[]
        {
            "Проверьте паспорт двигателя, пределы скорости и тепловую защиту.",
            "Тип нагрузки задаёт режим: U/f — насосам/вентиляторам, векторный — для постоянного момента."
        }
    };
}
