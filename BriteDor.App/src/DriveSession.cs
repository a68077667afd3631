using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;

namespace BriteDor.App;

/// <summary>Итог подключения: идентификация, серия, состояние и автоматический бэкап.</summary>
public sealed record ConnectInfo(ushort Identity, string Series, DriveStatus Status, AutoBackupEntry Backup, int BackupCount);

/// <summary>
/// Соединение программы с линией: транспорт (порт или симулятор), приводы по адресам, активный
/// привод, команды управления и лог обмена. Обмены идут по одному (опрос работает в фоне),
/// каждый кадр попадает в лог.
/// </summary>
public sealed class DriveSession : IDisposable
{
    private readonly ISerialTransport _inner;
    private readonly LoggedTransport _transport;

    public DriveSession(ISerialTransport transport, byte address, IReadOnlyList<byte> addresses, FrameLog log)
    {
        _inner = transport;
        _transport = new LoggedTransport(transport, log);
        Address = address;
        Addresses = addresses;
    }

    public ControlProfile Profile { get; } = new();
    public RegisterMap Registers { get; } = RegisterMap.LoadDefault();
    public MonitorMap Monitor { get; } = MonitorMap.LoadDefault();

    /// <summary>Адреса приводов на линии (вкладка «Обзор»).</summary>
    public IReadOnlyList<byte> Addresses { get; }

    /// <summary>Адрес активного привода.</summary>
    public byte Address { get; set; }

    public string PortName => _inner.PortName;
    public ModbusMaster Master => MasterFor(Address);
    public DriveController Drive => new(Master, Registers, Profile);

    private ModbusMaster MasterFor(byte address) => new(_transport) { SlaveAddress = address };

    /// <summary>Автоопределение связи: каждый кандидат открывается через <paramref name="open"/>, кадры идут в лог.</summary>
    public static CommScanResult? Scan(Func<CommCandidate, ISerialTransport> open, byte primary, bool sweepAll, FrameLog log,
        Action<CommCandidate, byte, bool>? onProbe = null, Func<bool>? isCancelled = null) =>
        CommAutoDetect.Scan(CommAutoDetect.Candidates(), CommAutoDetect.AddressSet(primary, sweepAll),
            new ControlProfile().IdentityRegister, c => new LoggedTransport(open(c), log), onProbe: onProbe, isCancelled: isCancelled);

    /// <summary>Открыть линию, прочитать активный привод и снять автоматический бэкап в <paramref name="backupsFolder"/>.</summary>
    public ConnectInfo Connect(string backupsFolder)
    {
        if (!_inner.IsOpen) _inner.Open();
        var id = Drive.ReadIdentity();
        var status = ReadStatus(Address);
        var backup = AutoBackupService.Create(Drive, backupsFolder, DateTime.Now);
        return new ConnectInfo(id, DriveModelInfo.Series(FirmwareInfo.Decode(id).Type), status, backup,
            AutoBackupService.History(backupsFolder).Count);
    }

    public DriveStatus ReadStatus(byte address) => DriveStatus.Decode(MasterFor(address).ReadHoldingOne(Profile.StatusRegister));

    public IReadOnlyList<MonitorReading> ReadMonitoring(byte address) =>
        MonitoringBlock.Parse(MasterFor(address).ReadHolding((ushort)Monitor.BlockBaseAddress, Monitor.BlockWordCount), Monitor);

    /// <summary>Слова состояния 6.00–6.07 активного привода: код и сырое слово.</summary>
    public IReadOnlyList<(string Code, ushort Raw)> ReadStatusWords()
    {
        var words = Master.ReadHolding(6 * 256, 8);
        return words.Select((w, i) => ($"6.0{i}", w)).ToList();
    }

    // ── Команды активному приводу (регистры и слова — из ControlProfile) ──
    public void RunForward() => Write(Profile.ControlWordRegister, Profile.CtrlRunForward);
    public void RunReverse() => Write(Profile.ControlWordRegister, Profile.CtrlRunReverse);
    public void Stop() => Write(Profile.ControlWordRegister, Profile.CtrlStop);
    public void SetSetpoint(double percent) => Write(Profile.SetpointRegister0, Profile.EncodeSetpoint(percent));
    public void EmergencyStop(bool engage) => Write(Profile.EmergencyStopRegister, engage ? Profile.EStopEngage : Profile.EStopRelease);

    /// <summary>Толчок: пока кнопка нажата — вращение, отпущена — снятие толчка.</summary>
    public void Jog(bool on)
    {
        if (on) Write(Profile.JogDirRegister, Profile.JogArm);
        Write(Profile.JogRunRegister, on ? Profile.JogOn : Profile.JogOff);
    }

    private void Write(ushort register, ushort value) => Master.WriteSingle(register, value);

    public void Dispose()
    {
        try { _inner.Close(); } catch { /* порт уже закрыт */ }
        _inner.Dispose();
    }
}

/// <summary>Лог обмена: последние <see cref="Capacity"/> кадров, старые первыми.</summary>
public sealed class FrameLog
{
    public const int Capacity = 1000;
    private readonly Queue<FrameLogEntry> _q = new();
    private long _total;        // всего записано с начала работы: окно дописывает только новое

    public void Add(FrameLogEntry e)
    {
        lock (_q)
        {
            _q.Enqueue(e);
            _total++;
            if (_q.Count > Capacity) _q.Dequeue();
        }
    }

    /// <summary>Кадры, записанные после <paramref name="seen"/>-го; <paramref name="seen"/> сдвигается на конец.</summary>
    public IReadOnlyList<FrameLogEntry> Since(ref long seen)
    {
        lock (_q)
        {
            int n = (int)Math.Min(_total - seen, _q.Count);
            seen = _total;
            return _q.Skip(_q.Count - n).ToArray();
        }
    }

    public void Clear()
    {
        lock (_q) _q.Clear();
    }
}

/// <summary>Транспорт программы: обмены строго по одному, каждый кадр — в лог обмена.</summary>
public sealed class LoggedTransport : ISerialTransport
{
    private readonly ISerialTransport _inner;
    private readonly FrameLog _log;

    public LoggedTransport(ISerialTransport inner, FrameLog log)
    {
        _inner = inner;
        _log = log;
    }

    public bool IsOpen => _inner.IsOpen;
    public string PortName => _inner.PortName;
    public void Open() => _inner.Open();
    public void Close() => _inner.Close();
    public void Dispose() => _inner.Dispose();

    public byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs)
    {
        lock (_log)
        {
            var reply = _inner.Transfer(request, expectedResponseLength, timeoutMs);
            _log.Add(new FrameLogEntry(DateTime.Now, request, reply));
            return reply;
        }
    }
}
