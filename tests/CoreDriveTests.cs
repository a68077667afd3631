/*
 * Exercises the drive core end to end over the simulated Modbus bus, connecting master, register
 * map and control profile as the program does. The default simulator answers at addresses 1 to 3
 * with drives in different states, and Drive builds a controller bound to one address.
 * TapTransport passes each request and reply through a function that returns the reply actually
 * delivered, so a test can drop or corrupt frames. With no inner transport the line stays silent.
 * Parameter addresses follow group × 256 + index, and backups key their values by that address in
 * hex.
 */
using System.IO.Ports;
using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;
using BriteDor.Core.Sim;
using Xunit;

namespace BriteDor.Tests;

/// <summary>Работы ядра на симуляторе: так, как их соединяет программа.</summary>
public class CoreDriveTests
{
    /// <summary>
    /// One profile is shared by all tests; it supplies the status and identity register addresses.
    /// </summary>
    private static readonly ControlProfile Profile = new();
    /// <summary>
    /// 22 × 256 = 0x1600, which appears as the key "0x1600" in backups.
    /// </summary>
    private const ushort Accel = 22 * 256;      // 22.00 — время разгона, ×0.1 с
    private const ushort CmdSource = 10 * 256;  // 10.00 — источник команд

    private static SimBus OpenBus()
    {
        // Each call builds a new simulated bus and opens it.
        var bus = SimBus.CreateDefault();
        bus.Open();
        return bus;
    }

    private static DriveController Drive(ISerialTransport t, byte address) =>
        new(new ModbusMaster(t) { SlaveAddress = address }, RegisterMap.LoadDefault(), Profile);

    private static string TempDir()
    {
        // A GUID keeps folders from different runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "britedor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void IdentityAndStatusOfEachDriveOnTheBus()
    {
        var bus = OpenBus();
        // The same series is reported at all three addresses, with different states: ready,
        // running and fault.
        var status = new byte[] { 1, 2, 3 }.Select(a =>
        {
            var d = Drive(bus, a);
            Assert.Equal("ES580", DriveModelInfo.Series(FirmwareInfo.Decode(d.ReadIdentity()).Type));
            return DriveStatus.Decode(d.ReadParameterRaw(Profile.StatusRegister));
        }).ToList();

        Assert.True(status[0].Ready && !status[0].Running && !status[0].Fault);
        Assert.Contains("Работа", status[1].ActiveLabels());
        Assert.True(status[2].Fault && !status[2].Running);
        Assert.Contains("Авария", status[2].ActiveLabels());
    }

    [Fact]
    public void AutoDetectFindsTheSimulatedDrive()
    {
        var bus = SimBus.CreateDefault();
        // Records every probe: the line format, the address, and whether the drive answered.
        var probes = new List<(CommCandidate, byte, bool)>();
        // Привод «слышит» только 19200 8E1: на остальных форматах линия молчит.
        var found = CommAutoDetect.Scan(CommAutoDetect.Candidates(), CommAutoDetect.AddressSet(5, true),
            Profile.IdentityRegister,
            c => c.BaudRate == 19200 && c.Parity == Parity.Even ? bus : new TapTransport(null, (_, r) => r),
            timeoutMs: 10, onProbe: (c, a, ok) => probes.Add((c, a, ok)));

        // Scan stops at the first answer, 19200 8E1 at address 1, so the last recorded probe is
        // the successful one.
        Assert.NotNull(found);
        Assert.Equal(new CommCandidate(19200, Parity.Even, 8, StopBits.One), found!.Candidate);
        Assert.Equal(1, found.Address);
        Assert.True(probes[^1].Item3);
        // A cancel callback that returns true makes Scan return null without a result.
        Assert.Null(CommAutoDetect.Scan(CommAutoDetect.Candidates(), CommAutoDetect.AddressSet(1, false),
            Profile.IdentityRegister, _ => bus, isCancelled: () => true));
    }

    [Fact]
    public void BackupSavedLoadedAndRestored()
    {
        var bus = OpenBus();
        var d = Drive(bus, 1);
        var path = Path.Combine(TempDir(), "drive.vbak");
        BackupService.Read(d, "2026-12-14T10:00:00Z").Save(path);
        var backup = DriveBackup.Load(path);
        // 100 raw is 10.0 s at 0.1 s per unit.
        Assert.Equal(100, backup.Values[$"0x{Accel:X4}"]);

        // The value is changed away from the saved one so the restore has something to write.
        d.WriteParameterRaw(Accel, 250);
        var full = BackupService.Restore(d, backup);
        Assert.True(full.Success);
        Assert.Equal(100, d.ReadParameterRaw(Accel));

        d.WriteParameterRaw(Accel, 250);
        // RestoreDelta writes only the parameters that differ, so there is exactly one result, for
        // 22.00.
        var delta = BackupService.RestoreDelta(d, backup);
        Assert.Equal(Accel, Assert.Single(delta.Results).Address);
        Assert.Equal(100, d.ReadParameterRaw(Accel));
    }

    [Fact]
    public void RestoreRollsBackWhenAWriteFails()
    {
        var bus = OpenBus();
        var d = Drive(bus, 1);
        // The backup is taken before the command source is changed to 3, so the restore has to
        // write it.
        var backup = BackupService.Read(d, "");
        d.WriteParameterRaw(CmdSource, 3);
        // Запись 22.01 «теряется»: эхо не приходит, как при обрыве линии.
        var lossy = Drive(new TapTransport(bus, (q, r) => q[1] == 0x06 && q[2] == 22 && q[3] == 1 ? [] : r), 1);

        // The filter drops the reply to any function 0x06 single-register write to 22.01, whose
        // address sits in request bytes 2 and 3. That write fails while the earlier ones succeed.
        var report = BackupService.Restore(lossy, backup);

        // After the failure the earlier writes are undone: the first result is marked rolled back,
        // and the command source is back at 3, its value before the restore.
        Assert.True(report.RolledBack);
        Assert.Equal(WriteStatus.Error, report.Results[^1].Status);
        Assert.Equal(WriteStatus.RolledBack, report.Results[0].Status);
        Assert.Equal(3, d.ReadParameterRaw(CmdSource));

        // Линия пропадает на 22.01 насовсем: откат не прошёл, записанное так и значится записанным.
        var dead = false;
        // |= latches dead on the first write to 22.01, so every later frame, including the
        // rollback writes, gets no reply.
        var cut = Drive(new TapTransport(bus, (q, r) => (dead |= q[1] == 0x06 && q[2] == 22 && q[3] == 1) ? [] : r), 1);
        var lost = BackupService.Restore(cut, backup);
        // The rollback cannot reach the drive, so the report keeps the earlier write marked as
        // written.
        Assert.False(lost.RolledBack);
        Assert.Equal(WriteStatus.Written, lost.Results[0].Status);
    }

    [Fact]
    public void AutoBackupsRotateListAndCompare()
    {
        var bus = OpenBus();
        var d = Drive(bus, 1);
        var dir = TempDir();
        // The explicit timestamps decide the file names and their order.
        var first = AutoBackupService.Create(d, dir, new DateTime(2026, 12, 1, 8, 0, 0));
        d.WriteParameterRaw(Accel, 150);
        var second = AutoBackupService.Create(d, dir, new DateTime(2026, 12, 2, 8, 0, 0));

        // History lists the newest backup first.
        Assert.Equal([second.FileName, first.FileName], AutoBackupService.History(dir).Select(e => e.FileName));
        // Diff compares in display units and yields only the changed parameter: raw 100 and 150
        // become 10.0 and 15.0 s.
        var row = Assert.Single(AutoBackupService.Diff(DriveBackup.Load(first.Path), DriveBackup.Load(second.Path),
            d.Registers, ParameterNames.LoadDefault()));
        Assert.Equal(("22.00", "Время разгона", 10.0, 15.0), (row.Code, row.NameRu, row.ValueA, row.ValueB));

        // Keeping one backup deletes one file, the older one.
        Assert.Equal(1, AutoBackupService.Rotate(dir, keep: 1));
        Assert.Equal(second.FileName, Assert.Single(AutoBackupService.History(dir)).FileName);
    }

    [Fact]
    public void DeviationShowsTheChangedParameterAgainstItsFactoryValue()
    {
        var d = Drive(OpenBus(), 1);
        // An untouched 22.00 matches its factory value and is not listed.
        Assert.DoesNotContain(DeviationReport.Compute(d), x => x.Param.Code == "22.00");
        d.WriteParameterRaw(Accel, 150);
        int calls = 0;
        // The two-argument callback must be called at least once during Compute.
        var dev = Assert.Single(DeviationReport.Compute(d, (_, _) => calls++), x => x.Param.Code == "22.00");
        Assert.Equal((10.0, 15.0), (dev.FactoryValue, dev.CurrentValue));
        Assert.True(calls > 0);
    }

    [Fact]
    public void MapDiagnosticsOverTheSimulator()
    {
        // The master talks to the simulator at address 2.
        var master = new ModbusMaster(OpenBus()) { SlaveAddress = 2 };
        var results = MapDiagnostics.Run(master, Profile, MonitorMap.LoadDefault());
        // Every probe must pass; the label identifies the one that failed.
        Assert.All(results, r => Assert.True(r.IsOk, r.Label));
        Assert.StartsWith("Блок мониторинга читается ЦЕЛИКОМ", MapDiagnostics.Verdict(results));
        Assert.Contains("[OK]  0x0901 Идентификация 09.01: 0x0107 = 263", MapDiagnostics.FormatReport(results));
    }

    [Fact]
    public void MapDiagnosticsVerdictTellsRejectedBlockFromSilence()
    {
        // Only block size and status matter here. A Modbus error carries code 2.
        MapProbeResult R(int count, ProbeStatus s) => new("", 0x100, count, s, s == ProbeStatus.ModbusError ? 2 : 0, "");
        // A 44-word block rejected while single reads pass is reported as rejected, with the
        // Modbus code.
        Assert.Contains("ОТВЕРГНУТО (Modbus 2)", MapDiagnostics.Verdict(
            [R(44, ProbeStatus.ModbusError), R(1, ProbeStatus.Ok), R(1, ProbeStatus.Ok)]));
        // When most probes time out, the verdict names timeout rather than rejection.
        Assert.StartsWith("Большинство проб — таймаут", MapDiagnostics.Verdict(
            [R(44, ProbeStatus.Timeout), R(1, ProbeStatus.Timeout), R(1, ProbeStatus.Ok)]));
        // If single reads fail too, the verdict says the block cannot be read piece by piece.
        Assert.StartsWith("Поштучно НЕ читается", MapDiagnostics.Verdict(
            [R(44, ProbeStatus.ModbusError), R(1, ProbeStatus.ModbusError)]));
    }

    [Fact]
    public void MonitoringBlockOfTheRunningDriveGivesItsSpeed()
    {
        var bus = OpenBus();
        var map = MonitorMap.LoadDefault();
        // Reads the whole monitoring block in one request and takes variable 0, the speed.
        double Speed(byte a) => MonitoringBlock.Parse(
            new ModbusMaster(bus) { SlaveAddress = a }.ReadHolding((ushort)map.BlockBaseAddress, map.BlockWordCount), map)[0].Value;

        // Drive 2 runs at 1050 and drive 1 stands at 0; precision is compared to 0 decimals.
        Assert.Equal(1050, Speed(2), 0);
        Assert.Equal(0, Speed(1), 0);
        Assert.Equal("Скорость вращения", map.Variables[0].NameRu);
    }

    [Fact]
    public void ReferenceTablesLoad()
    {
        // Enum text for the command source with raw value 6.
        Assert.Equal("Панель", EnumCatalog.LoadDefault().TextFor(CmdSource, 6));
        Assert.Equal("Перегрузка по току", FaultTable.LoadDefault().NameRu(4));
        Assert.NotNull(FaultAdvice.LoadDefault().For(4));
        Assert.Equal(3, FaultCases.For(4).Count);
        Assert.Equal("Время разгона", ParameterNames.LoadDefault().Name("22.00"));
        Assert.NotNull(ParamDocs.LoadDefault().For("22.00"));
        var regs = RegisterMap.LoadDefault();
        Assert.Equal("22.00", regs.ByAddress(Accel)!.Code);
        // 31 monitoring variables have a Russian name that differs from their code.
        Assert.Equal(31, MonitorMap.LoadDefault().Variables.Count(v => v.NameRu != v.Code));

        // Factory defaults are built from the parameter docs and the enum catalogue.
        var defaults = FactoryDefaults.Build(regs, ParamDocs.LoadDefault(), EnumCatalog.LoadDefault());
        Assert.Equal((100, true), (defaults[Accel].Raw, defaults[Accel].RawReliable));
        Assert.Equal(6, defaults[CmdSource].Raw);                       // «Панель = [6]»
        Assert.Equal(0, defaults[11 * 256 + 4].Raw);                   // «U/f» по имени варианта
        Assert.False(defaults.ContainsKey(63 * 256 + 0));              // «зависит от модели»
    }

    [Fact]
    public void MasterRetriesBadFramesAndSurfacesDriveExceptions()
    {
        var bus = OpenBus();
        // Flips every bit of the last byte of each non-empty reply, which breaks its CRC.
        var corrupt = new TapTransport(bus, (_, r) => r.Length == 0 ? r : [.. r.Take(r.Length - 1), (byte)(r[^1] ^ 0xFF)]);
        Assert.Throws<InvalidDataException>(() => new ModbusMaster(corrupt) { Retries = 2 }.ReadHoldingOne(Accel));
        // Retries = 2 means three transfers before the error surfaces.
        Assert.Equal(3, corrupt.Transfers);

        var silent = new TapTransport(null, (_, r) => r);
        Assert.Throws<TimeoutException>(() => new ModbusMaster(silent) { Retries = 1 }.ReadHoldingOne(Accel));
        // One retry gives two transfers before the timeout.
        Assert.Equal(2, silent.Transfers);

        var counter = new TapTransport(bus, (_, r) => r);
        // Reading 200 registers gets an exception reply with code 3, and it is not retried: one
        // transfer.
        var ex = Assert.Throws<ModbusException>(() => new ModbusMaster(counter).ReadHolding(Accel, 200));
        Assert.Equal((3, 1), (ex.Code, counter.Transfers));

        // The Modbus CRC-16 of a request that reads one holding register at address 0 from slave
        // 1.
        Assert.Equal(0x0A84, Crc16.Compute([0x01, 0x03, 0x00, 0x00, 0x00, 0x01]));
    }
}
