using BriteDor.Core.Registry;

namespace BriteDor.Core.Drive;

/// <summary>
/// Derived terminal layout: which I/O the user actually HAS, by model. Pure data
/// (the UI renders it; nothing here touches hardware or WinForms).
/// </summary>
public sealed record TerminalLayout(DriveSeries Series, string Title,
    int DiCount, int AiCount, int AoCount, int DoCount, int RelayCount,
    int PulseDi,                    // terminal that takes pulse (>30 kHz) / encoder input; 0 = none
    string Sto,                     // "Only" | "Plus" | "Plus+Y/N" | ""
    string Encoder,                 // "" | "Standard" | "Advanced" (Advanced adds Z)
    bool PositionPulse,             // true = the dedicated 3-wire position-loop encoder port exists (ET-840*)
    bool BipolarAi,                 // AI1/AI2 accept both polarities (-/+ names)
    bool Ext24,                     // 24VE external 24 V terminal (control supply backup on 7.5-22 kW)
    bool DiEncoderShared = false,   // ET-850-INV: DI6/DI7 double as encoder Z/S2
    string[]? EncoderPins = null);  // Advanced ABZ pin names in order, where they DIFFER from A1/B1/Z1
                                    // (ET-830-INV: W11-13 = I6/I7/Z1). null = the schema's A1/B1/Z1.

public sealed record TerminalItem(string Label, ushort Address, string Function,
    bool Assigned, bool HasData, bool Info = false);  // Info: classification in blue, not state

/// <summary>
/// Record equality compares Items by reference, not by contents, so two sections with equal items
/// in separate lists are not equal. Reuse the same list instance when comparing or deduplicating
/// sections. Left defaults to true, so a section is built with Left false only when its caller
/// passes false explicitly.
/// </summary>
public sealed record TerminalSection(string Title, IReadOnlyList<TerminalItem> Items, bool Left = true);

/// <summary>What the design should show for a specific model. The notes carry the per-drive
/// hardware differences a pure function count misses (relay sizing, AI2 pulse-or-voltage,
/// the 55->75 kW encoder switch, absent PLC relays).</summary>
public sealed record TerminalView(string Title, IReadOnlyList<TerminalSection> Sections,
    IReadOnlyList<string> Notes);
