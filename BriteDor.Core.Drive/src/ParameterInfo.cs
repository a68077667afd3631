/*
 * Describes one drive parameter and converts between its raw register word and a display value
 * through ScaleSpec, always treating the word as signed 16-bit.
 */
namespace BriteDor.Core.Drive;

/// <summary>Описание одного параметра: где он, какой тип/масштаб, можно ли писать.</summary>
public sealed class ParameterInfo
{
    public int Group { get; }
    public int Index { get; }
    public string Code { get; }
    public ushort Address { get; }
    public ScaleSpec Scale { get; }
    public string Access { get; }       // "R/W" или "R"
    public string Functions { get; }
    public string DebugUi { get; }

    public ParameterInfo(int group, int index, string code, ushort address, ScaleSpec scale, string access, string functions, string debugUi, string unit = "")
    {
        Group = group; Index = index; Code = code; Address = address; Scale = scale; Access = access; Functions = functions; DebugUi = debugUi; Unit = unit;
    }

    /// <summary>Ед. измерения (например "А","Гц","сек").</summary>
    public string Unit { get; }

    /// <summary>
    /// Access is checked by letter, so "R/W" gives both flags and "R" only Readable.
    /// </summary>
    public bool Writable => Access.Contains('W');
    public bool Readable => Access.Contains('R');

    /// <summary>
    /// The raw word is reinterpreted as int16 before scaling, so 0xFFFF is scaled as -1.
    /// </summary>
    public double ToDisplay(ushort raw) => Scale.ToDisplay(Num.Signed16(raw));
    public ushort FromDisplay(double display)
    {
        var v = Scale.FromDisplay(display);
        // Keeps the value within -32768..32767 before the cast. A result of 40000 is stored as
        // 0x7FFF, and -1 becomes 0xFFFF.
        v = Math.Clamp(v, short.MinValue, short.MaxValue);
        return unchecked((ushort)(short)v);
    }
    public string Format(ushort raw) => $"{ToDisplay(raw):0.###}  (0x{raw:X4})";
}
