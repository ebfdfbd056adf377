/*
 * Builds a stable fingerprint of a document's content by serializing a chosen set of its fields
 * and lines to compact JSON, then hashing that text with SHA-256. Dates use a fixed yyyy-MM-dd
 * form and decimals pass through Normalize, so values that only differ in scale give the same
 * hash. Sequence, deduction and correction data are appended only when present. A separate method
 * hashes raw file bytes in the same lowercase hex form.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using App.Core.Domain;

namespace App.Core.Documents;

public static class DocumentHash
{
	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = false
	};

	public static string Compute(Document d)
	{
		// Lines are sorted by Position so the hash depends on their order rather than on how the
		// collection was loaded.
		var bag = new
		{
			d.Id,
			d.Type,
			d.Kind,
			d.Number,
			Date = d.Date.ToString("yyyy-MM-dd"),
			ServiceDate = d.ServiceDate?.ToString("yyyy-MM-dd"),
			ServicePeriodStart = d.ServicePeriodStart?.ToString("yyyy-MM-dd"),
			ServicePeriodEnd = d.ServicePeriodEnd?.ToString("yyyy-MM-dd"),
			d.CustomerId,
			d.CustomerSnapshotJson,
			d.CompanySnapshotJson,
			d.SiteText,
			d.Subject,
			d.IntroText,
			d.ClosingText,
			d.PaymentTermDays,
			d.CashDiscountDays,
			CashDiscountPercent = Normalize(d.CashDiscountPercent),
			DocumentDiscountPercent = Normalize(d.DocumentDiscountPercent),
			d.PredecessorId,
			d.TaxCase,
			d.ShowLaborCosts35a,
			d.ShowRetentionNotice,
			d.ShowExemptionCertificate,
			d.InvoiceFormat,
			ValidUntil = d.ValidUntil?.ToString("yyyy-MM-dd"),
			NetTotal = Normalize(d.NetTotal),
			TaxTotal = Normalize(d.TaxTotal),
			GrossTotal = Normalize(d.GrossTotal),
			LaborCosts35aGross = Normalize(d.LaborCosts35aGross),
			Lines = d.Lines
				.OrderBy(l => l.Position)
				.Select(l => new
				{
					l.Position,
					l.Kind,
					l.ItemType,
					l.ShortText,
					l.LongText,
					Quantity = Normalize(l.Quantity),
					l.UnitName,
					l.UnitCode,
					UnitPrice = Normalize(l.UnitPrice),
					DiscountPercent = Normalize(l.DiscountPercent),
					VatRate = Normalize(l.VatRate),
					LaborAmountNet = Normalize(l.LaborAmountNet),
					LineNet = Normalize(l.LineNet)
				})
		};
		var basis = JsonSerializer.Serialize(bag, Options);

		// When a document has no sequence and no deductions, nothing is appended and the basis is
		// the first JSON alone. Deductions are sorted by date, then ordinal number, then
		// descending VAT rate, giving one fixed order.
		if (d.Sequence is not null || d.Deductions.Count > 0)
		{
			basis += JsonSerializer.Serialize(new
			{
				d.Sequence,
				Deductions = d.Deductions
					.OrderBy(x => x.Date)
					.ThenBy(x => x.Number, StringComparer.Ordinal)
					.ThenByDescending(x => x.VatRate)
					.Select(x => new
					{
						x.ReferencedDocumentId,
						x.Number,
						Date = x.Date.ToString("yyyy-MM-dd"),
						VatRate = Normalize(x.VatRate),
						Net = Normalize(x.Net),
						Tax = Normalize(x.Tax)
					})
			}, Options);
		}

		// CorrectionOfId is appended only when it is set.
		if (d.CorrectionOfId is not null)
		{
			basis += JsonSerializer.Serialize(new { d.CorrectionOfId }, Options);
		}

		// SHA-256 over the UTF-8 bytes yields 32 bytes, which become a 64-character lowercase hex
		// string.
		return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
	}

	public static string ComputeFile(byte[] content)
		=> Convert.ToHexStringLower(SHA256.HashData(content));

	/// <summary>
	/// Drops trailing zeros and uses a dot separator whatever the current culture, so 19.00m and
	/// 19m both give "19" and 1.50m gives "1.5". Digits past the twelfth decimal place are rounded
	/// away, and null stays null.
	/// </summary>
	private static string? Normalize(decimal? value)
		=> value?.ToString("0.############", CultureInfo.InvariantCulture);
}
