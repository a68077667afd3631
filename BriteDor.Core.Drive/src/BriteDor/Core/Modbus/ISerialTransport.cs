namespace BriteDor.Core.Modbus;

/// <summary>
/// Канал обмена кадрами Modbus RTU: последовательный порт или симулятор.
/// Один вызов <see cref="Transfer"/> — один запрос и один ответ.
/// </summary>
public interface ISerialTransport : IDisposable
{
    bool IsOpen { get; }
    string PortName { get; }
    void Open();
    void Close();

    /// <summary>
    /// Отправляет кадр и ждёт ответ ожидаемой длины не дольше <paramref name="timeoutMs"/>.
    /// Пустой массив — никто не ответил.
    /// </summary>
    byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs);
}
