/*
 * Checks the fault reference text built from the default fault table and advice, and the symptom
 * guide's causes. FaultLog is then fed the live fault of simulated drive 3: it must record the
 * fault once, persist it to its file and supply the Pareto history.
 */
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Core.Sim;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Справочник аварий и журнал аварий: через FaultReference и FaultLog, как их зовёт программа.</summary>
public class FaultTabsTests
{
    [Fact]
    public void FaultReferenceShowsNamesAdviceCasesAndSymptomCauses()
    {
        var table = FaultTable.LoadDefault();
        var advice = FaultAdvice.LoadDefault();
        // For code 4, Describe joins the Russian name, the German name, the advice and a bulleted
        // cause list. Code 40 also carries the firmware compatibility note, while unknown code 99
        // yields only a one-line fallback.
        var text = FaultReference.Describe(table, advice, 4);
        Assert.Contains("Код 4: Перегрузка по току", text);
        Assert.Contains("DE: Überstrom", text);
        Assert.Contains("Что делать: Снимите команду пуска", text);
        Assert.Contains("• Заклинивание механизма", text);
        Assert.DoesNotContain(FirmwareInfo.CompatibilityNote, text);
        Assert.Contains(FirmwareInfo.CompatibilityNote, FaultReference.Describe(table, advice, 40));
        Assert.Equal("Код 99: Неизвестный код 99", FaultReference.Describe(table, advice, 99));

        var symptom = SymptomGuide.Items.Single(s => s.Title.StartsWith("Сгорают сетевые"));
        Assert.Contains("Пробит IGBT-модуль инвертора", symptom.Causes);
    }

    [Fact]
    public void FaultOfDrive3IsLoggedOnceAndKeptAcrossRestarts()
    {
        var s = new DriveSession(SimBus.CreateDefault(), 3, [3], new FrameLog());
        s.Connect(Path.Combine(AppShellTests.UseTempDataDir(), "backups"));
        var path = AppSettings.PathOf(FaultHistory.DefaultFileName);
        var log = new FaultLog(path, FaultTable.LoadDefault());

        // Observe sees the same active fault three times, with the code read lazily from the
        // profile's fault code register. Only the first call returns a FaultEvent, so a persisting
        // fault is logged once.
        var logged = Enumerable.Range(0, 3).Select(_ =>
            log.Observe(s.ReadStatus(3).Fault, () => s.Master.ReadHoldingOne(s.Profile.FaultCodeRegister))).ToList();
        Assert.Equal(4, Assert.Single(logged.OfType<FaultEvent>()).Code);

        // A new FaultLog over the same file acts as a restart; it reads the event back with its
        // name resolved from the table.
        var restarted = new FaultLog(path, FaultTable.LoadDefault()).Events();
        Assert.Equal((4, "Перегрузка по току"), (restarted[0].Code, restarted[0].Name));
        // A single event within the last day gives one Pareto row that covers 100 percent.
        var row = Assert.Single(FaultHistory.Pareto(restarted, DateTime.UtcNow.AddDays(-1)));
        Assert.Equal((4, 1, 100.0), (row.Code, row.Count, row.CumulativePercent));
    }
}
