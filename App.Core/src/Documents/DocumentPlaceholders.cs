/*
 * Fills text templates with document data formatted for German output. For builds the placeholder
 * map for a document, and Render passes it to TextTemplateRenderer. RenderMonthClosing uses a
 * smaller map with the month label and company names only. Greeting picks a salutation text from
 * the customer's salutation and last name.
 */
using System.Globalization;

using App.Core.Domain;
using App.Core.Resources;
using App.Core.Templates;

namespace App.Core.Documents;

public static class DocumentPlaceholders
{
	public static readonly CultureInfo DocumentCulture = CultureInfo.GetCultureInfo("de-DE");

	/// <summary>
	/// Dates render as dd.MM.yyyy and the amount in de-DE form, e.g. 1234.5 becomes "1.234,50 €". A
	/// missing customer yields empty name and number fields, and an unnumbered document shows the
	/// draft number text.
	/// </summary>
	public static IReadOnlyDictionary<string, string> For(Document document, CompanyProfile company, Customer? customer, decimal gross)
		=> new Dictionary<string, string>
		{
			["Kunde.Name"] = customer?.DisplayName ?? "",
			["Kunde.Anrede"] = Greeting(customer),
			["Kunde.Nummer"] = customer?.Number ?? "",
			["Dokument.Nummer"] = document.Number ?? DocumentTexts.DraftNumber,
			["Dokument.Datum"] = document.Date.ToString("dd.MM.yyyy", DocumentCulture),
			["Betrag"] = gross.ToString("#,##0.00 €", DocumentCulture),
			["Fälligkeit"] = document.DueDate.ToString("dd.MM.yyyy", DocumentCulture),
			["Firma.Name"] = company.Name,
			["Firma.Inhaber"] = string.IsNullOrWhiteSpace(company.OwnerName) ? company.Name : company.OwnerName
		};

	public static string Render(string template, Document document, CompanyProfile company, Customer? customer, decimal gross)
		=> TextTemplateRenderer.Render(template, For(document, company, customer, gross));

	public static string RenderMonthClosing(string template, CompanyProfile company, string monthLabel)
		=> TextTemplateRenderer.Render(template, new Dictionary<string, string>
		{
			["Monat"] = monthLabel,
			["Firma.Name"] = company.Name,
			["Firma.Inhaber"] = string.IsNullOrWhiteSpace(company.OwnerName) ? company.Name : company.OwnerName
		});

	/// <summary>
	/// Returns the generic greeting when there is no customer or the trimmed last name is empty.
	/// </summary>
	public static string Greeting(Customer? customer)
	{
		var lastName = customer?.LastName?.Trim();
		var salutation = customer?.Salutation?.Trim() ?? "";

		if (string.IsNullOrEmpty(lastName))
			return DocumentTexts.Greeting_Generic;

		// Salutations are trimmed and compared case-insensitively with the three resource texts,
		// and the last name is formatted into the matching greeting. Any other salutation falls
		// back to the generic greeting.
		if (salutation.Equals(DocumentTexts.Salutation_Female, StringComparison.OrdinalIgnoreCase))
			return string.Format(DocumentCulture, DocumentTexts.Greeting_Female, lastName);
		if (salutation.Equals(DocumentTexts.Salutation_Male, StringComparison.OrdinalIgnoreCase))
			return string.Format(DocumentCulture, DocumentTexts.Greeting_Male, lastName);
		if (salutation.Equals(DocumentTexts.Salutation_Family, StringComparison.OrdinalIgnoreCase))
			return string.Format(DocumentCulture, DocumentTexts.Greeting_Family, lastName);

		return DocumentTexts.Greeting_Generic;
	}
}
