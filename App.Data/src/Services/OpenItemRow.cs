using App.Core.Domain;
using App.Core.Payments;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>A read model for an open item: the invoice, its customer, payment state and last reminder.</summary>
public sealed record OpenItemRow(Document Invoice, string CustomerName, PaymentState State, int? LastReminderLevel, DateOnly? LastReminderDate);
