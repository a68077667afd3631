/*
 * Exercises the drive tabs against the default simulated bus. Each test builds a DriveSession over
 * a SimBus with a FrameLog, connects it into a fresh temporary data folder, and then goes through
 * the session for identity, status, monitoring, control words and the frame log. Tests that depend
 * on timing sleep between a command and the following read, which gives the simulated speed ramp
 * time to move.
 */
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;
using BriteDor.Core.Sim;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Вкладки привода: то, что программа делает через DriveSession на симуляторе.</summary>
public class DriveTabsTests
{
    /// <summary>
    /// The session receives every node address on the simulated bus as its address list. Connect
    /// writes its backup under a backups folder of a new temporary data directory, so tests never
    /// share files.
    /// </summary>
    private static (DriveSession Session, SimBus Bus, FrameLog Log) Connect(byte address = 1)
    {
        var bus = SimBus.CreateDefault();
        var log = new FrameLog();
        var s = new DriveSession(bus, address, bus.Nodes.Select(n => n.SlaveAddress).ToList(), log);
        s.Connect(Path.Combine(AppShellTests.UseTempDataDir(), "backups"));
        return (s, bus, log);
    }

    /// <summary>
    /// Speed is the value of the first monitoring variable at the active address; the CSV test
    /// shows that this variable is 01.00, rotation speed in rpm.
    /// </summary>
    private static double Speed(DriveSession s) => s.ReadMonitoring(s.Address)[0].Value;

    [Fact]
    public void ConnectShowsIdentityStatusAndMakesABackup()
    {
        var bus = SimBus.CreateDefault();
        var dir = Path.Combine(AppShellTests.UseTempDataDir(), "backups");
        // Slave 3 is the simulated node that reports a fault. The using block lets the final
        // assert check that disposing the session closes the bus.
        using (var s = new DriveSession(bus, 3, [1, 2, 3], new FrameLog()))
        {
            var info = s.Connect(dir);
            Assert.Equal(("ES580", true), (info.Series, info.Status.Fault));
            Assert.True(File.Exists(info.Backup.Path));
            Assert.Equal(1, info.BackupCount);
        }
        Assert.False(bus.IsOpen);
    }

    [Fact]
    public void AutoDetectFindsTheDriveAndCancelStopsTheSweep()
    {
        var bus = SimBus.CreateDefault();
        var log = new FrameLog();
        // Scan gets a factory that always returns the same simulator bus. The sweep settles on
        // 9600 baud, 8N1, address 1, and at least one earlier probe that got no reply is logged as
        // "(пусто)".
        var found = DriveSession.Scan(_ => bus, 9, true, log);
        Assert.Equal((9600, "8N1", (byte)1), (found!.Candidate.BaudRate, found.Candidate.Format, found.Address));
        long seen = 0;
        Assert.Contains(log.Since(ref seen), f => f.ResponseHex == "(пусто)");

        int probes = 0;
        // A TapTransport with no inner transport never yields a drive. The probe callback counts
        // calls and the cancel predicate turns true after three, so Scan returns null after
        // exactly three probes.
        Assert.Null(DriveSession.Scan(_ => new TapTransport(null, (_, r) => r), 9, true, log,
            (_, _, _) => probes++, () => probes >= 3));
        Assert.Equal(3, probes);
    }

    [Fact]
    public void OverviewShowsEachDriveAndPickingOneMakesItActive()
    {
        var (s, _, _) = Connect();
        var st = s.Addresses.Select(s.ReadStatus).ToList();
        // Statuses come back in address order 1, 2, 3: only drive 2 is running, and drive 3 is
        // faulted.
        Assert.Equal([false, true, false], st.Select(x => x.Running));
        Assert.True(st[2].Fault);

        // Setting Address changes which drive Speed reads; drive 2 already runs at 1050 rpm in the
        // simulation.
        s.Address = 2;
        Assert.Equal(1050, Speed(s), 0);
    }

    [Fact]
    public void MonitoringChangesAsTheDriveRunsAndExportsToCsv()
    {
        var (s, _, _) = Connect();
        var before = s.ReadMonitoring(s.Address);
        s.SetSetpoint(30);
        s.RunForward();
        // 450 ms gives the simulated ramp time to move speed away from the value read before the
        // start.
        Thread.Sleep(450);
        var after = s.ReadMonitoring(s.Address);
        Assert.NotEqual(before[0].Value, after[0].Value);

        var path = Path.Combine(AppSettings.DataDir, "mon.csv");
        Export.MonitoringCsv(path, after);
        var lines = File.ReadAllLines(path);
        // The export writes one header line plus one line per variable, separated by semicolons:
        // code, name, value, unit, raw.
        Assert.Equal(after.Count + 1, lines.Length);
        Assert.Equal($"01.00;Скорость вращения;{after[0].Value};об/мин;{after[0].Raw}", lines[1]);
    }

    [Fact]
    public void ControlWordsRunReverseStopJogAndEmergencyStop()
    {
        var (s, _, _) = Connect();
        // After runs the action, waits, reads speed once, waits again and returns the second
        // reading, which gives the ramp about 0.9 s to reach its target.
        double After(Action a) { a(); Thread.Sleep(450); Speed(s); Thread.Sleep(450); return Speed(s); }

        s.SetSetpoint(50);
        // With setpoint 50, forward settles at 750 rpm and reverse at −750. Jog(true) settles at
        // −180. The emergency stop brings speed to 0 and also clears Running.
        Assert.Equal(750, After(s.RunForward), 0);
        Assert.Equal(-750, After(s.RunReverse), 0);
        Assert.Equal(0, After(s.Stop), 0);
        Assert.Equal(-180, After(() => s.Jog(true)), 0);
        Assert.Equal(0, After(() => s.Jog(false)), 0);
        After(s.RunForward);
        Assert.Equal(0, After(() => s.EmergencyStop(true)), 0);
        Assert.False(s.ReadStatus(s.Address).Running);
    }

    [Fact]
    public void FrameLogKeepsTheNewestFramesInOrder()
    {
        var (s, _, log) = Connect();
        s.RunForward();
        long seen = 0;
        // The last frame of RunForward is a function 06 write to register 1. A Modbus
        // single-register write answers with an echo of the request, so both hex strings match.
        var last = log.Since(ref seen)[^1];
        Assert.StartsWith("01 06 00 01 08 82", last.RequestHex);
        Assert.Equal(last.RequestHex, last.ResponseHex);

        // Capacity + 5 status reads overflow the log, so Since returns only the newest Capacity
        // frames. Since the cursor has then advanced, the one Stop frame is the only new entry
        // afterwards.
        for (int i = 0; i < FrameLog.Capacity + 5; i++) s.ReadStatus(1);
        Assert.Equal(FrameLog.Capacity, log.Since(ref seen).Count);
        s.Stop();
        Assert.Single(log.Since(ref seen));
    }
}
