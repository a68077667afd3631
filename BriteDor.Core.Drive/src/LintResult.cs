namespace BriteDor.Core.Drive;

/// <summary>Статическая проверка значения установки на валидность.</summary>
public enum LintLevel
{
    /// <summary>Значение в допустимом диапазоне и непротиворечиво.</summary>
    Ok,

    /// <summary>Несоответствие соседним параметрам или типу двигателя — рекомендация.</summary>
    Warning,

    /// <summary>Значение вне диапазона типа или запрещённо безопасным двигателем — блокируем.</summary>
    Error,
}

/// <summary>Результат линтера: уровень и человекочитаемое описание (кроме Ok).</summary>
public sealed record LintResult(LintLevel Level, string Message)
{
    /// <summary>Нормальный результат без замечаний.</summary>
    public static readonly LintResult Ok = new(LintLevel.Ok, "");

    /// <summary>True для Warning и Error — т. е. есть что показать пользователю.</summary>
    public bool IsProblem => Level != LintLevel.Ok;
}
