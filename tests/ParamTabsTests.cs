/*
 * Exercises parameter reading, writing with range and confirmation checks, deviation reports,
 * parameter sets, projects and the power-circuit verdict. Each test works on its own connected
 * simulated drive 1 through its DriveController. Values are checked both in engineering units and
 * as raw register words; 22.00 is stored scaled by ten, so 15 s becomes 150.
 */
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Core.Sim;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Вкладки параметров, наборов, проекта и прозвонки: через ParamOps и классы ядра, как их зовёт программа.</summary>
public class ParamTabsTests
{
    /// <summary>
    /// Loaded once and shared, since the tests only read from it.
    /// </summary>
    private static readonly ParameterNames Names = ParameterNames.LoadDefault();

    /// <summary>
    /// Each call builds its own simulator bus and temporary data folder, so writes in one test
    /// never reach another.
    /// </summary>
    private static DriveController Drive()
    {
        var bus = SimBus.CreateDefault();
        var s = new DriveSession(bus, 1, [1, 2, 3], new FrameLog());
        s.Connect(Path.Combine(AppShellTests.UseTempDataDir(), "backups"));
        return s.Drive;
    }

    /// <summary>
    /// The ! assumes the code exists in the drive's register map.
    /// </summary>
    private static ParameterInfo P(DriveController d, string code) => d.Registers.ByCode(code)!;

    [Fact]
    public void ParametersReadSearchWriteAndExport()
    {
        var d = Drive();
        var rows = ParamOps.ReadAll(d, Names);
        var accel = rows.Single(r => r.Param.Code == "22.00");
        Assert.Equal(("Время разгона", 10.0, "с"), (accel.Name, accel.Value, accel.Param.Unit));
        Assert.Equal("22.00", Names.Search("разгона")[0].Code);

        var asked = new List<string>();
        // The confirmer records every question and always refuses, which shows which writes ask
        // first.
        bool Confirm(string q) { asked.Add(q); return false; }
        // 15 s is in range and written as raw 150 without any question.
        Assert.Contains("22.00: записано", ParamOps.Write(d, accel.Param, 15, Names.NameEn("22.00"), Confirm));
        Assert.Equal(150, d.ReadParameterRaw(accel.Param.Address));
        // 40 exceeds 0…36.4, so Write rejects it before confirming and raw stays 150.
        Assert.Contains("вне диапазона 0…36.4", ParamOps.Write(d, accel.Param, 40, Names.NameEn("22.00"), Confirm));
        Assert.Equal(150, d.ReadParameterRaw(accel.Param.Address));
        Assert.Empty(asked);

        var voltage = P(d, "63.01");
        // 63.01 asks for confirmation. The refusal leaves raw at 380 and ends the message with the
        // cancel text, while a confirmer returning true lets the same write through.
        Assert.EndsWith("запись отменена.", ParamOps.Write(d, voltage, 400, Names.NameEn("63.01"), Confirm));
        Assert.Single(asked);
        Assert.Equal(380, d.ReadParameterRaw(voltage.Address));
        Assert.Contains("63.01: записано", ParamOps.Write(d, voltage, 400, Names.NameEn("63.01"), _ => true));

        var path = Path.Combine(AppSettings.DataDir, "params.csv");
        // Exported columns are code, address, raw, value and access; the file has a header plus
        // one line per parameter.
        Export.ParametersCsv(path, rows.Select(r => (r.Param.Code, r.Param.Address, r.Raw, r.Value, r.Param.Access)));
        Assert.Equal(rows.Count + 1, File.ReadAllLines(path).Length);
    }

    [Fact]
    public void DeviationsListTheParameterJustChanged()
    {
        var d = Drive();
        ParamOps.Write(d, P(d, "22.01"), 20, "", _ => true);
        // After 22.01 moves from its factory 10 to 20, the report has exactly one entry for that
        // code.
        var dev = Assert.Single(DeviationReport.Compute(d), x => x.Param.Code == "22.01");
        Assert.Equal((10.0, 20.0), (dev.FactoryValue, dev.CurrentValue));
    }

    [Fact]
    public void ParameterSetRestoresTheSavedValue()
    {
        var d = Drive();
        var path = Path.Combine(AppSettings.DataDir, "drive.vparam");
        Directory.CreateDirectory(AppSettings.DataDir);
        // The set stores identity, slave 1 and every writable value. Changing 22.00 to raw 250
        // afterwards makes the restore visible.
        ParamProfile.Save(path, d.ReadIdentity(), 1, ParamOps.WritableValues(d));
        d.WriteParameterRaw(P(d, "22.00").Address, 250);

        var set = ParamProfile.Load(path);
        Assert.Equal((263, (byte)1), (set.Identity, set.Slave));
        // Слово управления (только чтение по карте) и неизвестный адрес в наборе не пишутся.
        set.Values[1] = 1;
        set.Values[0x7F7F] = 5;
        // Apply still reports success even with those two entries present, and 22.00 returns to
        // its saved raw 100.
        var report = ParamOps.Apply(d, set.Values);
        Assert.True(report.Success);
        Assert.Equal(100, d.ReadParameterRaw(P(d, "22.00").Address));
        Assert.DoesNotContain(report.Results, w => w.Address is 1 or 0x7F7F);
    }

    [Fact]
    public void ProjectSavedReopenedAndWrittenToTheDrive()
    {
        var d = Drive();
        d.WriteParameterRaw(P(d, "20.00").Address, 1200);
        // The project keys values by parameter code, so 20.00 holds the raw 1200 written just
        // before.
        var project = ParamOps.ProjectFrom(d, "Насосная №2", "проверка");
        Assert.Equal(("ES580", 1200), (project.Series, project.Values["20.00"]));
        var path = Path.Combine(AppSettings.DataDir, "p.vproj");
        project.Save(path);

        var reopened = DriveProject.Load(path);
        Assert.Equal(project.Values, reopened.Values);
        Assert.Equal("Насосная №2", reopened.Name);

        var other = Drive();
        // ProjectTargets maps codes back to addresses through the second drive's register map, so
        // the project applies to a different connection.
        var report = ParamOps.Apply(other, ParamOps.ProjectTargets(reopened, other.Registers));
        Assert.True(report.Success);
        Assert.Equal(1200, other.ReadParameterRaw(P(other, "20.00").Address));
    }

    [Fact]
    public void PowerCircuitVerdictFollowsTheStates()
    {
        var states = new Dictionary<string, DiagState>();
        Assert.StartsWith("Ни один шаг не выполнен", PowerDiagnostics.Verdict(states));
        states["rect.1"] = DiagState.Ok;
        states["inv.1"] = DiagState.Skipped;
        // One Ok and one Skipped step leave 12 steps counted as skipped or not done.
        Assert.Contains("пропущено/не выполнено шагов: 12", PowerDiagnostics.Verdict(states));
        states["rect.2"] = DiagState.Fail;
        var verdict = PowerDiagnostics.Verdict(states);
        // A failed rect.2 switches the verdict to a rectifier-module suspicion, and the open count
        // drops to 11.
        Assert.StartsWith("ПОДОЗРЕНИЕ: модуль выпрямителя", verdict);
        Assert.Contains("Не выполнено/пропущено шагов: 11.", verdict);
    }
}
