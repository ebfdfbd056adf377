/*
 * Immutable export header settings; as a record, equality compares all nine fields, chart and
 * timestamp included.
 */
using App.Core.Domain;

namespace App.Export.Datev;

public sealed record DatevHeader(
    string AdvisorNumber,
    string ClientNumber,
    DateOnly FiscalYearStart,
    int AccountLength,
    DateOnly From,
    DateOnly To,
    string Description,
    ChartOfAccounts Chart,
    DateTime CreatedAt);
