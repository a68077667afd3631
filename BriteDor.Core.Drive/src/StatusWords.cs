namespace BriteDor.Core.Drive;

/// <summary>
/// Nortavel drive status words (r6.00-r6.07) — per-word bit labels, taken from the
/// NORTAVEL manual &quot;Description of Drive Status Words&quot;. Bits are LSB(0)..MSB(15)
/// as the drive counts them. Empty label = bit reserved / no aggregation stated in that word.
/// register 5.xx Control bits are a SEPARATE, different table — not modeled here.
/// </summary>
public static class StatusWords
{
    // 16 LSB-first labels per word. "" = reserved/unspecified bit.
    private static readonly Dictionary<string, string[]> Map = new()
    {
        ["6.00"] = // Aggregated Device Status Word 1
        [
            "Готов","Авария","Предупреждение","Ограничение",
            "Работа","Запрос реверса","Запрос пуска","Запрос стопа",
            "Толчок активен","Внутр. стоп","Внеш. разрешение","Толчок 2",
            "Шина DC заряжена","Реле заряда замкнуто","Внешн. управление 2","Дистанц. управление",
        ],
        ["6.01"] = // Aggregated Device Status Word 2
        [
            "Логгер готов","OFF1 (торможение)","OFF2 (выбег)","OFF3 (авар. торможение)",
            "Тормоз двигателя","Рампа: вход = 0","Рампа: выход = 0","Рампа: удержание",
            "Модуляция (ШИМ)","Modbus активен","CANopen активен","Profibus-DP активен",
            "Вентилятор включён","Блокировка пуска","Запрос автонастройки (ID run)","Осн. питание есть",
        ],
        ["6.02"] = // Aggregated Device Status Word 3
        [
            "Сеть AC активна","Источник DC активен","Запрет пуска","Огранич. задания скорости",
            "Огранич. задания момента","Дистанц.->местное","Нулевая частота","Огранич. тока Imax",
            "Огранич. напряжения U","Потеря синхронизма (PMSM)","Подъём потока","Набор потока",
            "Мех. тормоз открыт","Тормоз отпущен","Проверка тормоза","Крановый режим",
        ],
        ["6.03"] = // Aggregated Device Status Word 4
        [
            "Нулевая скорость","Реверс (обратное вращение)","Разгон","Торможение","На задании",
            "Скалярное U/f","Рекуперация","Разомкнутый вектор","Управление положением","Асинхронный двигатель",
            "Синхронный PMSM","Синхр. реактивный SynRM","Автонастройка (ID run)","Ограничение момента",
            "Ограничение скорости","Предвозбуждение",
        ],
        ["6.05"] = // Profile Status Word
        [
            "Стоп","Пуск","OFF2 (выбег)","OFF3 (авар. торможение)",
            "Запрос местного управления","Останов по рампе","Останов выбегом","Разрешение работы",
            "Сброс аварии","Толчок 1","Толчок 2","Запрос дистанц. управления",
            "Вход рампы = 0","Удержание рампы","Выход рампы = 0","Выбор внешн. управления 2",
        ],
        ["6.06"] = // Aggregated Position Control Status Word
        [
            "Авария DOS","Авария LOT","Авария LOS",
            "","","","","","","","","","","","",
            "",
        ],
        ["6.07"] = // Aggregated Synchronization Status Word
        [
            "Положение синхронизировано","Позиционирование завершено","Опорный сигнал готов","Загружено",
            "","","","","","","","","","","","",
        ],
    };

    /// <summary>
    /// Keys are the word codes written exactly as in the map, e.g. "6.00"; no trimming or number
    /// parsing is done, so "6.0" or " 6.00" is unknown. Word 6.04 has no entry.
    /// </summary>
    public static bool Has(string code)
    {
        return Map.ContainsKey(code);
    }

    /// <summary>
    /// Number of words that have a label table, currently seven.
    /// </summary>
    public static int Count => Map.Count;

    /// <summary>Named bits of a word with their state (value 1 = set). Empty list if the word is unknown.</summary>
    public static IReadOnlyList<(int bit, string label, bool set)> Decode(string code, ushort raw)
    {
        // Unknown codes give an empty list, never null or an exception, so callers can show
        // "nothing" without special casing.
        var result = new List<(int, string, bool)>();
        if (!Map.TryGetValue(code, out var labels)) return result;
        // Each table must hold exactly 16 labels; a shorter array would throw
        // IndexOutOfRangeException here.
        for (var bit = 0; bit < 16; bit++)
        {
            // Reserved bits are left out even when set, so the result can hold fewer than 16
            // entries and a set reserved bit is never reported.
            if (labels[bit].Length == 0) continue; // reserved bit
            // Bit 0 is the least significant bit, e.g. raw 0x0011 sets bits 0 and 4, giving
            // "Готов" and "Работа" as set in word 6.00.
            result.Add((bit, labels[bit], (raw & (1 << bit)) != 0));
        }
        return result;
    }
}
