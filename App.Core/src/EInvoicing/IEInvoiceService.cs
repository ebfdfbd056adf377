/*
 * Creates e-invoice XML in one of two syntaxes, checks a model for validation errors, and reads
 * received invoices.
 */
using App.Core.Validation;

namespace App.Core.EInvoicing;

public enum EInvoiceSyntax
{
    Zugferd,
    XRechnung
}

public interface IEInvoiceService
{
    byte[] CreateXml(EInvoiceModel model, EInvoiceSyntax syntax);
    IReadOnlyList<ValidationError> Check(EInvoiceModel model, EInvoiceSyntax syntax);
    ReceivedInvoice Read(byte[] content, string fileName);
}
