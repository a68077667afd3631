/*
 * Immutable input record for choosing a drive; power factor defaults to 0.8 and efficiency to 0.9.
 */
using System.Text.Json;

namespace BriteDor.Core.Drive;

public sealed record SelectionRequest(
    double MotorKw,
    double MotorCurrentA,
    double MainsVoltageV,
    int RequiredTorquePercent,
    double CableLengthM,
    bool FrequentBraking,
    double CosPhi = 0.8,
    double Efficiency = 0.9);

