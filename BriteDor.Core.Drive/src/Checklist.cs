namespace BriteDor.Core.Drive;

/// <summary>Состояние пункта чек-листа. Unverified — проверку пропустили.</summary>
public enum ChecklistState
{
    /// <summary>
    /// NotChecked is first, so a new ChecklistEntry defaults to it.
    /// </summary>
    NotChecked,
    Passed,
    Failed,
    Unverified
}

/// <summary>Запись чек-листа по одному пункту: состояние и комментарий пользователя.</summary>
public sealed class ChecklistEntry
{
    public ChecklistState State { get; set; }
    public string Comment { get; set; } = "";

    public ChecklistEntry() { }
}
