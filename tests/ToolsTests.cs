/*
 * Runs the Tools tab calculators on fixed inputs: braking, cable, energy, drive selection and
 * nameplate formulas. Each test pairs a typical case with a contrasting one, and at least one
 * input the calculator refuses with ArgumentException.
 */
using BriteDor.Core.Drive;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Калькуляторы вкладки «Инструменты» с каталогом, который загружает программа: два случая и одна ошибка ввода.</summary>
public class ToolsTests
{
    [Fact]
    public void BrakingNeedsAResistorOnlyForAShortRampAndChecksTheChosenOne()
    {
        // The 2 s ramp needs a 187 ohm resistor. The second case uses inertia converted by
        // GD2ToInertia and a 10 s ramp, and needs none.
        var fast = BrakingCalc.Compute(5.5, 0.5, 1500, 0, 2);
        Assert.True(fast.NeedResistor);
        Assert.Equal(187, fast.ResistorOhm);
        Assert.False(BrakingCalc.Compute(5.5, BrakingCalc.GD2ToInertia(2), 1500, 0, 10).NeedResistor);

        // The short ramp's braking power is checked against two resistor choices; the one with the
        // smaller ratings fails on power.
        Assert.True(BrakingCalc.CheckResistor(100, 1000, 5000, fast.BrakePowerW, 2, 760).IsReady);
        Assert.StartsWith("НЕ ПОДХОДИТ по мощности", BrakingCalc.CheckResistor(100, 200, 0, fast.BrakePowerW, 2, 760).Message);
        // The speed pair 1000 then 1500, where the second value exceeds the first, is refused.
        Assert.Throws<ArgumentException>(() => BrakingCalc.Compute(5.5, 0.5, 1000, 1500, 2));
    }

    [Fact]
    public void CableForAShortAndALongLine()
    {
        // Only the last argument differs, 10 against 400. The short line gets 1.5 mm² with the
        // drop within limits, and the long one a larger section plus advice about voltage drop. A
        // fourth argument of 1.2 is refused.
        var shortLine = CableCalc.Compute(5.5, 0, 380, 0.85, 0.9, 10);
        var longLine = CableCalc.Compute(5.5, 0, 380, 0.85, 0.9, 400);
        Assert.Equal((1.5, true), (shortLine.CableSectionMm2, shortLine.VoltageDropOk));
        Assert.True(longLine.CableSectionMm2 > shortLine.CableSectionMm2);
        Assert.Contains(longLine.Advice, a => a.StartsWith("Сечение увеличено из-за падения напряжения"));
        Assert.Throws<ArgumentException>(() => CableCalc.Compute(5.5, 0, 380, 1.2, 0.9, 10));
    }

    [Fact]
    public void EnergySavingForThePumpAndNoneAtConstantFullSpeed()
    {
        // The typical pump profile gives a positive saving and payback. A constant full-load
        // profile reports annual consumption and no saving, and the two-point profile below is
        // refused.
        var pump = EnergyCalc.Compute(15, EnergyCalc.PumpTypical.Points, 4000, 6, 120000);
        Assert.True(pump.KwhSaved > 0 && pump.PaybackMonths > 0);
        Assert.Contains("Окупаемость ЧРП", pump.Summary);
        Assert.StartsWith("Годовое потребление", EnergyCalc.Compute(15, EnergyCalc.Constant100.Points).Summary);
        Assert.Contains("Экономии нет", EnergyCalc.Compute(15, EnergyCalc.Constant100.Points).Summary);
        Assert.Throws<ArgumentException>(() => EnergyCalc.Compute(15, [new LoadPoint(1, 0.5), new LoadPoint(0.5, 0.3)]));
    }

    [Fact]
    public void DriveSelectionFromTheCatalog()
    {
        // The catalog must include a 220 entry. A fourth value of 150 picks a model without
        // raising, 200 picks a larger model with Raised set, 75 finds nothing and warns to extend
        // the catalog file, and 0 is refused.
        var catalog = DriveSelector.LoadCatalog();
        Assert.Contains(catalog, m => m.Mains == "220");
        var plain = DriveSelector.Select(new SelectionRequest(5.5, 0, 380, 150, 30, false), catalog);
        Assert.Equal(("ES580-4T5R5", false), (plain.SelectedModel!.Model, plain.Raised));
        var heavy = DriveSelector.Select(new SelectionRequest(5.5, 0, 380, 200, 30, false), catalog);
        Assert.Equal(("ES580-4T7R5", true), (heavy.SelectedModel!.Model, heavy.Raised));
        var huge = DriveSelector.Select(new SelectionRequest(75, 0, 380, 150, 30, false), catalog);
        Assert.Null(huge.SelectedModel);
        Assert.Contains(huge.Warnings, w => w.EndsWith("дополните файл каталога."));
        Assert.Throws<ArgumentException>(() => DriveSelector.Select(new SelectionRequest(0, 0, 380, 150, 30, false), catalog));
    }

    [Fact]
    public void NameplateCalculationsAndStartingTorques()
    {
        // 1450 rpm at 50 Hz gives 4 poles and 1500 rpm synchronous, so slip is (1500 − 1450) /
        // 1500 = 3.33 %. With 4 poles, 750 rpm and 25 Hz convert into each other.
        int poles = DriveCalc.PolesFromNameplate(1450, 50);
        Assert.Equal(4, poles);
        Assert.Equal(3.33, DriveCalc.SlipPercent(DriveCalc.SyncRpm(50, poles), 1450), 2);
        Assert.Equal((25.0, 750.0), (DriveCalc.RpmToHz(750, poles), DriveCalc.HzToRpm(25, poles)));
        Assert.Equal((25.0, 50.0), (DriveCalc.PercentToHz(50, 50), DriveCalc.HzToPercent(25, 50)));
        Assert.Equal(3.35, DriveCalc.PhaseImbalancePercent(400, 390, 410), 2);
        Assert.Equal(513, DriveCalc.ExpectedDcBusRange(380).min);
        // A zero phase value is refused. The starting-torque table must cover six distinct groups.
        Assert.Throws<ArgumentException>(() => DriveCalc.PhaseImbalancePercent(400, 0, 410));
        Assert.Equal(6, ApplicationWizard.StartingTorques.Select(t => t.Group).Distinct().Count());
    }
}
