/*
 * Tests the main window shell through real forms: screenshot command-line modes, tab filtering by
 * mode and search, the splash screen, and the first-run dialogs. Each test points the settings
 * data folder at a fresh temporary path, so choices saved by one test do not reach another. A
 * modal dialog blocks the calling thread. ClickInDialog therefore arms a timer that ticks on the
 * message loop the dialog pumps, finds the modal form and presses a button. Disposing the returned
 * timer ends its watch. Parallel runs are disabled for the assembly because these tests share
 * static settings and the open-forms list.
 */
using System.Windows.Forms;
using BriteDor.App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriteDor.Tests;

/// <summary>Оболочка программы: снимки экрана, режимы и поиск вкладок, первый запуск.</summary>
public class AppShellTests
{
    internal static string UseTempDataDir()
    {
        // A GUID makes the folder unique per call; the folder is not created here.
        AppSettings.DataDir = Path.Combine(Path.GetTempPath(), "britedor-app-" + Guid.NewGuid().ToString("N"));
        return AppSettings.DataDir;
    }

    /// <summary>Закрывает первый модальный диалог, нажав кнопку, подпись которой начинается с <paramref name="caption"/>.</summary>
    internal static System.Windows.Forms.Timer ClickInDialog(string caption, List<string> seen)
    {
        // The timer polls every 150 ms until a modal form appears.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            // Takes the first open form that is modal.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dlg == null) return;
            // The timer stops before clicking, so it handles exactly one dialog.
            t.Stop();
            seen.Add(dlg.Text);
            // First throws if no button caption starts with the given text; an empty caption
            // matches the first button.
            dlg.Controls.OfType<Button>().First(b => b.Text.StartsWith(caption)).PerformClick();
        };
        t.Start();
        return t;
    }

    [Fact]
    public void ScreenshotModesWriteOnePictureEach()
    {
        UseTempDataDir();
        var stem = Path.Combine(AppSettings.DataDir, "shot");
        Directory.CreateDirectory(AppSettings.DataDir);
        // Calls the program's entry point directly with arguments, as a command-line launch would.
        var main = typeof(MainForm).Assembly.EntryPoint!;
        main.Invoke(null, [new[] { "--wireshot", stem }]);
        // The comma-separated script must give three pictures numbered 0 to 2, as the checks below
        // expect.
        main.Invoke(null, [new[] { "--uishot", stem, "@eng,tab:Монит,tab:Инстр,@simple,tab:Подкл" }]);

        foreach (var name in new[] { "crane", "pump", "panel" })
            Assert.True(new FileInfo($"{stem}_{name}.png").Length > 10_000, name);
        var shots = Enumerable.Range(0, 3).Select(i => File.ReadAllBytes($"{stem}_{i}.png")).ToList();
        // A missing fourth file shows the script produced exactly three pictures.
        Assert.False(File.Exists(stem + "_3.png"));
        // Neighbouring shots must differ, so each step changed the screen.
        Assert.NotEqual(shots[0], shots[1]);
        Assert.NotEqual(shots[1], shots[2]);
    }

    [Fact]
    public void ModeAndSearchFilterTheStrip()
    {
        UseTempDataDir();
        using var form = new MainForm();
        form.Show();
        var search = form.Controls.OfType<HeaderPanel>().Single().Search;
        // A new window starts with every tab visible.
        Assert.Equal(MainForm.TabTitles, form.VisibleTabs);
        // Буква, скрывшая текущую вкладку, не уводит фокус из поля поиска.
        search.Focus();
        search.Text = "AI";
        Assert.Equal(["AI-ассистент"], form.VisibleTabs);
        // The search box must keep focus even though the tab that was current was filtered away.
        Assert.True(search.Focused);
        search.Text = "";

        form.ShotSetMode(true);
        // Simple mode narrows the strip to its own tab list before any search is applied.
        Assert.Equal(MainForm.SimpleTabs, form.VisibleTabs);
        search.Text = "аварий";
        Assert.Equal(["Коды аварий"], form.VisibleTabs);

        form.ShotSetMode(false);
        // Going back to full mode keeps the search text and filters again, which now matches two
        // tabs.
        Assert.Equal(["Коды аварий", "Журнал аварий"], form.VisibleTabs);
        search.Text = "";
        // Full mode with an empty search shows 16 tabs.
        Assert.Equal(16, form.VisibleTabs.Count);
    }

    [Fact]
    public void SplashIsGoneWhenCloseReturns()
    {
        Splash.Show(Program.AppVersion);
        Splash.Close();
        // The splash must be gone from the open forms by the time Close returns.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is SplashForm);
    }

    [Fact]
    public void FirstRunAsksModeAndShowsTourOnce()
    {
        UseTempDataDir();
        var seen = new List<string>();
        using (var first = new MainForm())
        {
            first.Show();
            // The timer is disposed right after the call, so it only watches this dialog.
            using (ClickInDialog("Простой", seen)) first.MaybeShowModePicker();
            using (ClickInDialog("Понятно", seen)) first.MaybeShowOnboarding();
            Assert.Equal(MainForm.SimpleTabs, first.VisibleTabs);
        }
        // Both first-run dialogs appeared once each, in this order, recorded by their titles.
        Assert.Equal(["Режим работы", "Знакомство с программой"], seen);

        using var second = new MainForm();
        second.Show();
        // An empty caption would press any dialog's first button, so seen staying at 2 proves
        // neither dialog opened on the second run.
        using (ClickInDialog("", seen))
        {
            second.MaybeShowModePicker();
            second.MaybeShowOnboarding();
        }
        Assert.Equal(2, seen.Count);
        // The simple mode picked on the first run is restored from the same data folder.
        Assert.Equal(MainForm.SimpleTabs, second.VisibleTabs);
    }
}
