/*
 * Runs AddressParser.Parse on free-text address blocks and checks the ParsedAddress it returns,
 * either as a whole record or field by field. The cases are a multi-line business block, a single
 * comma-separated line, label and marker words that count only as whole words, and inputs with
 * nothing to find.
 */
using App.Core.Customers;

namespace App.Tests.Core;

public class AddressParserTests
{
    [Fact]
    public void Block_address_is_split_into_its_fields()
    {
        // The CRLF block also holds a fax line, a trailing dot after the e-mail and a country
        // line. The expected record keeps the Tel.: number and not the fax number, drops the dot,
        // turns Herrn into Herr and leaves the title Dr. out of both names.
        var parsed = AddressParser.Parse(
            "Müller Haustechnik GmbH\r\nHerrn Dr. Hans Müller\r\nHauptstraße 12a\r\n12345 Berlin\r\nFax 030 999999\r\nTel.: 030 123456\r\ninfo@mueller.de.\r\nDeutschland");

        Assert.Equal(new ParsedAddress("Müller Haustechnik GmbH", "Herr", "Hans", "Müller", "Hauptstraße 12a",
            "12345", "Berlin", "030 123456", "info@mueller.de"), parsed);
        Assert.True(parsed.IsBusiness);
    }

    [Fact]
    public void A_word_that_only_begins_like_a_phone_label_is_kept()
    {
        // The company name begins with the letters of a phone label, so only a label that stands
        // as a whole word may mark the phone line.
        var parsed = AddressParser.Parse("Telemann Bau GmbH\nFontanestraße 4\n12345 Berlin\nTelefon: 030 123456");

        Assert.Equal(("Telemann Bau GmbH", "Fontanestraße 4", "030 123456"),
            (parsed.CompanyName, parsed.Street, parsed.Phone));
    }

    [Fact]
    public void One_line_with_commas_reads_last_name_first()
    {
        // The comma parts are read as last name, then first name, then street, and the D- prefix
        // is removed from the postal code.
        var parsed = AddressParser.Parse("Schulz, Anna, Ringweg 3, D-54321 Köln");

        Assert.Equal(("Anna", "Schulz", "Ringweg 3", "54321", "Köln"),
            (parsed.FirstName, parsed.LastName, parsed.Street, parsed.PostalCode, parsed.City));
        Assert.False(parsed.IsBusiness);
    }

    [Theory]
    [InlineData("Frau Agnes Müller\nHauptstr. 1\n12345 Berlin", null, "Agnes", "Müller", "Hauptstr. 1")]
    [InlineData("Herrn Ugur Yilmaz\nHauptstr. 1\n12345 Berlin", null, "Ugur", "Yilmaz", "Hauptstr. 1")]
    [InlineData("Hilti Deutschland AG\nHauptstr. 1\n12345 Berlin", "Hilti Deutschland AG", null, null, "Hauptstr. 1")]
    [InlineData("Thomas Bickel\nBickendorfer Str. 5\n50825 Köln\nBIC COBADEFFXXX", null, "Thomas", "Bickel", "Bickendorfer Str. 5")]
    public void Markers_and_skip_words_count_only_as_whole_words(string text, string? company, string? first, string? last, string street)
    {
        var parsed = AddressParser.Parse(text);

        Assert.Equal((company, first, last, street), (parsed.CompanyName, parsed.FirstName, parsed.LastName, parsed.Street));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  \n ")]
    [InlineData("Deutschland\nwww.example.de")]
    public void Nothing_recognisable_gives_nothing(string? text)
        => Assert.False(AddressParser.Parse(text).FoundAnything);
}
