using System.IO.Ports;

namespace BriteDor.Core.Modbus;

/// <summary>
/// Автоопределение параметров связи с приводом: перебор скоростей, форматов кадра и адресов.
/// Набор «знакомых» скоростей — <see cref="CommonBauds"/>; расширенный <see cref="AllBauds"/>
/// — вторая ступень.
/// </summary>
public static class CommAutoDetect
{
    /// <summary>Знакомый ассортимент: то, что реально встречается на объекте.</summary>
    public static readonly int[] CommonBauds = { 9600, 19200, 38400, 57600, 115200, 4800 };

    /// <summary>Расширенный диапазон — вторая ступень, если знакомый ассортимент не сработал.</summary>
    public static readonly int[] AllBauds = { 9600, 19200, 38400, 57600, 115200, 4800, 230400, 460800, 921600 };

    /// <summary>Форматы кадра (чётность, стоп-биты) в порядке перебора.</summary>
    public static readonly (Parity Parity, StopBits StopBits)[] Formats =
    {
        (Parity.None, StopBits.One),
        (Parity.Even, StopBits.One),
        (Parity.Odd, StopBits.One),
        (Parity.None, StopBits.Two)
    };

    /// <summary>Штатное заводское соединение привода: 9600, 8N1.</summary>
    public static CommCandidate Factory => new(9600, Parity.None, 8, StopBits.One);

    /// <summary>
    /// Все сочетания: для каждого формата из <see cref="Formats"/> — все скорости набора;
    /// битность данных у всех кандидатов одна.
    /// </summary>
    public static IEnumerable<CommCandidate> Candidates(IEnumerable<int>? bauds = null, int dataBits = 8)
    {
        // Copied to an array so a one-pass sequence can be reused for every format.
        var set = (bauds ?? CommonBauds).ToArray();
        // Formats are the outer loop: every baud rate is tried with 8N1 before any other parity is
        // tried.
        foreach (var (parity, stopBits) in Formats)
            foreach (var baud in set)
                yield return new CommCandidate(baud, parity, dataBits, stopBits);
    }

    /// <summary>Набор адресов для перебора. <c>0</c> — широковещательный, ответа не даёт.</summary>
    public static IReadOnlyList<byte> AddressSet(byte primary, bool sweepAll)
    {
        // Without a sweep only one address is tried; broadcast 0 is replaced with 1 because it
        // never gives a reply.
        if (!sweepAll) return new[] { (byte)(primary == 0 ? 1 : primary) };
        var set = new List<byte>(247);
        if (primary != 0) set.Add(primary);
        // A byte loop only to 247 ends normally; 247 is the highest unicast Modbus address. The
        // primary address is tried first and not repeated.
        for (byte a = 1; a <= 247; a++) if (a != primary) set.Add(a);
        return set;
    }

    /// <summary>
    /// Ищет на линии ответивший привод чтением регистра идентификации: для каждого кандидата
    /// открывается транспорт и перебираются адреса. Возвращает первое сочетание, давшее ответ,
    /// либо <c>null</c>, если никто не ответил или перебор отменён.
    /// </summary>
    public static CommScanResult? Scan(
        IEnumerable<CommCandidate> candidates,
        IReadOnlyList<byte> addresses,
        ushort identityRegister,
        Func<CommCandidate, ISerialTransport> transportFactory,
        int timeoutMs = 200,
        Action<CommCandidate, byte, bool>? onProbe = null,
        Func<bool>? isCancelled = null)
    {
        foreach (var candidate in candidates)
        {
            if (isCancelled?.Invoke() == true) return null;
            ISerialTransport? transport = null;
            try
            {
                transport = transportFactory(candidate);
                transport.Open();
                // Retries are set to 0 so each probe costs one timeout: a full sweep of 247
                // addresses at 200 ms takes about 50 s per candidate.
                var master = new ModbusMaster(transport) { TimeoutMs = timeoutMs, Retries = 0 };
                foreach (var addr in addresses)
                {
                    if (isCancelled?.Invoke() == true) return null;
                    master.SlaveAddress = addr;
                    var replied = false;
                    try { master.ReadHoldingOne(identityRegister); replied = true; }
                    catch { /* не ответил по этому формату/адресу */ }
                    onProbe?.Invoke(candidate, addr, replied);
                    // The first reply ends the scan. The finally block still disposes the
                    // transport, so the caller gets the settings, not an open port.
                    if (replied) return new CommScanResult(candidate, addr);
                }
            }
            catch
            {
                // Этот формат недоступен для этого порта — следующий кандидат.
            }
            finally
            {
                try { transport?.Dispose(); } catch { }
            }
        }
        return null;
    }
}
