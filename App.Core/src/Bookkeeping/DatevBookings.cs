/*
 * Holds enumerations for bookings: their source, input-tax handling, debtor accounts, check
 * severity and the screen a check refers to.
 */
using App.Core.Domain;

namespace App.Core.Bookkeeping;

public enum BookingSource
{
    Invoice,
    Expense,
    Payment
}

public enum InputTaxMode
{
    TaxKey,
    AutomaticAccount
}

public enum DebtorMode
{
    Individual,
    Collective
}

public enum CheckLevel
{
    Ok,
    Warning,
    Blocking
}

public enum CheckAction
{
    None,
    ShowDrafts,
    ShowExpenses,
    DatevSettings,
    AdvisorSettings,
    ExpenseCategories
}
