using App.Core.Validation;
using QRCoder;

namespace App.Documents;

/// <summary>
/// EPC GiroCode (the standard "payment QR") for an invoice: a bank app scans
/// it to pre-fill the transfer. Version 2 is used, so the BIC may be empty.
/// </summary>
public static class GiroCode
{
    public static string Payload(string recipient, string iban, string? bic,
        decimal amount, string reference)
    {
        // Only the first 70 characters of the recipient and 140 of the reference are kept; a null
        // recipient or reference throws before truncation.
        var generator = new PayloadGenerator.Girocode(
            Iban.Normalize(iban),
            string.IsNullOrWhiteSpace(bic) ? "" : bic.Trim().ToUpperInvariant(),
            Truncate(recipient, 70),
            amount,
            Truncate(reference, 140),
            PayloadGenerator.Girocode.TypeOfRemittance.Unstructured,
            "",
            "",
            PayloadGenerator.Girocode.GirocodeVersion.Version2,
            PayloadGenerator.Girocode.GirocodeEncoding.UTF_8);

        return generator.ToString();
    }

    public static byte[] Png(string payload)
    {
        using var qr = new QRCodeGenerator();
        // Error correction level M is used when building the QR code.
        using var data = qr.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn 10 pixels wide.
        return new PngByteQRCode(data).GetGraphic(10);
    }

    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max];
}
