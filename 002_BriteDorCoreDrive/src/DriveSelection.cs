using System.Text.Json;

namespace BriteDor.Core.Drive;

/// <summary>
/// Omitted CosPhi and Efficiency default to 0.8 and 0.9.
/// </summary>
public sealed record SelectionRequest(
    double MotorKw,
    double MotorCurrentA,
    double MainsVoltageV,
    int RequiredTorquePercent,
    double CableLengthM,
    bool FrequentBraking,
    double CosPhi = 0.8,
    double Efficiency = 0.9);

/// <summary>
/// Record equality compares Options and Warnings by reference, not by content.
/// </summary>
public sealed record SelectionResult(
    DriveModel Drive,
    double MotorA,
    double RequiredA,
    double MarginPercent,
    bool SteppedUpForTorque,
    System.Collections.Generic.IReadOnlyList<string> Options,
    System.Collections.Generic.IReadOnlyList<string> Warnings);
