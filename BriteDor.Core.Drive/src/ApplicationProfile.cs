using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Industry/application-specific configuration profile.
/// Each profile provides recommended parameter values for common drive applications.
/// </summary>
public sealed record ApplicationProfile(
    ApplicationKind Kind,
    string Name,
    string Description,
    IReadOnlyList<AppRecommendation> Recommendations
);

/// <summary>
/// Individual parameter recommendation for a profile.
/// </summary>
public sealed record AppRecommendation(
    string Title,
    string ParamCode,
    string RecommendedValue,
    string Reason
);

/// <summary>Тип механизма, под который подобран профиль.</summary>
public enum ApplicationKind { Pump, Fan, Conveyor, HoistCrane, Compressor }
