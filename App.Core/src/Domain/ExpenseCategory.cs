/*
 * Describes an expense category with optional SKR03 and SKR04 account numbers, a default VAT rate
 * of 19 and a sort order.
 */
namespace App.Core.Domain;

public sealed class ExpenseCategory : Entity
{
    public string Name { get; set; } = "";
    public string? AccountSkr03 { get; set; }
    public string? AccountSkr04 { get; set; }
    public decimal DefaultVatRate { get; set; } = 19m;
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }

    /// <summary>
    /// Any chart other than Skr04 yields the SKR03 account.
    /// </summary>
    public string? AccountFor(ChartOfAccounts chart) =>
        chart == ChartOfAccounts.Skr04 ? AccountSkr04 : AccountSkr03;
}
