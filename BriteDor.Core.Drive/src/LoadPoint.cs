/*
 * Immutable value pair that holds a speed fraction and a time fraction.
 */
using System.Text.Json;

namespace BriteDor.Core.Drive;

public sealed record LoadPoint(double SpeedFrac, double TimeFrac);
