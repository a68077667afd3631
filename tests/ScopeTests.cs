/*
 * Records the speed variable of a simulated drive across a start and checks the step-response
 * analysis. It then checks the spectrum of a synthetic sine, where peak frequency and amplitude
 * are known.
 */
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Core.Sim;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Осциллограф: запись скорости при пуске, анализ отклика и спектр записи.</summary>
public class ScopeTests
{
    [Fact]
    public void RecordedStartRisesSettlesAndIsAnalysed()
    {
        var s = new DriveSession(SimBus.CreateDefault(), 1, [1], new FrameLog());
        s.Connect(Path.Combine(AppShellTests.UseTempDataDir(), "backups"));
        var rec = new Recording(s.Monitor.Variables[0]);
        // 25 samples are taken 100 ms apart, with the start issued before the fourth sample. The
        // record therefore begins at 0 and rises without falling to about 750 rpm.
        for (int i = 0; i < 25; i++)
        {
            if (i == 3) { s.SetSetpoint(50); s.RunForward(); }
            rec.Add(s.ReadMonitoring(1));
            Thread.Sleep(100);
        }
        Assert.Equal(0, rec.Y[0]);
        Assert.InRange(rec.Y[^1], 740, 750);
        Assert.True(rec.Y.Zip(rec.Y.Skip(1), (a, b) => b >= a).All(up => up));

        // With null levels, Analyze chooses its own start and end levels; equal explicit levels
        // are refused with an ArgumentException.
        var m = rec.Analyze(null, null);
        Assert.InRange(m.RiseTimeSeconds, 0.3, 2.0);
        Assert.NotEmpty(m.Verdict);
        Assert.Contains("y1 = y0", Assert.Throws<ArgumentException>(() => rec.Analyze(750, 750)).Message);
    }

    [Fact]
    public void SpectrumPeaksAtTheSignalFrequency()
    {
        // 100 samples at 50 Hz cover 2 s of a 2 Hz sine of amplitude 3 on an offset of 10. This
        // yields 51 bins from 0 Hz, and after skipping the DC bin the peak is at 2 Hz with
        // amplitude 3. A single sample gives an empty spectrum.
        var t = Enumerable.Range(0, 100).Select(i => i / 50.0).ToList();
        var y = t.Select(x => 10 + 3 * Math.Sin(2 * Math.PI * 2 * x)).ToList();
        var points = Spectrum.Compute(t, y);

        Assert.Equal((0.0, 51), (points[0].FrequencyHz, points.Length));
        var peak = points.Skip(1).OrderByDescending(p => p.Amplitude).First();
        Assert.Equal(2.0, peak.FrequencyHz, 1);
        Assert.Equal(3.0, peak.Amplitude, 1);
        Assert.Empty(Spectrum.Compute([0.0], [1.0]));
    }
}
