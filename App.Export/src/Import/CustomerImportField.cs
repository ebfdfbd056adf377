/*
 * Lists the customer fields a file column can be assigned to; Ignore is zero, the enum's default
 * value.
 */
namespace App.Export.Import;

public enum CustomerImportField
{
    Ignore, OldNumber, Type, CompanyName, Salutation, FirstName, LastName, FullName,
    Street, HouseNumber, AddressAddition, PostalCode, City, PostalCodeAndCity, Country,
    Email, Phone, VatId, BuyerReference, Notes,
}
