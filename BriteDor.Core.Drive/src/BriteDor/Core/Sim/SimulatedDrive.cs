using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;

namespace BriteDor.Core.Sim;

/// <summary>
/// Проверочный симулятор Nortavel: позволяет без железа проверить команды-кнопки,
/// опрос, расшифровку, CSV и графики. Данные правдоподобные, но синтетические.
/// </summary>
public sealed class SimulatedDrive : ISerialTransport
{
    private readonly ControlProfile _p;
    private readonly MonitorMap _map;
    // Рассчитанные заводские значения (индекс → сырое слово): за адреса параметров отдаются
    // им же, пока их не перезаписали записью регистра.
    private readonly Dictionary<ushort, ushort> _defaults;
    /// <summary>
    /// Fixed seed: the noise sequence repeats from run to run, so recorded telemetry and charts can
    /// be reproduced.
    /// </summary>
    private readonly Random _rnd = new(12345);

    public byte SlaveAddress { get; set; } = 1;
    private bool _open;

    private bool _running;
    /// <summary>Пуск (команда «Вперёд/Назад») защёлкнут: JOG не снимает работу, пока не сказано «Стоп».</summary>
    private bool _runLatched;
    private bool _jog;
    private int _dir = 1;
    private double _targetPct;   // задание, %, со знаком
    private double _targetRpm;   // задание в об/мин со знаком
    private double _speedRpm;    // фактическая скорость
    private double _tempC = 30;
    private DateTime _last = DateTime.UtcNow;

    private readonly Dictionary<ushort, ushort> _regs = new();

    public SimulatedDrive(ControlProfile profile, MonitorMap map,
        IReadOnlyDictionary<ushort, ushort>? factoryDefaults = null)
    {
        _p = profile;
        _map = map;
        // Copied so register writes and later changes to the caller's dictionary do not affect
        // each other.
        _defaults = factoryDefaults is null ? new() : factoryDefaults.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var kv in _defaults) _regs[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Код инжектированной аварии. Записи в регистры аварию не снимают — только
    /// <see cref="ClearInjectedFault"/>.
    /// </summary>
    public const int InjectedFaultCode = 4;

    public bool FaultInjected { get; private set; }

    /// <summary>
    /// Инжекция аварии (проверочный сценарий): привод встаёт, в слове состояния
    /// взводится флаг аварии.
    /// </summary>
    public void RaiseFault()
    {
        FaultInjected = true;
        _running = false;
        _runLatched = false;
    }

    /// <summary>Явный сброс аварии — только через него (см. <see cref="InjectedFaultCode"/>).</summary>
    public void ClearInjectedFault() => FaultInjected = false;

    /// <summary>Привод работает: пуск и сохранённое задание — для демо-стенда.</summary>
    public void PresetRunning(double percent)
    {
        _running = true;
        _runLatched = true;
        _dir = 1;
        _targetPct = Math.Clamp(percent, -100, 100);
        // The setpoint register is stored too, so reading it back matches the speed the drive
        // starts at.
        _regs[_p.SetpointRegister0] = _p.EncodeSetpoint(_targetPct);
        // Speed starts already at target (e.g. 70 % of MaxRpm), so the first Tick does not show a
        // ramp.
        _speedRpm = Math.Abs(_targetPct) / 100 * _p.MaxRpm;
        _tempC = 60;
    }

    public bool IsOpen => _open;
    public string PortName => "СИМУЛЯТОР";

    public void Open() => _open = true;
    public void Close() => _open = false;
    public void Dispose() { }

    public byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs)
    {
        if (request.Length < 8) return [];   // короткие запросы не поддерживаем
        var slave = request[0];
        var func = request[1];
        var addr = (ushort)((request[2] << 8) | request[3]);
        var val = (ushort)((request[4] << 8) | request[5]);
        // Широковещательный кадр (адрес 0) адресован этому узлу; адресный — только при совпадении,
        // иначе на общей шине отвечали бы все узлы сразу.
        if (slave != SlaveAddress && slave != 0) return [];

        // Speed and temperature are brought up to date before the reply, so every read reflects
        // the time since the last frame.
        Tick();

        return func switch
        {
            0x03 => Read03(addr, val),
            0x06 => Write06(request, addr, val),
            0x42 => Factory42(request),
            _ => Exception(func, 0x01)
        };
    }

    /// <summary>Функция 0x42: подфункция — младший байт адреса, индекс — в поле данных, ответ 6 байт и CRC.</summary>
    private byte[] Factory42(byte[] request)
    {
        // Sub-function 1 falls back to the synthetic value (index·7) mod 120 if the index has no
        // factory value.
        var sub = request[3];
        // 1-я подфункция отдаёт рассчитанное заводское значение параметра по индексу;
        // 2-я — ноль на все индексы, 3-я и прочие — синтетические значения по индексу.
        var index = (ushort)((request[4] << 8) | request[5]);
        var data = sub == 1 && _defaults.TryGetValue(index, out var def)
            ? def
            : (ushort)(sub switch { 2 => 0x0000, 3 => 300 + (index * 7) % 120, _ => (index * 7) % 120 });
        return WithCrc([SlaveAddress, 0x42, 0x00, sub, (byte)(data >> 8), (byte)data]);
    }

    private byte[] Read03(ushort addr, ushort count)
    {
        // 125 is the most registers one Modbus 0x03 response can carry (250 data bytes); a count
        // outside 1..125 gives exception code 3.
        if (count == 0 || count > 125) return Exception(0x03, 0x03);

        var words = new ushort[count];
        // The block is built once per request, so all words in one read come from the same
        // snapshot, noise included.
        var block = BuildMonitorBlock();
        for (var i = 0; i < count; i++)
        {
            var word = (ushort)(addr + i);
            // The monitor block takes priority over the status and identity registers if their
            // addresses overlap.
            if (word >= _map.BlockBaseAddress && word < _map.BlockBaseAddress + block.Length)
                words[i] = block[word - _map.BlockBaseAddress];
            else if (word == _p.StatusRegister)
                words[i] = BuildStatusWord();
            else if (word == _p.IdentityRegister)
                words[i] = 263;
            else if (word == _p.FaultCodeRegister)
                words[i] = FaultInjected ? (ushort)InjectedFaultCode : (ushort)0;
            else
                // Прочие адреса: записанные или заводские значения параметров.
                words[i] = _regs.GetValueOrDefault(word);
        }

        // The byte count fits one byte because count ≤ 125 (at most 250).
        var payload = new List<byte> { SlaveAddress, 0x03, (byte)(count * 2) };
        foreach (var w in words) { payload.Add((byte)(w >> 8)); payload.Add((byte)w); }
        return WithCrc(payload.ToArray());
    }

    private byte[] Write06(byte[] request, ushort addr, ushort value)
    {
        // Every written value is stored, so a read returns it even for registers with no side
        // effect. The injected fault is left as is.
        _regs[addr] = value;

        if (addr == _p.SetpointRegister0)
        {
            // Only the stored target changes; the drive speeds up on the next Tick, and only while
            // it is running.
            _targetPct = _p.DecodeSetpoint(value);
        }
        else if (addr == _p.ControlWordRegister)
        {
            ApplyControlWord(value);
        }
        else if (addr == _p.JogRunRegister)
        {
            _jog = value != 0;
            if (_jog) _running = true;
            else if (!_runLatched) _running = false;   // пуск командой сохранён: JOG не снимает работу
        }
        else if (addr == _p.EmergencyStopRegister && value == _p.EStopEngage)
        {
            _running = false;
            _runLatched = false;
            _jog = false;
            _targetPct = 0;
        }

        // Function 0x06 replies by echoing the request frame unchanged.
        return (byte[])request.Clone();   // эхо
    }

    private byte[] Exception(byte func, byte code) =>
        WithCrc([SlaveAddress, (byte)(func | 0x80), code]);

    private void ApplyControlWord(ushort w)
    {
        // Control-word values that match no command are stored but change no state.
        if (w == _p.CtrlRunForward) { _running = true; _runLatched = true; _dir = 1; }
        else if (w == _p.CtrlRunReverse) { _running = true; _runLatched = true; _dir = -1; }
        else if (w == _p.CtrlStop) { _running = false; _runLatched = false; }
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // dt is capped at 1 s, so a long pause between polls gives one bounded step instead of a
        // jump, and a clock step backwards gives zero.
        var dt = Math.Clamp((now - _last).TotalSeconds, 0, 1);
        _last = now;

        // Цель скорости: при JOG — фиксированные 12 %, иначе модуль задания.
        var commandPct = _jog ? 12.0 : Math.Abs(_targetPct);
        _targetRpm = _running ? commandPct / 100.0 * _p.MaxRpm * _dir : 0;
        // First-order lag with a 0.4 s time constant: in a 0.1 s step speed covers 25 % of the
        // remaining gap; from dt ≥ 0.4 s it reaches the target at once.
        _speedRpm += (_targetRpm - _speedRpm) * Math.Min(1, dt * 2.5);

        var targetTemp = _running ? 60 : 30;
        // Temperature moves much more slowly: a 1 s step covers 5 % of the gap, e.g. from 30 °C
        // toward 60 °C it rises to 31.5 °C.
        _tempC += (targetTemp - _tempC) * Math.Min(1, dt * 0.05);
    }

    private ushort BuildStatusWord()
    {
        ushort w = 0x0000;
        if (_open) w |= 0x0001;        // STATE_READY
        if (_running) w |= 0x0004;     // STATE_RUNNING
        // With no command both speeds are zero, so a stopped drive also reports that speed is
        // reached.
        if (Math.Abs(_speedRpm - _targetRpm) < 5) w |= 0x0100;   // STATE_ACHIEVED_SPEED
        if (Math.Abs(_speedRpm) < 1) w |= 0x2000;                // нулевая скорость
        if (_dir < 0) w |= 0x4000;     // вращение назад
        if (FaultInjected) w |= 0x8000;     // инжектированная авария
        return w;
    }

    private ushort[] BuildMonitorBlock()
    {
        var words = new ushort[_map.BlockWordCount];
        // Доля рабочего диапазона скорости (0..1).
        var rangeFrac = Math.Abs(_speedRpm) / _p.MaxRpm;
        // Torque is not zero at standstill: an idle value of about 0.1 N·m with noise.
        var torqueNm = _running ? rangeFrac * 9.5 + Noise(0.2) : 0.1 + Noise(0.05);

        foreach (var v in _map.Variables)
        {
            // Indexes with no case here (15–17, 26, 29 and above 30) are written as 0.
            double eng = v.Index switch
            {
                0 => _speedRpm,                                     // скорость, со знаком
                1 => _speedRpm / _p.MaxRpm * 50,                    // % требуемого вращ. момента
                2 => 540 + Noise(2),                                // напряжение звена, В
                3 => torqueNm,                                      // тек. вращающий момент, Н·м
                4 => rangeFrac * 100,                               // загрузка, %
                5 => _tempC,                                        // t радиатора, °C
                6 => _tempC - 2,                                    // t платы, °C
                7 => 45 + Noise(1),                                 // t в отсеке, °C
                8 => 8 + Noise(0.5),                                // фактическая частота ШИМ, кГц
                9 => _tempC + 15,                                   // t обмотки статора, °C
                10 => torqueNm * 12,                                // нагрузка на вал, %
                11 => 25 + rangeFrac * 40,                          // мощность потерь, Вт
                12 => _speedRpm / _p.MaxRpm * 50 * 0.03,            // ток выхода, А
                13 => 80 + Noise(1),                                // мощность на выходе
                14 => _running ? _speedRpm * 10 : 0,                // фактическая частота вращения
                18 => _running ? _speedRpm * 100 : 0,               // импульсы энкодера, растут с оборотами
                19 => 50 + Noise(0.05),                             // частота ШИМ, кГц
                20 => 380 + Noise(1),                               // линейное U, В
                21 => _running ? 380 * rangeFrac : 0,               // выходное U, В
                22 => rangeFrac * 100 * _dir,                       // % требуемого задания момента, со знаком
                23 => _tempC + 10,                                  // t IGBT, °C
                24 => _speedRpm,                                    // N сравнения (об/мин)
                25 => 5 + Noise(0.5),                               // T внутренний, °C
                27 => 0.92,                                         // η (коэфф. полезн. действия)
                28 => torqueNm * 0.38 * _dir,                       // Iq тока, А, со знаком
                30 => rangeFrac * 95,                               // мощность на рассеивание, %
                _ => 0
            };

            WriteVar(words, v, eng);
        }

        return words;
    }

    private static void WriteVar(ushort[] block, MonitorVariable v, double eng)
    {
        // Scale 0 means the value is used as is, to avoid division by zero. Example: 1234.5 rpm
        // with Scale 0.1 gives raw 12345.
        var raw = (int)Math.Round(v.Scale == 0 ? eng : eng / v.Scale);
        if (v.WordCount == 2)
        {
            // A two-word value that would run past the end of the block is skipped completely, so
            // no half-written value appears.
            if (v.WordOffset + 1 >= block.Length) return;
            // Two-word values go high word first; negative values keep their two's-complement
            // bits.
            block[v.WordOffset] = (ushort)((raw >> 16) & 0xFFFF);
            block[v.WordOffset + 1] = (ushort)(raw & 0xFFFF);
        }
        else if (v.WordOffset < block.Length)
        {
            // Single-word values are clamped to −32768..32767 so they do not wrap around: 40000
            // becomes 32767.
            block[v.WordOffset] = (ushort)(short)Math.Clamp(raw, short.MinValue, short.MaxValue);
        }
    }

    private double Noise(double amp) => (_rnd.NextDouble() - 0.5) * 2 * amp;

    private static byte[] WithCrc(byte[] payload)
    {
        var crc = Crc16.Compute(payload);
        var full = new byte[payload.Length + 2];
        Array.Copy(payload, full, payload.Length);
        // Modbus RTU sends the CRC low byte first.
        full[^2] = (byte)(crc & 0xFF);
        full[^1] = (byte)(crc >> 8);
        return full;
    }
}
