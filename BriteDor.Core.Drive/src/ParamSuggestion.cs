namespace BriteDor.Core.Drive;

/// <summary>Одна рекомендация по настройке параметра привода.</summary>
///
/// <param name="Code">Код параметра.</param>
///
/// <param name="Value">Рекомендуемое значение.</param>
public sealed record ParamSuggestion(string Code, string Value, string Reason);
