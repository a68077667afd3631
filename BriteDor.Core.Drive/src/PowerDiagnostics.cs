/*
 * Holds a fixed checklist of static continuity and insulation tests for a drive's power circuits,
 * and turns the technician's marks on that checklist into one summary message. Steps is an ordered
 * list of DiagStep records built once; each record has an id, a section, a probe method, an
 * expected reading and what a failure means. Verdict takes a map from step id to DiagState and
 * walks Steps. It groups failed steps by section, counts done, skipped and pending steps, and
 * returns either an all-clear note or a list of suspected parts. Ids in the map that no step uses
 * are ignored.
 */
using System.Collections.Generic;
using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Чек-лист ПРОЗВОНКИ СИЛОВЫХ ЦЕПЕЙ при неисправном/неотвечающем приводе.
/// Порядок пунктов задан вручную: от грубых КЗ к более тонким проверкам.
/// Ориентиры значений — из Danfoss VLT (C2/C5); точные значения всегда
/// уточнять по сервисной схеме конкретного корпуса.
/// </summary>
public static class PowerDiagnostics
{
    /// <summary>
    /// Being a const, this text is compiled into every assembly that reads it, so a changed wording
    /// reaches callers only after they are rebuilt.
    /// </summary>
    public const string SafetyWarning =
        "ОПАСНО: конденсаторы шины DC хранят заряд даже после отключения сети. " +
        "Отключите питание, подождите не менее 15 минут и УБЕДИТЕСЬ вольтметром, " +
        "что напряжение на шине DC отсутствует. " +
        "Кнопка СТОП на панели НЕ отключает сеть. " +
        "Отключите от привода кабели сети, двигателя и тормозного резистора. " +
        "Не включайте подозрительный привод до завершения статического теста — " +
        "при внутреннем КЗ подача питания добивает исправные узлы.";

    /// <summary>Вердикт: узлы с проваленными пунктами + число невыполненных/пропущенных шагов.</summary>
    public static string Verdict(IReadOnlyDictionary<string, DiagState> states)
    {
        // 1) Узлы, в которых есть проваленная проверка: выпрямитель, инвертор, тормоз, цепь NTC, изоляция
        var failedSections = Steps
            .Where(s => states.TryGetValue(s.Id, out var st) && st == DiagState.Fail)
            .Select(s => s.Section)
            .Distinct()
            .ToList();

        // 2) Счётчики выполненных, пропущенных и оставшихся шагов.
        var done = Steps.Count(s => states.TryGetValue(s.Id, out var st) && (st == DiagState.Ok || st == DiagState.Fail));
        // Only an explicit Skipped mark counts here. A step whose id is missing from the map, or
        // whose state is none of Ok, Fail or Skipped, is counted as pending instead.
        var skipped = Steps.Count(s => states.TryGetValue(s.Id, out var st) && st == DiagState.Skipped);
        // Each step falls into at most one of done and skipped, so this difference is never
        // negative. For example, with the 13 steps below, 5 done and 2 skipped, 6 remain pending.
        var pending = Steps.Count - done - skipped;

        // Without any Fail mark, the answer depends only on whether anything was measured at all.
        if (failedSections.Count == 0)
        {
            // Here done is 0 even when every step is marked Skipped, so a fully skipped checklist
            // gets the prompt to record results, not an all-clear.
            var ok = done > 0
                ? "По выполненным шагам силовые цепи исправны — статический тест отклонений не выявил."
                : "Ни один шаг не выполнен — отметьте результаты прозвонки.";
            // The unconfirmed count is appended only to the all-clear message, so the technician
            // can see that unmeasured sections were not checked. For example, 10 done, 1 skipped
            // and 2 pending gives a count of 3; with everything done, nothing is appended.
            if (failedSections.Count == 0 && done > 0 && (skipped > 0 || pending > 0))
                ok += $" (пропущено/не выполнено шагов: {skipped + pending} — их узлы не подтверждены)";
            // The early return means the suspect-part wording below is built only when at least
            // one section failed.
            return ok;
        }

        // Section names must match the Section strings in Steps exactly. A name that no arm
        // matches falls through to the default and is shown as the bare section name. Distinct
        // keeps first occurrences in Steps order, so suggestions run rectifier, inverter, brake,
        // bus, sensor, insulation whatever order the marks were made in. The sequence is lazy and
        // is evaluated once, by string.Join.
        var suggestions = failedSections.Select(s => s switch
        {
            "Выпрямитель" => "модуль выпрямителя (перед заменой проверьте также предохранители сети)",
            "Инвертор" => "IGBT-модуль инвертора (фазу укажет клемма с неверным показанием; после замены проверьте затворные цепи)",
            "Тормозной ключ" => "тормозной IGBT (проверьте также сам тормозной резистор)",
            "Шина DC" => "конденсаторы шины DC (если выпрямитель/инвертор/тормозной ключ исправны)",
            "Датчик температуры" => "датчик температуры радиатора или его шлейф",
            "Изоляция двигателя" => "изоляция двигателя/кабеля (мегомметр < 500 МОм) — устранить до включения привода",
            _ => s
        });
        // Suggestions are joined with "; " and closed with a period. For example, Fail on rect.1
        // and inv.3 yields the rectifier-module suggestion, then the IGBT-module suggestion.
        // Unmeasured steps are then reported as pending plus skipped. The closing warning against
        // applying power is always included in this branch.
        return "ПОДОЗРЕНИЕ: " + string.Join("; ", suggestions) + "." +
               (pending + skipped > 0 ? $" Не выполнено/пропущено шагов: {pending + skipped}." : "") +
               " Не подавайте питание до устранения: внутреннее КЗ при включении повреждает исправные узлы.";
    }

    /// <summary>
    /// Полный набор пунктов. Каждый: id, узел, секция (для вердикта),
    /// метод замера, ожидаемое значение, расшифровка отказа.
    /// Ориентиры сопротивлений диодного моста / IGBT — «бесконечность»
    /// и диодные 0.3–0.5 (Danfoss VLT C2/C5); у тиристорного
    /// выпрямителя прямое направление тоже блокирует (OL).
    /// </summary>
    public static IReadOnlyList<DiagStep> Steps { get; } = new DiagStep[]
    {
        new(
            Id: "rect.1",
            Section: "Выпрямитель",
            Title: "DC+ против фаз (обратное)",
            Method: "Красный щуп (+) на шину DC+, чёрный (−) поочерёдно на L1, L2, L3.",
            Expect: "Бесконечность (OL) по всем трём фазам; медленный рост — норма (заряд конденсаторов).",
            OnFail: "Короткое замыкание — пробит верхний диод/тиристор выпрямителя: заменить модуль выпрямителя."),
        new(
            Id: "rect.2",
            Section: "Выпрямитель",
            Title: "DC+ против фаз (прямое)",
            Method: "Чёрный щуп (−) на DC+, красный (+) поочерёдно на L1, L2, L3.",
            Expect: "Диодное падение 0.3–0.5 (диодный мост) или бесконечность (тиристорный мост) — одинаково по всем фазам.",
            OnFail: "Короткое замыкание — пробит модуль; обрыв у диодного моста — оборван диод: заменить модуль."),
        new(
            Id: "rect.3",
            Section: "Выпрямитель",
            Title: "DC− против фаз (прямое)",
            Method: "Красный щуп (+) на шину DC−, чёрный (−) поочерёдно на L1, L2, L3.",
            Expect: "Диодное падение 0.3–0.5 по всем трём фазам.",
            OnFail: "Короткое замыкание — пробит нижний диод; обрыв — оборван: заменить модуль выпрямителя."),
        new(
            Id: "rect.4",
            Section: "Выпрямитель",
            Title: "DC− против фаз (обратное)",
            Method: "Чёрный щуп (−) на DC−, красный (+) поочерёдно на L1, L2, L3.",
            Expect: "Бесконечность (OL) по всем трём фазам.",
            OnFail: "Короткое замыкание — пробит модуль выпрямителя: заменить."),
        new(
            Id: "inv.1",
            Section: "Инвертор",
            Title: "DC+ против выхода (обратное)",
            Method: "КАБЕЛЬ ДВИГАТЕЛЯ ОТКЛЮЧЁН (иначе КЗ одной фазы видно во всех). Красный (+) на DC+, чёрный (−) поочерёдно на U, V, W.",
            Expect: "Бесконечность (OL) по всем трём выходам.",
            OnFail: "Короткое замыкание — пробит верхний IGBT соответствующей фазы: заменить IGBT-модуль."),
        new(
            Id: "inv.2",
            Section: "Инвертор",
            Title: "DC+ против выхода (прямое)",
            Method: "Чёрный (−) на DC+, красный (+) поочерёдно на U, V, W.",
            Expect: "Диодное падение 0.3–0.5 по всем трём выходам (обратные диоды IGBT).",
            OnFail: "КЗ или обрыв — неисправен IGBT-модуль фазы: заменить."),
        new(
            Id: "inv.3",
            Section: "Инвертор",
            Title: "DC− против выхода (прямое)",
            Method: "Красный (+) на DC−, чёрный (−) поочерёдно на U, V, W.",
            Expect: "Диодное падение 0.3–0.5 по всем трём выходам.",
            OnFail: "КЗ или обрыв — неисправен нижний IGBT фазы: заменить модуль."),
        new(
            Id: "inv.4",
            Section: "Инвертор",
            Title: "DC− против выхода (обратное)",
            Method: "Чёрный (−) на DC−, красный (+) поочерёдно на U, V, W.",
            Expect: "Бесконечность (OL) по всем трём выходам.",
            OnFail: "Короткое замыкание — пробит нижний IGBT: заменить модуль."),
        new(
            Id: "brk.1",
            Section: "Тормозной ключ",
            Title: "Клемма PB против DC− (обратное)",
            Method: "Если есть клеммы тормозного резистора: красный (+) на PB (R+), чёрный (−) на DC−.",
            Expect: "Бесконечность (OL); медленный рост — норма.",
            OnFail: "Короткое замыкание — пробит тормозной IGBT: заменить (резистор при этом греется постоянно!)."),
        new(
            Id: "brk.2",
            Section: "Тормозной ключ",
            Title: "Клемма PB против DC− (прямое)",
            Method: "Чёрный (−) на PB (R+), красный (+) на DC−.",
            Expect: "Диодное падение 0.3–0.5.",
            OnFail: "КЗ или обрыв — неисправен тормозной ключ: заменить."),
        new(
            Id: "bus.1",
            Section: "Шина DC",
            Title: "Конденсаторы шины",
            Method: "Красный (+) на DC+, чёрный (−) на DC−; затем поменять щупы местами.",
            Expect: "Сначала малое сопротивление с ростом к бесконечности (заряд конденсаторов прибором); при смене щупов — разряд и рост к диодному падению.",
            OnFail: "Устойчивое КЗ — сначала перепроверьте выпрямитель/инвертор/тормозной ключ (всё на одной шине); если они исправны — неисправны конденсаторы шины."),
        new(
            Id: "ntc.1",
            Section: "Датчик температуры",
            Title: "Сопротивление NTC",
            Method: "Омметром измерить датчик температуры радиатора (разъём по сервисной схеме привода).",
            Expect: "Единицы–десятки кОм, падает при нагреве (ориентир Danfoss: ~5 кОм при 25 °C, ~1.5 кОм при 60 °C).",
            OnFail: "Обрыв или КЗ — неисправен датчик/шлейф: ложные аварии перегрева или отсутствие защиты."),
        new(
            Id: "iso.1",
            Section: "Изоляция двигателя",
            Title: "Мегомметр 500 В",
            Method: "ОТКЛЮЧИТЬ кабель от привода! Мегомметром 500 В измерить сопротивление обмоток двигателя с кабелем на корпус (землю).",
            Expect: "Не менее 500 МОм (сухие исправные цепи — практически бесконечность). Обычный омметр пробой НЕ выявляет.",
            OnFail: "Менее 500 МОм — пробой изоляции двигателя или кабеля: причина аварий «замыкание на землю»."),
    };
}
