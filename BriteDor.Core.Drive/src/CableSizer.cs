/*
 * Defines two positional records that only carry data: the outcome of sizing a cable, and one
 * checklist entry.
 */
using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Units follow the suffixes: A for amperes, Mm2 for square millimetres, V for volts, and Percent
/// for a percentage.
/// </summary>
public sealed record CableResult(double MotorCurrentA, double CableSectionMm2,
    double CableAmpacityA, double BreakerRatingA, double VoltageDropV,
    double VoltageDropPercent, bool VoltageDropOk, IReadOnlyList<string> Advice);

public sealed record ChecklistItem(string Id, string Section, string Text, bool Required);
