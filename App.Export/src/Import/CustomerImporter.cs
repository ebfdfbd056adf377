using System.Globalization;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using App.Export.Resources;

namespace App.Export.Import;

/// <summary>Turns a customer sheet into draft customers: names, address and contact are taken as
/// mapped, a row without any name, a business without company name or a public body without Leitweg-ID
/// is an error (the customer service refuses it), a customer that exists already (same name and postal
/// code, see <see cref="Customer.DuplicateKey"/>) or stands twice in the file starts unticked.</summary>
public static class CustomerImporter
{
    public static IReadOnlyList<ImportPreviewRow<Customer>> BuildPreview(ImportTable table,
        IReadOnlyList<CustomerImportField> mapping, IReadOnlySet<string> existingKeys)
    {
        var rows = new List<ImportPreviewRow<Customer>>();
        var fileKeys = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in table.Rows)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            var customer = Build(row, mapping);
            var include = true;
            if (customer.DisplayName.Length == 0) errors.Add(ImportTexts.Error_NameMissing);
            else if (customer.Type != CustomerType.Private && customer.CompanyName is null)
                errors.Add(Messages.Customer_CompanyNameRequired);
            else if (customer.Type == CustomerType.PublicSector && customer.BuyerReference is null)
                errors.Add(Messages.Customer_BuyerReferenceRequired);
            else if (existingKeys.Contains(customer.DuplicateKey))
            {
                warnings.Add(string.Format(CultureInfo.CurrentCulture, ImportTexts.Warning_CustomerExists, customer.DisplayName));
                include = false;
            }
            else if (fileKeys.TryGetValue(customer.DuplicateKey, out var first))
            {
                warnings.Add(string.Format(CultureInfo.CurrentCulture, ImportTexts.Warning_CustomerDuplicateInFile, customer.DisplayName, first));
                include = false;
            }
            else fileKeys[customer.DuplicateKey] = row.RowNumber;
            if (customer.Email is not null && Identifiers.ValidateEmail(customer.Email) is { } email) warnings.Add(email);
            rows.Add(new ImportPreviewRow<Customer>(row.RowNumber, customer, errors, warnings, include));
        }
        return rows;
    }

    internal static Customer Build(ImportRow row, IReadOnlyList<CustomerImportField> mapping)
    {
        string? Text(CustomerImportField field)
        {
            // An unmapped field gives -1, which the row answers with an empty cell.
            var text = ImportFileReader.CellText(row[Index(mapping, field)]).Trim();
            return text.Length == 0 ? null : text;
        }

        var customer = new Customer
        {
            CompanyName = Text(CustomerImportField.CompanyName),
            Salutation = Text(CustomerImportField.Salutation),
            FirstName = Text(CustomerImportField.FirstName),
            LastName = Text(CustomerImportField.LastName),
            Email = Text(CustomerImportField.Email),
            Phone = Text(CustomerImportField.Phone),
            VatId = Text(CustomerImportField.VatId),
            BuyerReference = Text(CustomerImportField.BuyerReference),
            Notes = Text(CustomerImportField.Notes),
        };
        customer.Type = ParseType(Text(CustomerImportField.Type))
            ?? (customer.BuyerReference is not null ? CustomerType.PublicSector
                : customer.CompanyName is not null ? CustomerType.Business : CustomerType.Private);

        // "Vorname;Name": beside a first-name column and without a last-name column, the name is the last name.
        if (Index(mapping, CustomerImportField.FirstName) >= 0 && Index(mapping, CustomerImportField.LastName) < 0)
            customer.LastName = Text(CustomerImportField.FullName);
        // Else a full name goes to the company for businesses, else it is split: "Müller, Hans" or
        // "Hans Müller" - the last word is the last name.
        if (Text(CustomerImportField.FullName) is { } fullName && customer.FirstName is null && customer.LastName is null)
        {
            if (customer.Type != CustomerType.Private) customer.CompanyName ??= fullName;
            else if (fullName.Split(',', 2) is [var last, var firstName])
                (customer.LastName, customer.FirstName) = (last.Trim(), firstName.Trim());
            else if (fullName.LastIndexOf(' ') is var space and > 0)
                (customer.FirstName, customer.LastName) = (fullName[..space].Trim(), fullName[(space + 1)..]);
            else customer.LastName = fullName;
        }

        var address = customer.BillingAddress;
        address.Street = string.Join(" ", new[] { Text(CustomerImportField.Street), Text(CustomerImportField.HouseNumber) }
            .Where(s => s is not null));
        address.Addition = Text(CustomerImportField.AddressAddition);
        address.PostalCode = Text(CustomerImportField.PostalCode) ?? "";
        address.City = Text(CustomerImportField.City) ?? "";
        // "12345 Berlin": the first word is the postal code when it holds a digit.
        if (Text(CustomerImportField.PostalCodeAndCity) is { } postalCodeAndCity)
        {
            var parts = postalCodeAndCity.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[0].Any(char.IsAsciiDigit))
            {
                if (address.PostalCode.Length == 0) address.PostalCode = parts[0];
                if (address.City.Length == 0) address.City = parts[1].Trim();
            }
            else if (address.City.Length == 0) address.City = postalCodeAndCity;
        }
        if (Text(CustomerImportField.Country) is { } country) address.CountryCode = CountryCode(country);

        if (Text(CustomerImportField.OldNumber) is { } oldNumber)
        {
            var note = string.Format(CultureInfo.CurrentCulture, ImportTexts.Note_OldNumber, oldNumber);
            customer.Notes = customer.Notes is null ? note : customer.Notes + Environment.NewLine + note;
        }
        customer.PreferredInvoiceFormat = Customer.DefaultFormatFor(customer.Type);
        return customer;
    }

    /// <summary>The first column mapped to the field, or -1.</summary>
    internal static int Index<TField>(IReadOnlyList<TField> mapping, TField field) where TField : struct, Enum
    {
        for (var i = 0; i < mapping.Count; i++)
            if (EqualityComparer<TField>.Default.Equals(mapping[i], field)) return i;
        return -1;
    }

    private static CustomerType? ParseType(string? text)
    {
        var key = ColumnDetector.Normalize(text ?? "");
        return key switch
        {
            "" => null,
            _ when key.StartsWith("privat", StringComparison.Ordinal) => CustomerType.Private,
            _ when key.StartsWith("oeffentlich", StringComparison.Ordinal) || key.StartsWith("behoerde", StringComparison.Ordinal)
                || key.StartsWith("kommune", StringComparison.Ordinal) => CustomerType.PublicSector,
            _ when key.StartsWith("firma", StringComparison.Ordinal) || key.StartsWith("gewerb", StringComparison.Ordinal)
                || key.StartsWith("geschaeft", StringComparison.Ordinal) || key.StartsWith("business", StringComparison.Ordinal) => CustomerType.Business,
            _ => null,
        };
    }

    /// <summary>A two-letter code as given; the usual German names of the neighbouring countries.</summary>
    private static string CountryCode(string country)
    {
        if (country.Length == 2) return country.ToUpperInvariant();
        return ColumnDetector.Normalize(country) switch
        {
            "deutschland" or "germany" => "DE",
            "oesterreich" or "austria" => "AT",
            "schweiz" or "switzerland" => "CH",
            "niederlande" => "NL",
            "belgien" => "BE",
            "luxemburg" => "LU",
            "frankreich" => "FR",
            "daenemark" => "DK",
            "polen" => "PL",
            "tschechien" => "CZ",
            "italien" => "IT",
            _ => country,
        };
    }
}
