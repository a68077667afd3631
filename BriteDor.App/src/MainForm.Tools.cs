/*
 * Builds the tools tab as a set of inner pages. On each page, a button passes the values of
 * numeric fields to a calculator and prints the formatted result into a memo. The local Section
 * helper creates and registers each page, N creates number inputs, and V reads them as double.
 * Calc and Try turn an ArgumentException into an "Ошибка ввода" line built from the first line of
 * its message, so bad input shows as text. The last braking result is kept in _braking so the
 * resistor check can reuse it.
 */
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладка «Инструменты»: торможение и резистор, кабель, энергосбережение, подбор преобразователя,
/// калькуляторы наладчика и пусковые моменты. Ошибка ввода показывается текстом, не исключением.</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Holds the last successful braking result. The resistor check clears it and recomputes before
    /// use.
    /// </summary>
    private BrakingResult? _braking;

    private void BuildToolsTab()
    {
        var inner = new TabControl { Dock = DockStyle.Fill };
        Page("Инструменты").Controls.Add(inner);
        // Creates a padded page, stacks the given controls on it and adds it to the inner tab
        // control, so pages appear in call order.
        TabPage Section(string title, params Control[] items)
        {
            var page = new TabPage(title) { Padding = new Padding(6) };
            Ui.Stack(page, items);
            inner.TabPages.Add(page);
            return page;
        }
        // Every numeric field accepts -1,000,000 to 1,000,000, so real range checks are left to
        // the calculators.
        static NumericUpDown N(decimal value, int decimals = 0) => Ui.Number(-1_000_000, 1_000_000, value, decimals);
        double V(NumericUpDown n) => (double)Ui.ValueOf(n);

        // ── Торможение и резистор ──
        var kw = N(5.5m, 2); var j = N(0.5m, 3); var gd2 = N(0, 3); var n1 = N(1500); var n2 = N(0); var tDec = N(2, 1);
        var bus = N(760); var duty = N(10, 1); var self = N(0.2m, 2); var load = N(0, 1);
        var rOhm = N(100); var rCont = N(1000); var rPulse = N(5000);
        var brakeOut = Ui.Memo();
        var checkOut = Ui.Label("");
        checkOut.MaximumSize = new Size(1200, 0);
        void Brake() => Calc(brakeOut, () =>
        {
            // A positive GD² takes priority over J and is converted by GD2ToInertia. A GD² of zero
            // or less falls back to the J field.
            double inertia = V(gd2) > 0 ? BrakingCalc.GD2ToInertia(V(gd2)) : V(j);
            // If Compute throws an ArgumentException, _braking keeps whatever it held before and
            // Calc shows the error text.
            _braking = BrakingCalc.Compute(V(kw), inertia, V(n1), V(n2), V(tDec), V(bus), V(duty), V(self), V(load));
            return string.Join(Environment.NewLine, new[]
            {
                $"Энергия торможения: {_braking.EnergyJ / 1000:0.##} кДж; мощность: {_braking.BrakePowerW / 1000:0.##} кВт",
                _braking.NeedResistor ? $"Нужен резистор: {_braking.ResistorOhm:0} Ом, не менее {_braking.ResistorPowerW:0} Вт"
                                      : "Резистор не нужен.",
                $"Время без резистора: {_braking.MinSafeDecelTime:0.#} с", "",
            }.Concat(_braking.Advice));
        });
        Section("Торможение и резистор",
            Ui.Row(Ui.Field("Двигатель, кВт:", kw), Ui.Field("J, кг·м²:", j), Ui.Field("или GD², кг·м²:", gd2),
                Ui.Field("n1, об/мин:", n1), Ui.Field("n2, об/мин:", n2), Ui.Field("Замедление, с:", tDec)),
            Ui.Row(Ui.Field("Порог шины DC, В:", bus), Ui.Field("ПВ, %:", duty), Ui.Field("Доля рассеяния ПЧ:", self),
                Ui.Field("Момент нагрузки, Н·м:", load), Ui.Button("Рассчитать", Brake)),
            Ui.Row(Ui.Label("Проверка резистора:"), Ui.Field("R, Ом:", rOhm), Ui.Field("Длительная, Вт:", rCont),
                Ui.Field("Импульс 10 с, Вт:", rPulse), Ui.Button("Проверить резистор", () =>
                {
                    // Clearing first lets the check tell whether Brake succeeded. If Compute
                    // throws, _braking stays null and the label asks to fix the braking data.
                    _braking = null;
                    Brake();
                    // The check uses the braking power from the fresh result plus the current
                    // deceleration time and bus voltage. Its own ArgumentException becomes text
                    // via Try.
                    checkOut.Text = _braking is { } b ? Try(() => BrakingCalc.CheckResistor(V(rOhm), V(rCont), V(rPulse),
                        b.BrakePowerW, V(tDec), V(bus)).Message) : "Сначала исправьте данные торможения.";
                })),
            Ui.Row(checkOut), brakeOut);

        // ── Кабель ──
        var cKw = N(5.5m, 2); var cA = N(0, 1); var cU = N(380); var cCos = N(0.85m, 2); var cEff = N(0.9m, 2);
        var cLen = N(50); var cDrop = N(5, 1); var cMargin = N(1.25m, 2);
        var cableOut = Ui.Memo();
        Section("Кабель",
            Ui.Row(Ui.Field("Мощность, кВт:", cKw), Ui.Field("или ток, А:", cA), Ui.Field("Напряжение, В:", cU),
                Ui.Field("cosφ:", cCos), Ui.Field("КПД:", cEff)),
            Ui.Row(Ui.Field("Длина, м:", cLen), Ui.Field("Допустимое падение, %:", cDrop), Ui.Field("Запас защиты:", cMargin),
                Ui.Button("Рассчитать", () => Calc(cableOut, () =>
                {
                    // Both the power and the alternative current field (zero by default) are
                    // passed, and CableCalc decides which one applies.
                    var r = CableCalc.Compute(V(cKw), V(cA), V(cU), V(cCos), V(cEff), V(cLen), V(cDrop), V(cMargin));
                    return string.Join(Environment.NewLine, new[]
                    {
                        $"Ток двигателя: {r.MotorCurrentA:0.#} А; защита: {r.BreakerRatingA:0} А",
                        $"Сечение медного кабеля: {r.CableSectionMm2:0.#} мм² (допустимый ток {r.CableAmpacityA:0} А)",
                        $"Падение напряжения: {r.VoltageDropV:0.#} В ({r.VoltageDropPercent:0.##} %) — {(r.VoltageDropOk ? "в норме" : "ВЫШЕ допустимого")}", "",
                    }.Concat(r.Advice));
                }))),
            cableOut);

        // ── Энергосбережение ──
        var eKw = N(15, 1); var eHours = N(4000); var eTariff = N(6, 2); var eCost = N(0); var eCo2 = N((decimal)EnergyCalc.DefaultCo2PerKwh, 3);
        // The combo holds the EnergyProfile objects themselves. The compute step casts
        // SelectedItem back and passes its Points.
        var eProfile = Ui.Combo(EnergyCalc.Presets.Cast<object>().ToArray());
        eProfile.Width = 200;
        var energyOut = Ui.Memo();
        Section("Энергосбережение",
            Ui.Row(Ui.Field("Двигатель, кВт:", eKw), Ui.Field("Профиль нагрузки:", eProfile), Ui.Field("Часов в год:", eHours)),
            Ui.Row(Ui.Field("Тариф, руб/кВт·ч:", eTariff), Ui.Field("Цена ЧРП, руб:", eCost), Ui.Field("CO₂, т/МВт·ч:", eCo2),
                Ui.Button("Рассчитать", () => Calc(energyOut, () => EnergyCalc.Compute(V(eKw),
                    ((EnergyProfile)eProfile.SelectedItem!).Points, V(eHours), V(eTariff), V(eCost), V(eCo2)).Summary))),
            energyOut);

        // ── Подбор преобразователя ──
        var catalog = DriveSelector.LoadCatalog();
        var sKw = N(5.5m, 2); var sA = N(0, 1); var sU = N(380); var sCos = N(0.8m, 2); var sEff = N(0.9m, 2);
        var sTorque = N(150); var sLen = N(30);
        var sBrake = new CheckBox { Text = "частое торможение", AutoSize = true, Margin = new Padding(0, 8, 8, 4) };
        var selectOut = Ui.Memo();
        Section("Подбор преобразователя",
            Ui.Row(Ui.Field("Двигатель, кВт:", sKw), Ui.Field("или ток, А:", sA), Ui.Field("Сеть, В:", sU),
                Ui.Field("cosφ:", sCos), Ui.Field("КПД:", sEff)),
            Ui.Row(Ui.Field("Пусковой момент, %:", sTorque), Ui.Field("Кабель, м:", sLen), sBrake,
                Ui.Button("Рассчитать", () => Calc(selectOut, () =>
                {
                    // The starting torque is cast to int, which drops any fraction, e.g. 150.7
                    // becomes 150.
                    var r = DriveSelector.Select(new SelectionRequest(V(sKw), V(sA), V(sU), (int)V(sTorque), V(sLen), sBrake.Checked,
                        V(sCos), V(sEff)), catalog);
                    return string.Join(Environment.NewLine, new[]
                    {
                        r.SelectedModel is { } m ? $"Модель: {m}{(r.Raised ? " — типоразмер поднят по пусковому моменту" : "")}" : "Подходящей модели в каталоге нет.",
                        $"Ток двигателя: {r.MotorCurrent:0.#} А; требуемый ток ПЧ: {r.RequiredCurrent:0.#} А; запас: {r.OverSizePercent:0} %",
                    }.Concat(r.Recommendations.Select(x => "• " + x)).Concat(r.Warnings.Select(x => "⚠ " + x)));
                }))),
            selectOut);

        // ── Калькуляторы наладчика ──
        var pRpm = N(1450); var pHz = N(50, 1); var xRpm = N(1000); var xHz = N(25, 1); var xPct = N(50, 1); var xMax = N(50, 1);
        var ua = N(400); var ub = N(390); var uc = N(410); var mains = N(380);
        var calcOut = Ui.Memo();
        Section("Калькуляторы наладчика",
            Ui.Row(Ui.Label("Шильдик:"), Ui.Field("об/мин:", pRpm), Ui.Field("Гц:", pHz),
                Ui.Label("Перевод:"), Ui.Field("об/мин:", xRpm), Ui.Field("Гц:", xHz), Ui.Field("%:", xPct), Ui.Field("макс. Гц:", xMax)),
            Ui.Row(Ui.Label("Фазы:"), Ui.Field("A:", ua), Ui.Field("B:", ub), Ui.Field("C:", uc), Ui.Field("Сеть, В:", mains),
                Ui.Button("Рассчитать", () =>
                {
                    // The pole count derived from the nameplate feeds SyncRpm and every rpm↔Hz
                    // conversion below, so a wrong nameplate shifts all of them.
                    int poles = DriveCalc.PolesFromNameplate(V(pRpm), V(pHz));
                    double sync = DriveCalc.SyncRpm(V(pHz), poles);
                    // Only the imbalance and DC-bus lines go through Try. An input error there
                    // replaces just that line, and the other lines still print.
                    calcOut.Text = string.Join(Environment.NewLine,
                        $"Полюсов: {poles}; синхронная скорость: {sync:0} об/мин; скольжение: {DriveCalc.SlipPercent(sync, V(pRpm)):0.##} %",
                        $"{V(xRpm):0} об/мин = {DriveCalc.RpmToHz(V(xRpm), poles):0.##} Гц; {V(xHz):0.##} Гц = {DriveCalc.HzToRpm(V(xHz), poles):0} об/мин",
                        $"{V(xPct):0.#} % = {DriveCalc.PercentToHz(V(xPct), V(xMax)):0.##} Гц; {V(xHz):0.##} Гц = {DriveCalc.HzToPercent(V(xHz), V(xMax)):0.#} %",
                        Try(() => $"Небаланс фаз: {DriveCalc.PhaseImbalancePercent(V(ua), V(ub), V(uc)):0.##} % (норма ≤ 3 %)"),
                        Try(() =>
                        {
                            var (min, max) = DriveCalc.ExpectedDcBusRange(V(mains));
                            return $"Шина DC при сети {V(mains):0} В: {min:0}…{max:0} В";
                        }));
                })),
            calcOut);

        // ── Пусковые моменты ──
        var torques = Ui.Grid("Группа", "Механизм", "Макс. момент 20.06, %");
        // Each group name is shown only on its first row. This relies on StartingTorques listing
        // each group's mechanisms together.
        string prev = "";
        Fill(torques, ApplicationWizard.StartingTorques.Select(t =>
        {
            var group = t.Group == prev ? "" : t.Group;
            prev = t.Group;
            return new object[] { group, t.Mechanism, t.Percent };
        }));
        Section("Пусковые моменты", Ui.Row(Ui.Label("Типовые пусковые моменты по механизмам → параметр 20.06.", muted: true)), torques);
    }

    /// <summary>Расчёт с выводом; ошибка ввода (ArgumentException) — её текстом.</summary>
    private static void Calc(TextBox output, Func<string> compute) => output.Text = Try(compute);

    /// <summary>
    /// Only ArgumentException is caught. The message is cut at the first CR or LF, so "a\r\nb"
    /// shows as "a".
    /// </summary>
    private static string Try(Func<string> compute)
    {
        try { return compute(); }
        catch (ArgumentException ex) { return "Ошибка ввода: " + ex.Message.Split('\r', '\n')[0]; }
    }
}
