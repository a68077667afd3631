/*
 * Drives the commissioning survey by answering its steps in order, then checks the parameter
 * writes and wiring it derives. Screenshots of its first step are taken through the application
 * entry point, and a commissioning checklist is round-tripped through a file. Survey answers are
 * positional, so any change to the step order breaks these answer lists.
 */
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Core.Sim;
using Xunit;
using static BriteDor.App.CommissionWiringDiagram;

namespace BriteDor.Tests;

/// <summary>Мастер ввода в эксплуатацию и чек-лист: через SurveyRun и CommissioningChecklist, как их зовёт программа.</summary>
public class WizardTabsTests
{
    /// <summary>Отвечает на шаги по порядку: текст — начало подписи варианта, число — значение, null — пропуск.</summary>
    private static SurveyRun Answer(params object?[] answers)
    {
        var run = new SurveyRun();
        foreach (var a in answers)
        {
            // First throws if no option label starts with the text. A non-string answer is unboxed
            // to double?, so numbers must be written as doubles, such as 380.0, or as null.
            if (a is string label) run.Choose(run.Current.Options.First(o => o.Label.StartsWith(label)));
            else run.Enter((double?)a);
        }
        return run;
    }

    [Fact]
    public void CraneSurveyWritesItsParametersAndDrawsBrakeAndResistor()
    {
        // Nulls skip steps. After the last answer the run must be Done.
        var run = Answer("Кран", "Обычный", 5.5, 380.0, null, 50.0, 1500.0, "Точный векторный", "Да", "Внешними кнопками",
            "Ручкой-потенциометром", 1500.0, 5.0, 2.0, "Включить", "Да", 0.5, 0.3, 50.0, "Да");
        Assert.True(run.Done);
        var s = new DriveSession(SimBus.CreateDefault(), 1, [1], new FrameLog());
        s.Connect(Path.Combine(AppShellTests.UseTempDataDir(), "backups"));

        var writes = run.Writes(s.Registers);
        // The write list leaves out 63.02. The rest go to the drive as raw words in one batch and
        // are read back in units.
        Assert.DoesNotContain(writes, w => w.Param.Code == "63.02");
        Assert.True(BatchWriter.Apply(s.Drive, writes.Select(w => (w.Param.Address, w.Raw)).ToList()).Success);
        var values = ParamOps.ReadAll(s.Drive, ParameterNames.LoadDefault()).ToDictionary(r => r.Param.Code, r => r.Value);
        Assert.Equal((3.0, 515.0, 1.0, 5.5, 0.5), (values["10.00"], values["21.00"], values["42.00"], values["63.00"], values["42.02"]));

        Assert.Equal(ApplicationKind.HoistCrane, run.Kind);
        // Wiring gives control kind, speed kind and two flags; the crane gets both flags true,
        // matching the brake and resistor of the test name.
        Assert.Equal((CtrlKind.Terminals, SpdKind.AnalogPot, true, true), run.Wiring());
    }

    [Fact]
    public void PumpSurveyWithoutDriveListsWritesAndDrawsPanelControl()
    {
        // Unknowns are skipped with null, and writes are listed from the default register map
        // without any drive. Each write text reads as code = value with its label or unit.
        var run = Answer("Насос", "Не знаю", null, null, null, null, null, "Простой", "Нет", "Кнопками на самом приводе",
            "С панели", null, 300.0, 10.0, 10.0, "Включить");
        Assert.True(run.Done);
        // The listed writes cover the panel control choice and 300 rpm, with nothing for 63.05.
        var writes = run.Writes(RegisterMap.LoadDefault()).Select(w => w.Text).ToList();
        Assert.Contains("10.00 = 6 (Кнопками на самом приводе (панель))", writes);
        Assert.Contains("20.01 = 300 об/мин", writes);
        Assert.DoesNotContain(writes, w => w.StartsWith("63.05"));
        Assert.Equal((CtrlKind.Panel, SpdKind.Panel, false, false), run.Wiring());
        Assert.Equal(ApplicationKind.Pump, run.Kind);
    }

    [Fact]
    public void SurveyScreenshotShowsTheFirstStep()
    {
        AppShellTests.UseTempDataDir();
        Directory.CreateDirectory(AppSettings.DataDir);
        var stem = Path.Combine(AppSettings.DataDir, "survey");
        var main = typeof(MainForm).Assembly.EntryPoint!;
        // The entry point runs twice with --uishot: once for the survey's first step, saved as
        // stem_0.png, and once for the Мастер tab, saved as stem_tab.png. The two images must
        // differ.
        main.Invoke(null, [new[] { "--uishot", stem, "@survey," }]);
        main.Invoke(null, [new[] { "--uishot", stem + "_tab", "tab:Мастер" }]);
        Assert.NotEqual(File.ReadAllBytes(stem + "_tab.png"), File.ReadAllBytes(stem + "_0.png"));
    }

    [Fact]
    public void ChecklistSavedReopenedCompletedAndWrongFileRefused()
    {
        var dir = Path.Combine(AppShellTests.UseTempDataDir(), CommissioningChecklist.DefaultFolderName);
        Directory.CreateDirectory(dir);
        // A fixed start time keeps the file name and the completion time predictable.
        var start = new DateTime(2026, 12, 14, 9, 0, 0);
        var cl = CommissioningChecklist.CreateStandard(start);
        cl.SetState("prep.match", ChecklistState.Passed);
        cl.SetState("prep.supply", ChecklistState.Failed);
        cl.SetComment("prep.supply", "сеть 360 В");
        // With one item failed and the rest unchecked, UpdateCompletion leaves CompletedAt null.
        cl.UpdateCompletion(start);
        var path = Path.Combine(dir, CommissioningChecklist.FileNameFor(start));
        cl.Save(path);

        var back = CommissioningChecklist.Load(path);
        Assert.Equal((ChecklistState.Failed, "сеть 360 В"), back.Get("prep.supply"));
        Assert.Equal(cl.PercentDone, back.PercentDone);
        Assert.Null(back.CompletedAt);

        // Only unchecked items become Passed, and prep.supply stays Failed. Completion still takes
        // the time passed in and leaves no open required items, so a Failed item does not block
        // completion.
        foreach (var i in back.Items) if (back.StateOf(i.Id) == ChecklistState.NotChecked) back.SetState(i.Id, ChecklistState.Passed);
        back.UpdateCompletion(start.AddHours(3));
        Assert.Equal(start.AddHours(3), back.CompletedAt);
        Assert.Empty(back.OpenRequired());

        var wrong = Path.Combine(dir, "drive.vbak");
        // An empty backup saved as drive.vbak is refused by the checklist loader with its format
        // message.
        new DriveBackup().Save(wrong);
        Assert.Equal("Неверный формат файла чек-листа", Assert.Throws<InvalidOperationException>(() => CommissioningChecklist.Load(wrong)).Message);
    }
}
