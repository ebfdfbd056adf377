/*
 * Turns invoices, expenses and payments into booking records for the chart of accounts SKR03 or
 * SKR04. Whenever master data needed for an account is missing or invalid, it records a problem
 * instead. Callers create one builder and feed it through AddInvoice, AddExpense and AddPayment in
 * any order, then read Result. The booking and problem lists are the shared state, and these
 * methods only append to them. Accounts come from DebtorAccount, RevenueAccount and the settings.
 * Settings and category accounts pass through Normalize, while individual debtor numbers get their
 * own digit and length rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Core.Domain;

namespace App.Core.Bookkeeping;

/// <summary>
/// Bildet die Buchungssätze auf den Kontenrahmen der Praxis ab. Unbrauchbare
/// Stammdaten führen zu Hinweisen in der Prüfung.
/// </summary>
public sealed class BookingBuilder
{
  private readonly DatevSettings                                _settings;
  private readonly ChartOfAccounts                              _chart;
  /// <summary>
  /// Individual debtor numbers must have exactly this many digits plus one.
  /// </summary>
  private readonly int                                          _accountLength;
  private readonly RevenueAccounts                              _accounts;
  private readonly List<Booking>                  _bookings;
  /// <summary>
  /// The same message can be added many times, once per document or amount. Result removes repeats
  /// with Distinct.
  /// </summary>
  private readonly List<BookingProblem>                         _problems;

  public BookingBuilder(DatevSettings settings, ChartOfAccounts chart, int accountLength)
  {
    _settings        = settings;
    _chart       = chart;
    _accountLength = accountLength;
    // Resolved once, so revenue, bank and cash accounts always belong to the chart passed here.
    _accounts = _settings.AccountsFor(_chart);
    _bookings  = [];
    _problems  = [];
  }

  /// <summary>Ergebnis der Prüfung: Buchungen und die Stammdaten, die fehlen.</summary>
  public BookingResult Result
    => new(_bookings.ToList(), _problems.Distinct().ToList());

  /// <summary>Meldet einen Stammdatenfehler mit der Stelle, an der er behoben wird.</summary>
  private void Problem(string message,
               CheckAction action = CheckAction.DatevSettings)
    => _problems.Add(new BookingProblem(message, action));

  // --------------------------------------------------------------------------
  // Einzelbuchungen
  // --------------------------------------------------------------------------

  public void AddInvoice(Document document, Customer? customer)
  {
    // Resolved once per invoice, so a bad debtor adds at most one problem per invoice, while
    // revenue accounts are looked up per amount.
    string? debtor = DebtorAccount(customer);
    foreach (InvoiceRateAmount amount in InvoiceAmounts.PerRate(document))
    {
      // Zero amounts are skipped before any account lookup, so they never raise a problem.
      if (amount.Gross == 0)
        continue;
      // The revenue lookup runs even when the debtor is null, so both problems are reported for
      // the same amount.
      string? revenue = RevenueAccount(amount);
      if (debtor is null || revenue is null)
        continue;
      // The sign picks the side. A gross of -50 becomes Amount 50 with 'H', and +50 gives 'S'.
      _bookings.Add(new Booking(
          Amount:      Math.Abs(amount.Gross),
          DebitCredit: amount.Gross > 0 ? 'S' : 'H',
          Account:     debtor,
          ContraAccount: revenue,
          TaxKey:      null,
          Date:        document.Date,
          DocumentField1: DatevText.DocumentField(document.Number),
          Text:        DatevText.BookingText(customer?.DisplayName ?? ""),
          CashDiscount: default,
          Source:      BookingSource.Invoice,
          SourceId:    document.Id));
    }
  }

  /// <summary>
  /// Checks run in order: category, cost account, creditor. The first failure adds one problem and
  /// returns, so later gaps stay unreported until it is fixed.
  /// </summary>
  public void AddExpense(Expense expense, ExpenseCategory? category)
  {
    // Used only in the missing-category message. Supplier "Muster" with document "R-17" gives
    // "Muster R-17".
    string supplier = string.IsNullOrWhiteSpace(expense.DocumentNumber)
        ? expense.Supplier
        : $"{expense.Supplier} {expense.DocumentNumber}";

    if (category is null)
    {
      // The date is always formatted as dd.MM.yyyy in de-DE, whatever the current culture.
      Problem(string.Format(CultureInfo.CurrentCulture,
                  App.Core.Resources.Messages.Datev_CategoryMissing, supplier,
                  expense.Date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"))),
              CheckAction.ShowExpenses);
      return;
    }
    string? cost = Normalize(category.AccountFor(_chart));
    if (cost is null)
    {
      Problem(string.Format(CultureInfo.CurrentCulture,
                  App.Core.Resources.Messages.Datev_CategoryAccountMissing, category.Name, ChartName),
              CheckAction.ExpenseCategories);
      return;
    }
    string? creditor = Normalize(_settings.CollectiveCreditorAccount);
    if (creditor is null)
    {
      Problem(App.Core.Resources.Messages.Datev_CreditorMissing);
      return;
    }
    foreach (ExpenseAmount part in expense.Amounts.Where(a => a.Gross != 0))
    {
      string? taxKey = null;
      // A tax key is looked up only in TaxKey mode and only for parts that carry tax; other parts
      // are booked with a null key.
      if (_settings.InputTaxMode == InputTaxMode.TaxKey && part.Tax != 0)
      {
        // Only rates of exactly 7 and 19 map to a key. A part at 5.5 gets null and a problem.
        taxKey = Normalize(part.VatRate == 7 ? _settings.TaxKeyInput7
                   : part.VatRate == 19 ? _settings.TaxKeyInput19
                   : null);
        if (taxKey is null)
        {
          // Ohne passenden BU-Schlüssel bleibt die Steuer unerkannt — der
          // Buchungssatz gilt dann als nicht vorbereitet.
          Problem(string.Format(CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Datev_TaxKeyMissing, Percent(part.VatRate)));
          // Skips only this part, so the other parts of the expense are still booked.
          continue;
        }
      }
      // The cost account is booked against the collective creditor, and a negative gross flips the
      // side to 'H'.
      _bookings.Add(new Booking(
          Amount:      Math.Abs(part.Gross),
          DebitCredit: part.Gross > 0 ? 'S' : 'H',
          Account:     cost,
          ContraAccount: creditor,
          TaxKey:      taxKey,
          Date:        expense.Date,
          DocumentField1: DatevText.DocumentField(expense.DocumentNumber),
          Text:        DatevText.BookingText(expense.Supplier),
          CashDiscount: default,
          Source:      BookingSource.Expense,
          SourceId:    expense.Id));
    }
  }

  public void AddPayment(Payment payment, Document invoice, Customer? customer)
  {
    // Zero or negative payments are dropped silently, with no problem recorded.
    if (payment.Amount <= 0)
      return;

    // Cash uses the cash account, and every other method uses the bank account.
    string? money = Normalize(payment.Method == PaymentMethod.Cash ? _accounts.Cash : _accounts.Bank);
    string? debtor  = DebtorAccount(customer);
    // DebtorAccount has already run and may have added its own problem, so both can be reported. A
    // null debtor then returns without a second message.
    if (money is null)
    {
      Problem(App.Core.Resources.Messages.Datev_MoneyAccountMissing);
      return;
    }
    if (debtor is null)
      return;

    // Always 'S' on the money account against the debtor. A cash discount is passed only when
    // positive, otherwise null.
    _bookings.Add(new Booking(
        Amount:      payment.Amount,
        DebitCredit: 'S',
        Account:     money,
        ContraAccount: debtor,
        TaxKey:      null,
        Date:        payment.Date,
        DocumentField1: DatevText.DocumentField(invoice.Number),
        Text:        DatevText.BookingText(customer?.DisplayName ?? ""),
        CashDiscount: payment.CashDiscount > 0 ? payment.CashDiscount : null,
        Source:      BookingSource.Payment,
        SourceId:    payment.Id));
  }

  // --------------------------------------------------------------------------
  // Abgeleitete Konten
  // --------------------------------------------------------------------------

  private string? DebtorAccount(Customer? customer)
  {
    // With accountLength 4, "10001" is accepted (five digits, first digit 1). "70001" and "1001"
    // fall through to the collective account.
    if (_settings.DebtorMode == DebtorMode.Individual
        && customer?.Number is string number
        && number.Length == _accountLength + 1
        && number.All(char.IsAsciiDigit)
        && number[0] is >= '1' and <= '6')
    {
      return number;
    }
    // Also the fallback in Individual mode when the customer number fails the rule above.
    string? collective = Normalize(_settings.CollectiveDebtorAccount);
    if (collective is not null)
      return collective;

    // In Individual mode the message shows the customer number, or "–" when there is none.
    Problem(_settings.DebtorMode == DebtorMode.Individual
        ? string.Format(CultureInfo.CurrentCulture, App.Core.Resources.Messages.Datev_DebtorInvalid, customer?.Number ?? "–")
        : App.Core.Resources.Messages.Datev_CollectiveDebtorMissing);
    return null;
  }

  private string? RevenueAccount(InvoiceRateAmount amount)
  {
    // The tax case decides first, and the rate matters only for other cases. Any rate besides 19,
    // 7 and 0 yields no account.
    var (account, situation) = amount.TaxCase switch
    {
      TaxCase.Kleinunternehmer => (_accounts.Kleinunternehmer, App.Core.Resources.Messages.Datev_Case_Kleinunternehmer),
      TaxCase.ReverseCharge    => (_accounts.ReverseCharge,    App.Core.Resources.Messages.Datev_Case_ReverseCharge),
      TaxCase.TaxFree          => (_accounts.TaxFree,          App.Core.Resources.Messages.Datev_Case_TaxFree),
      _ => amount.Rate switch
      {
        19 => (_accounts.Standard19, string.Format(CultureInfo.CurrentCulture, App.Core.Resources.Messages.Datev_Case_Rate, "19")),
        7  => (_accounts.Standard7,  string.Format(CultureInfo.CurrentCulture, App.Core.Resources.Messages.Datev_Case_Rate, "7")),
        0  => (_accounts.Standard0,  App.Core.Resources.Messages.Datev_Case_Standard0),
        _  => ((string?)null, string.Format(CultureInfo.CurrentCulture, App.Core.Resources.Messages.Datev_Case_Rate, Percent(amount.Rate))),
      },
    };
    // Kleinunternehmer, TaxFree and Standard0 have no defaults, so they report a problem here
    // until they are configured.
    string? normalized = Normalize(account);
    if (normalized is null)
      Problem(string.Format(CultureInfo.CurrentCulture, App.Core.Resources.Messages.Datev_RevenueAccountMissing, situation, ChartName));
    return normalized;
  }

  /// <summary>
  /// Any chart other than Skr04 counts as SKR03, matching AccountsFor.
  /// </summary>
  private string ChartName => _chart == ChartOfAccounts.Skr04 ? "SKR04" : "SKR03";

  /// <summary>
  /// 19 gives "19" and 5.5 gives "5,5".
  /// </summary>
  private static string Percent(decimal rate)
    => rate.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));

  /// <summary>
  /// Ein Sachkonto: ausschließlich Ziffern, nicht <c>0</c>, höchstens
  /// neun Stellen.
  /// </summary>
  public static string? Normalize(string? account)
  {
    // " 8400 " gives "8400". "0000", "84a0" and ten-digit strings give null.
    string? trimmed = account?.Trim();
    return !string.IsNullOrEmpty(trimmed) && trimmed.Length <= 9
        && trimmed.All(char.IsAsciiDigit) && !trimmed.All(c => c == '0')
        ? trimmed
        : null;
  }
}
