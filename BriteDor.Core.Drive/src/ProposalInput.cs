using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>Входные данные для формирования КП.</summary>
public sealed class ProposalInput
{
    /// <summary>
    /// All fields start as empty strings or empty lists, so they are never null unless a caller
    /// sets them to null.
    /// </summary>
    public string Customer = "";
    public string ObjectName = "";
    public string Manager = "";
    public string DateText = "";
    public string Notes = "";
    public List<ProposalItem> Items = new();
    public List<(string Param, string Value)> SelectionFacts = new();
    /// <summary>Расчёт экономии на одной/нескольких строках (если есть данные).</summary>
    public string EnergySummary = "";
}

/// <summary>Строка КП: позиция, количество и цена за штуку.</summary>
public sealed record ProposalItem(string Name, int Quantity, double PriceRub);
