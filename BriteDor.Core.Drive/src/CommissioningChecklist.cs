#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteDor.Core.Drive
{
    /// <summary>
    /// One commissioning run: its item list, per-item progress keyed by item id, and the creation
    /// and completion times kept as invariant-culture strings.
    /// </summary>
    public sealed class CommissioningChecklist
    {
        // On-disk signature; Load() accepts only this value.
        public string Signature { get; set; } = CurrentSignature;
        public string ObjectName { get; set; } = "";
        public string DriveInfo { get; set; } = "";
        public string Engineer { get; set; } = "";     // who filled and closed the checklist
        public string CreatedAtIso { get; set; } = "";
        /// <summary>
        /// Empty while the run is not complete; CompletedAt then reads as null.
        /// </summary>
        public string CompletedAtIso { get; set; } = ""; // set by UpdateCompletion()
        /// <summary>
        /// The item list is saved with the run, so a loaded checklist keeps the items it was
        /// created with even if StandardItems changes later.
        /// </summary>
        public List<ChecklistItem> Items { get; set; } = new();
        /// <summary>
        /// Keyed by item Id; entries whose id is not in Items are saved and loaded but ignored by
        /// the counts, and items with no entry read as NotChecked.
        /// </summary>
        public Dictionary<string, ChecklistEntry> Progress { get; set; } = new();

        /// <summary>
        /// A public parameterless constructor lets System.Text.Json create the object before
        /// filling the settable properties.
        /// </summary>
        public CommissioningChecklist() { }

        // ---- persistence (UI-independent) ----

        static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>Current file signature.</summary>
        public const string CurrentSignature = "VCHK1";
        /// <summary>
        /// Second precision with no offset; both writers and ParseIso must use this same format, or
        /// stored times read back as null.
        /// </summary>
        const string IsoFormat = "yyyy-MM-dd'T'HH:mm:ss";
        /// <summary>
        /// Hyphens replace colons here because colons are not allowed in Windows file names; a
        /// stamp at 14:05:09 yields "..._14-05-09" in the file name.
        /// </summary>
        const string StampFormat = "yyyy-MM-dd_HH-mm-ss";

        // Each completed checklist is its own time-stamped file
        // "checklist_<yyyy-MM-dd_HH-mm-ss>.json", stored in the folder "checklists".
        public const string FilePrefix = "checklist_";
        /// <summary>
        /// FileNameFor joins prefix, stamp and this extension, so a run stamped at 14:05:09 is
        /// saved as "checklist_..._14-05-09.json".
        /// </summary>
        public const string FileExtension = ".json";
        public const string DefaultFolderName = "checklists";

        // Parsed views of the ISO timestamps (nullable = no run / unparseable).
        [JsonIgnore]
        public DateTime? CreatedAt => ParseIso(CreatedAtIso);
        [JsonIgnore]
        public DateTime? CompletedAt => ParseIso(CompletedAtIso);

        // ---- progress (UI-independent) ----

        /// <summary>Work state of an item by id; NotChecked when there is no record.</summary>
        public ChecklistState StateOf(string id) =>
            Progress.TryGetValue(id, out var e) ? e.State : ChecklistState.NotChecked;

        /// <summary>Comment of an item by id; "" when there is no record.</summary>
        public string CommentOf(string id) =>
            Progress.TryGetValue(id, out var e) ? e.Comment : "";

        /// <summary>Work state + comment of an item by id.</summary>
        public (ChecklistState State, string Comment) Get(string id) => (StateOf(id), CommentOf(id));

        /// <summary>Set the state of an item (creates the record if missing).</summary>
        public void SetState(string id, ChecklistState state) => Entry(id).State = state;

        /// <summary>Set the comment of an item (creates the record if missing).</summary>
        public void SetComment(string id, string comment) => Entry(id).Comment = comment ?? "";

        /// <summary>
        /// Returns the stored record itself, so the setters change Progress in place.
        /// </summary>
        ChecklistEntry Entry(string id)
        {
            // Records are created lazily on the first write, so reading an unknown id through
            // StateOf or CommentOf never adds an entry to Progress.
            if (!Progress.TryGetValue(id, out var e)) Progress[id] = e = new ChecklistEntry();
            return e;
        }

        // ---- state helpers (derived from the data above) ----

        /// <summary>Total number of items in the run.</summary>
        [JsonIgnore]
        public int TotalCount => Items.Count;

        /// <summary>Items whose state is anything other than NotChecked.</summary>
        [JsonIgnore]
        public int ClosedCount => Items.Count(i => StateOf(i.Id) != ChecklistState.NotChecked);

        /// <summary>Completion percentage of the run (0..100).</summary>
        [JsonIgnore]
        public double PercentDone => Items.Count == 0 ? 0 : ClosedCount * 100.0 / Items.Count;

        /// <summary>Required items (Required == true) that are still not checked.</summary>
        public List<ChecklistItem> OpenRequired() =>
            Items.Where(i => i.Required && StateOf(i.Id) == ChecklistState.NotChecked).ToList();

        /// <summary>True when the run is closed in full: there is at least one item and none is left unchecked.</summary>
        [JsonIgnore]
        public bool IsComplete => Items.Count > 0 && ClosedCount == Items.Count;

        /// <summary>Fill CompletedAtIso when the run is closed (set-once: not overwritten on repeated calls);
        /// reset it if the run was reopened (some item became NotChecked again).</summary>
        public void UpdateCompletion(DateTime now)
        {
            // Completion means every item in Items has a state other than NotChecked, so Skipped
            // or failed states count as closed too; an empty Items list never counts as complete.
            if (IsComplete)
            {
                // The first completion time is kept, so calling this again after later edits that
                // leave the run closed does not move CompletedAtIso forward.
                if (CompletedAtIso.Length == 0)
                    CompletedAtIso = now.ToString(IsoFormat, CultureInfo.InvariantCulture);
            }
            else
            {
                // Reopening any item clears the time, and closing the run again records a new one
                // from the next call's now.
                CompletedAtIso = "";
            }
        }

        /// <summary>Generated file name for a completed checklist: "checklist_<yyyy-MM-dd_HH-mm-ss>.json".</summary>
        public static string FileNameFor(DateTime stamp) =>
            FilePrefix + stamp.ToString(StampFormat, CultureInfo.InvariantCulture) + FileExtension;

        /// <summary>
        /// Overwrites an existing file at path; the enum converter writes states as names, so Load
        /// needs the same options to read them back.
        /// </summary>
        public void Save(string path) =>
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));

        /// <summary>
        /// Reads and validates a checklist. Throws InvalidOperationException on an empty file
        /// or a signature other than the current one.
        /// </summary>
        public static CommissioningChecklist Load(string path)
        {
            // Deserialize returns null when the file holds the JSON literal null; malformed JSON
            // throws JsonException from the serializer instead of this message.
            var cl = JsonSerializer.Deserialize<CommissioningChecklist>(File.ReadAllText(path), JsonOpts)
                     ?? throw new InvalidOperationException("Пустой/нечитаемый файл чек-листа");
            // The check is exact and case-sensitive, so a file written under any other signature
            // string is rejected rather than read with a guessed layout.
            if (cl.Signature != CurrentSignature)
                throw new InvalidOperationException("Неверный формат файла чек-листа");
            // Items and Progress are returned as read; no cross-check between them is done here.
            return cl;
        }

        /// <summary>
        /// A null, empty or differently formatted string gives false, which maps to null; the
        /// parsed value has DateTimeKind.Unspecified because the format carries no offset.
        /// </summary>
        static DateTime? ParseIso(string? s) =>
            DateTime.TryParseExact(s, IsoFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        // ---- reference data ----

        /// <summary>Factory for a new run: the standard set, with no progress (everything NotChecked).</summary>
        public static CommissioningChecklist CreateStandard(DateTime createdAt) => new()
        {
            CreatedAtIso = createdAt.ToString(IsoFormat, CultureInfo.InvariantCulture),
            Items = StandardItems.ToList()
        };

        /// <summary>
        /// Standard checklist for commissioning a frequency drive
        /// (preparation -> mounting -> control wiring -> parameters -> checks -> under load -> handover).
        /// </summary>
        public static readonly IReadOnlyList<ChecklistItem> StandardItems = new[]
        {
            // ---- Preparation ----
            new ChecklistItem("prep.docs", "Подготовка", "Документация изучена (руководство привода, схема подключения)", false),
            new ChecklistItem("prep.match", "Подготовка", "Привод соответствует двигателю по мощности и номинальному току", true),
            new ChecklistItem("prep.supply", "Подготовка", "Питающая сеть соответствует паспорту привода (напряжение, фазы)", true),
            new ChecklistItem("prep.ground", "Подготовка", "Защитное заземление привода и двигателя выполнено и проверено", true),
            new ChecklistItem("prep.safety", "Подготовка", "СИЗ применены, механизм заблокирован от непреднамеренного пуска", true),

            // ---- Mounting ----
            new ChecklistItem("mount.cable", "Монтаж", "Кабель двигателя экранирован, экран заземлён с двух сторон", false),
            new ChecklistItem("mount.power", "Монтаж", "Силовые клеммы протянуты с моментом по руководству", true),
            new ChecklistItem("mount.fuse", "Монтаж", "Защитные аппараты (автомат/предохранители) соответствуют току привода", true),
            new ChecklistItem("mount.vent", "Монтаж", "Вентиляция шкафа обеспечена (фильтры чистые, вентиляторы исправны)", false),
            new ChecklistItem("mount.clear", "Монтаж", "Зазоры охлаждения вокруг привода соблюдены", false),
            new ChecklistItem("mount.nocap", "Монтаж", "Между приводом и двигателем НЕТ конденсаторов компенсации реактивной мощности", true),
            new ChecklistItem("mount.len", "Монтаж", "Длина моторного кабеля в пределах по руководству (экранированный/неэкранированный)", false),
            new ChecklistItem("mount.scheme", "Монтаж", "Двигатель Y/Δ (двухскоростной, с фазным ротором) подключён постоянно на одну схему", true),
            new ChecklistItem("mount.cont", "Монтаж", "Контактор/рубильник в моторной цепи не размыкается на ходу (согласован с приводом)", false),

            // ---- Control wiring ----
            new ChecklistItem("ctrl.di", "Электрика управления", "Клеммы DI/DO подключены по схеме проекта", false),
            new ChecklistItem("ctrl.ai", "Электрика управления", "Аналоговые цепи AI/AO подключены, экраны заземлены с одной стороны", false),
            new ChecklistItem("ctrl.rs485", "Электрика управления", "Терминатор RS-485 установлен на последнем устройстве шины", false),
            new ChecklistItem("ctrl.estop", "Электрика управления", "Цепь аварийного останова заведена и проверена на обрыв", true),
            new ChecklistItem("ctrl.therm", "Электрика управления", "Термистор/термореле двигателя заведены в привод (защита по перегреву)", false),

            // ---- Parameters ----
            new ChecklistItem("par.motor", "Параметры", "Паспортные данные двигателя введены (ток, напряжение, частота, обороты)", true),
            new ChecklistItem("par.limits", "Параметры", "Пределы частоты и токоограничение заданы под механизм", true),
            new ChecklistItem("par.ramp", "Параметры", "Время разгона и замедления подобраны (без аварий по току/шине DC)", false),
            new ChecklistItem("par.src", "Параметры", "Источники задания и команд управления назначены и проверены", false),
            new ChecklistItem("par.prot", "Параметры", "Защиты двигателя включены (перегрузка, перегрев, обрыв фазы)", true),

            // ---- Checks ----
            new ChecklistItem("chk.dir", "Проверки", "Направление вращения соответствует механизму", true),
            new ChecklistItem("chk.tune", "Проверки", "Автонастройка двигателя выполнена успешно", false),
            new ChecklistItem("chk.sto", "Проверки", "Функция STO проверена (снятие сигнала — останов выбегом)", true),
            new ChecklistItem("chk.estop", "Проверки", "Аварийный останов проверен с кнопки/пульта", true),
            new ChecklistItem("chk.jog", "Проверки", "Толчковый режим (JOG) проверен на малой скорости", false),

            // ---- Under load ----
            new ChecklistItem("load.cur", "Под нагрузкой", "Ток двигателя под нагрузкой не выше номинального", true),
            new ChecklistItem("load.temp", "Под нагрузкой", "Нагрев двигателя и привода в норме после прогона", true),
            new ChecklistItem("load.vib", "Под нагрузкой", "Вибраций и посторонних шумов на рабочих скоростях нет", false),
            new ChecklistItem("load.res", "Под нагрузкой", "Точки резонанса найдены и исключены частотными окнами", false),
            new ChecklistItem("load.steady", "Под нагрузкой", "Работа в рабочей точке устойчива (без колебаний тока/скорости)", false),

            // ---- Handover ----
            new ChecklistItem("done.backup", "Сдача", "Бэкап параметров снят и сохранён", false),
            new ChecklistItem("done.report", "Сдача", "Протокол ввода в эксплуатацию сформирован", false),
            new ChecklistItem("done.train", "Сдача", "Персонал проинструктирован по управлению и действиям при аварии", true),
            new ChecklistItem("done.docs", "Сдача", "Изменённые уставки и схемные решения переданы заказчику документально", false),
        };
    }
}
