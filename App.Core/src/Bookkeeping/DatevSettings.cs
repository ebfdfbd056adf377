/*
 * Holds the configurable accounts, tax keys and debtor handling that BookingBuilder reads.
 * RevenueAccounts keeps one set per chart, and AccountsFor picks Skr04 or otherwise Skr03.
 * Defaults fill only the standard rate, reverse charge, bank and cash accounts. The rest stay null
 * until set, which BookingBuilder reports as a problem.
 */
using App.Core.Domain;

namespace App.Core.Bookkeeping;

public sealed record RevenueAccounts
{
  public string Standard19        { get; init; }
  public string Standard7         { get; init; }
  public string Standard0         { get; init; }
  public string Kleinunternehmer  { get; init; }
  public string ReverseCharge     { get; init; }
  public string TaxFree           { get; init; }
  public string Bank              { get; init; }
  public string Cash              { get; init; }

  /// <summary>Vorgabewerte für SKR03.</summary>
  public static RevenueAccounts DefaultSkr03 => new()
  { Standard19 = "8400", Standard7 = "8300", ReverseCharge = "8337", Bank = "1200", Cash = "1000" };

  public static RevenueAccounts DefaultSkr04 => new()
  { Standard19 = "4400", Standard7 = "4300", ReverseCharge = "4337", Bank = "1800", Cash = "1600" };
}

public sealed record DatevSettings
{
  public DebtorMode DebtorMode                  { get; init; }
  public string     CollectiveDebtorAccount     { get; init; } = "";
  /// <summary>
  /// Used for every expense booking as the contra account, whatever the supplier.
  /// </summary>
  public string     CollectiveCreditorAccount   { get; init; } = "70000";
  public InputTaxMode InputTaxMode              { get; init; }
  /// <summary>
  /// Read only when InputTaxMode is TaxKey and the expense part carries tax.
  /// </summary>
  public string     TaxKeyInput19               { get; init; } = "9";
  public string     TaxKeyInput7                { get; init; } = "8";
  public bool       ExportPayments              { get; init; } = true;
  public RevenueAccounts Skr03 { get; init; } = RevenueAccounts.DefaultSkr03;
  public RevenueAccounts Skr04 { get; init; } = RevenueAccounts.DefaultSkr04;

  public RevenueAccounts AccountsFor(ChartOfAccounts chart)
    => chart == ChartOfAccounts.Skr04 ? Skr04 : Skr03;
}
