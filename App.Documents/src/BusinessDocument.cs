/*
 * Renders one business document (offer, order confirmation, cancellation, reminder or invoice) as
 * an A4 PDF through QuestPDF's IDocument contract. The constructor pulls document, totals,
 * company, customer and a layout-derived style out of the render model, and QuestPDF then calls
 * GetMetadata, GetSettings and Compose. Compose wires the page background, the alternating first
 * and following page headers, the content column and the footer to the private element methods
 * below. The content flows from title and references through the positions table, totals,
 * deductions and notices to the closing text. Placeholder texts, the cash discount and the
 * GiroCode all use the remaining gross after deductions.
 */
using App.Core;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Document = App.Core.Domain.Document;
using Unit = QuestPDF.Infrastructure.Unit;

namespace App.Documents;

/// <summary>
/// Das PDF-Dokument. Seitenränder: 20 mm links, 18 mm rechts; die Texttypen stehen in
/// <see cref="TemplateStyle.For"/>.
/// </summary>
internal sealed class BusinessDocument(DocumentRenderModel model, bool pdfA3 = false) : IDocument
{
    /// <summary>
    /// Only read in GetSettings, where it switches PDF/A-3b conformance on.
    /// </summary>
    private bool _pdfA3 = pdfA3;
    private DocumentRenderModel _model = model;
    /// <summary>
    /// Document, totals, company and customer are read from the model once at construction and used
    /// by every element method.
    /// </summary>
    private readonly Document _doc = model.Document;
    private readonly DocumentTotals _totals = model.Totals;
    private readonly CompanyProfile _company = model.Company;
    private readonly Customer? _customer = model.Customer;
    /// <summary>
    /// The style is resolved once from the model's layout; fonts, accent colours, header band and
    /// logo position all come from it.
    /// </summary>
    private readonly TemplateStyle _style = TemplateStyle.For(model.Layout);

    /// <summary>
    /// The title string matches the one in the following-page header, so viewer title and page
    /// header agree. Unfinalized documents fall back to the current local time, so a draft gets new
    /// creation and modified dates on every render.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"{Title} {_doc.Number ?? DocumentTexts.DraftNumber}",
        Author = _company.Name,
        Creator = AppInfo.ProductName,
        Producer = AppInfo.ProductName,
        Subject = _doc.Subject,
        CreationDate = new DateTimeOffset(_doc.FinalizedAt ?? DateTime.Now),
        ModifiedDate = new DateTimeOffset(_doc.FinalizedAt ?? DateTime.Now)
    };

    /// <summary>
    /// Compression is always on; conformance is PDF/A-3b only when the constructor flag was set,
    /// otherwise none.
    /// </summary>
    public DocumentSettings GetSettings() => new()
    {
        CompressDocument = true,
        PDFA_Conformance = _pdfA3 ? PDFA_Conformance.PDFA_3B : PDFA_Conformance.None
    };

    /// <summary>
    /// Fixed document types are matched first, and every other type (invoices included) falls
    /// through to the invoice kind. A reminder with a non-blank subject uses that subject as its
    /// title, which is why Content does not print the subject again for reminders. A progress
    /// invoice without a sequence is numbered 1.
    /// </summary>
    private string Title => _doc.Type switch
    {
        DocumentType.Offer => DocumentTexts.Title_Offer,
        DocumentType.OrderConfirmation => DocumentTexts.Title_OrderConfirmation,
        DocumentType.Cancellation => DocumentTexts.Title_Cancellation,
        DocumentType.Reminder => string.IsNullOrWhiteSpace(_doc.Subject) ? DocumentTexts.Title_Reminder : _doc.Subject,
        _ => _doc.Kind switch
        {
            // Titel unterscheiden: zwei Abschlagsrechnungen zum selben Auftrag heißen sonst beide „Rechnung".
            InvoiceKind.Progress => Fmt.Format(DocumentTexts.Title_ProgressInvoice, _doc.Sequence ?? 1),
            InvoiceKind.Partial => DocumentTexts.Title_PartialInvoice,
            InvoiceKind.Final => DocumentTexts.Title_FinalInvoice,
            InvoiceKind.Flat => DocumentTexts.Title_FlatInvoice,
            _ => DocumentTexts.Title_Invoice
        }
    };

    /// <summary>
    /// Any type not listed, including Cancellation, uses the invoice number label.
    /// </summary>
    private string NumberLabel => _doc.Type switch
    {
        DocumentType.Offer => DocumentTexts.Label_Number_Offer,
        DocumentType.OrderConfirmation => DocumentTexts.Label_Number_OrderConfirmation,
        DocumentType.Reminder => DocumentTexts.Label_Number_Reminder,
        _ => DocumentTexts.Label_Number_Invoice
    };

    /// <summary>
    /// One page descriptor defines the layout; background, headers and footer are repeated on each
    /// page QuestPDF produces.
    /// </summary>
    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.MarginLeft(20, Unit.Millimetre);
            page.MarginRight(18, Unit.Millimetre);
            // The top margin is zero so the background band starts at the paper edge; the headers
            // supply their own 12 mm top padding instead.
            page.MarginTop(0);
            page.MarginBottom(12, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily(TemplateStyle.Font).FontSize(_style.FontSize).FontColor(TemplateStyle.TextColor));
            // The background carries the colour band and the fold and hole marks and is drawn
            // under the content on every page.
            page.Background().Element(PageBackground);

            // Entwürfe tragen ein Wasserzeichen über dem Inhalt.
            if (_model.IsDraft)
            {
                // Drawn in the foreground layer so it lies over the content; only draft models get
                // it.
                page.Foreground().AlignCenter().AlignMiddle().Rotate(-35)
                    .Text(DocumentTexts.DraftWatermark).FontSize(96).Bold().FontColor("#E3E3E3");
            }

            page.Header().Column(header =>
            {
                // ShowOnce limits the letterhead header to the first page, while SkipOnce hides
                // the short header there, so each page shows exactly one of the two.
                header.Item().ShowOnce().Element(FirstPageHeader);
                header.Item().SkipOnce().Element(FollowingPageHeader);
            });
            page.Content().Element(Content);

            page.Footer().Element(Footer);
        });
    }

    // -- Rahmen ----------------------------------------------------------------

    private void PageBackground(IContainer container)
    {
        // Heights are stacked to place the marks: 6 + 99 = 105 mm for the first mark, + 43.5 =
        // 148.5 mm for the longer 7 mm mark, + 61.5 = 210 mm for the third, each offset slightly
        // by the 0.4 pt line thickness above it.
        container.Column(column =>
        {
            // Without a header band the strip is white but keeps its 6 mm, so the marks below stay
            // at the same positions.
            column.Item().Height(6, Unit.Millimetre).Background(_style.HeaderBand ? _style.Accent : "#FFFFFF");
            column.Item().Height(99, Unit.Millimetre);
            // Falzmarke 105 mm, Lochmarke 148,5 mm.
            column.Item().Width(5, Unit.Millimetre).LineHorizontal(0.4f).LineColor("#999999");
            column.Item().Height(43.5f, Unit.Millimetre);
            column.Item().Width(7, Unit.Millimetre).LineHorizontal(0.4f).LineColor("#999999");
            column.Item().Height(61.5f, Unit.Millimetre);
            column.Item().Width(5, Unit.Millimetre).LineHorizontal(0.4f).LineColor("#999999");
        });
    }

    private void FirstPageHeader(IContainer container)
    {
        // The first-page header has a fixed height of 100 mm: a 45 mm letterhead and a 45 mm
        // address row, with 10 mm left over. The address and company blocks are scaled down to fit
        // their rows, so taller content never pushes the body down.
        container.Height(100, Unit.Millimetre).Column(column =>
        {
            column.Item().Height(45, Unit.Millimetre).Element(Letterhead);
            // Anschriftfeld links, Informationsblock rechts.
            column.Item().Height(45, Unit.Millimetre).Row(row =>
            {
                // With 210 mm paper and 20 + 18 mm margins the content is 172 mm wide: 85 mm
                // address column (78 mm after padding), 20 mm gap, and 67 mm left for the info
                // block.
                row.ConstantItem(85, Unit.Millimetre).PaddingLeft(5, Unit.Millimetre).PaddingRight(2, Unit.Millimetre)
                    .ScaleToFit().Element(AddressField);
                row.ConstantItem(20, Unit.Millimetre);
                // The 5 mm top padding lowers the info rows inside the 45 mm address row.
                row.RelativeItem().PaddingTop(5, Unit.Millimetre).Element(InfoBlock);
            });
        });
    }

    /// <summary>
    /// The letterhead uses 12 mm padding plus a 27 mm row, 39 mm of its 45 mm slot.
    /// </summary>
    private void Letterhead(IContainer container)
    {
        // The logo position decides whether LogoBlock adds its item before or after the company
        // item, and the company block is aligned to the side away from the logo.
        var logoLeft = _style.LogoPosition == LogoPosition.Left;
        container.Column(column =>
        {
            column.Item().PaddingTop(12, Unit.Millimetre).Height(27, Unit.Millimetre).Row(row =>
            {
                if (logoLeft) LogoBlock(row);
                var company = row.RelativeItem();
                (logoLeft ? company.AlignRight() : company.AlignLeft()).AlignMiddle().ScaleToFit().Element(CompanyBlock);
                if (!logoLeft) LogoBlock(row);
            });
        });
    }

    /// <summary>Firmenlogo aus den hinterlegten Daten; ohne Logo erscheint nur die Firmen-Kurzangabe.</summary>
    private void LogoBlock(RowDescriptor row)
    {
        // A null or empty logo adds no item at all, so the company block then fills the whole row
        // but keeps its alignment.
        var logo = _model.Logo;
        if (logo is { Length: > 0 })
        {
            // The logo gets a fixed 60 mm slot; FitArea scales the image into it while keeping its
            // aspect ratio.
            row.ConstantItem(60, Unit.Millimetre).AlignMiddle().AlignCenter().Image(logo).FitArea();
        }
    }

    /// <summary>Firmen-Kurzangabe: Name und eine Zeile mit Anschrift und Kontakt.</summary>
    private void CompanyBlock(IContainer container)
    {
        container.Column(column =>
        {
            // The company name is set two points smaller than the document title.
            column.Item().Text(_company.Name).FontSize(_style.TitleFontSize - 2).Bold().FontColor(_style.Accent);
            // Blank parts are dropped before joining, so no doubled separators appear. Postal code
            // and city are joined and trimmed, so one missing part leaves no stray space and both
            // missing give an empty string that is filtered out.
            var address = string.Join(" · ", new[]
                {
                    _company.Address.Street,
                    (_company.Address.PostalCode + " " + _company.Address.City).Trim(),
                    _company.Phone,
                    _company.Email
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
            column.Item().Text(address).FontSize(_style.SmallFontSize + 0.5f).FontColor(TemplateStyle.MutedColor);
        });
    }

    private void AddressField(IContainer container)
    {
        // Absender als einzeilige Rücksendeangabe: Firma · Straße · PLZ Ort, klein und unterstrichen,
        // darunter die Empfängeranschrift.
        container.Column(column =>
        {
            // Built with the same blank-dropping join as the company block, but without phone and
            // email.
            var senderLine = string.Join(" · ", new[]
            {
                _company.Name,
                _company.Address.Street,
                (_company.Address.PostalCode + " " + _company.Address.City).Trim()
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // The sender line sits at the bottom of a 17.7 mm strip, so the recipient lines start
            // at a fixed height in the address field. A longer address is scaled down as a whole
            // to fit the 45 mm row.
            column.Item().Height(17.7f, Unit.Millimetre).AlignBottom().PaddingBottom(2)
                .Text(senderLine).FontSize(6.5f).Underline().FontColor(TemplateStyle.MutedColor);

            // Each recipient line becomes its own text item below the sender strip; the whole
            // column is scaled by the caller if it exceeds the row.
            foreach (var line in RecipientLines())
            {
                column.Item().Text(line);
            }
        });
    }

    /// <summary>
    /// Without a customer nothing is yielded and the field shows only the sender line.
    /// </summary>
    private IEnumerable<string> RecipientLines()
    {
        if (_customer is null) yield break;

        // Salutation, first and last name are joined with spaces, skipping blanks; all three blank
        // yields an empty string.
        var person = string.Join(" ", new[] { _customer.Salutation, _customer.FirstName, _customer.LastName }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Non-private customers with a company name print the company first and the contact person
        // only when a last name exists, so a first name alone is not printed.
        if (_customer.Type != CustomerType.Private && !string.IsNullOrWhiteSpace(_customer.CompanyName))
        {
            yield return _customer.CompanyName!;
            if (!string.IsNullOrWhiteSpace(_customer.LastName)) yield return person;
        }
        else
        {
            // For private customers, or when no company name is set, the person is printed,
            // falling back to the display name when the person string is empty.
            yield return person.Length > 0 ? person : _customer.DisplayName;
        }

        var address = _customer.BillingAddress;
        if (!string.IsNullOrWhiteSpace(address.Addition)) yield return address.Addition!;
        // Street and the postal-code/city line are always yielded, even when blank, unlike the
        // optional addition line.
        yield return address.Street;
        yield return (address.PostalCode + " " + address.City).Trim();
        // The country code is printed as it stands, and only when it is not DE in any letter case.
        if (!string.Equals(address.CountryCode, "DE", StringComparison.OrdinalIgnoreCase))
        {
            yield return address.CountryCode;
        }
    }

    private void InfoBlock(IContainer container)
    {
        container.Column(column =>
        {
            // Bezeichnungsspalte 30 mm breit.
            void Row(string label, string value)
            {
                column.Item().Row(row =>
                {
                    row.ConstantItem(30, Unit.Millimetre).Text(label).FontColor(TemplateStyle.MutedColor);
                    row.RelativeItem().Text(value);
                });
            }

            // Unnumbered documents show the draft placeholder instead of a number.
            Row(NumberLabel, _doc.Number ?? DocumentTexts.DraftNumber);
            Row(DocumentTexts.Label_Date, Fmt.Date(_doc.Date));
            // A service period needs both start and end; otherwise a single service date is shown
            // if present, and a lone start or end prints nothing.
            if (_doc.ServicePeriodStart is { } from && _doc.ServicePeriodEnd is { } to)
            {
                Row(DocumentTexts.Label_ServicePeriod, $"{Fmt.Date(from)} – {Fmt.Date(to)}");
            }
            else if (_doc.ServiceDate is { } serviceDate)
            {
                Row(DocumentTexts.Label_ServiceDate, Fmt.Date(serviceDate));
            }
            // The validity date appears only on offers, even if other types carry one.
            if (_doc.Type == DocumentType.Offer && _doc.ValidUntil is { } validUntil)
            {
                Row(DocumentTexts.Label_ValidUntil, Fmt.Date(validUntil));
            }
            // A null customer makes the check true, so the row is skipped and the null-forgiving
            // access below is reached only with a customer.
            if (!string.IsNullOrWhiteSpace(_customer?.Number))
            {
                Row(DocumentTexts.Label_CustomerNumber, _customer!.Number!);
            }
            if (!string.IsNullOrWhiteSpace(_customer?.BuyerReference))
            {
                Row(DocumentTexts.Label_BuyerReference, _customer!.BuyerReference!);
            }
            if (_doc.TaxCase == TaxCase.ReverseCharge && !string.IsNullOrWhiteSpace(_customer?.VatId))
            {
                // Bei Steuerschuldnerschaft des Leistungsempfängers steht dessen USt-IdNr auf der Rechnung.
                Row(DocumentTexts.Label_CustomerVatId, _customer!.VatId!);
            }
        });
    }

    private void FollowingPageHeader(IContainer container)
    {
        // The following-page header repeats company name and the title/number string used in the
        // metadata, separated from the body by a thin bottom rule.
        container.PaddingTop(12, Unit.Millimetre).PaddingBottom(6, Unit.Millimetre)
            .BorderBottom(0.5f).BorderColor(TemplateStyle.LineColor)
            .Row(row =>
            {
                row.RelativeItem().Text(_company.Name).Bold().FontColor(_style.Accent);
                row.RelativeItem().AlignRight().Text($"{Title} {_doc.Number ?? DocumentTexts.DraftNumber}");
            });
    }

    // -- Inhalt ----------------------------------------------------------------

    private void Content(IContainer container)
    {
        // Spacing puts 6 points between all items of the content column.
        container.PaddingTop(4).Column(column =>
        {
            column.Spacing(6);

            // Uppercase titles are converted with the invariant culture and get extra letter
            // spacing afterwards.
            var type = column.Item().Text(_style.UppercaseTitle ? Title.ToUpperInvariant() : Title)
                .FontSize(_style.TitleFontSize).Bold().FontColor(_style.Accent);
            if (_style.UppercaseTitle) type.LetterSpacing(0.08f);
            // A correction reference prints the replaced number with its date, or an empty date
            // when none is known.
            if (_model.ReplacesNumber is { } replaces)
            {
                // Hinweis auf den ersetzten Beleg.
                column.Item().Text(Fmt.Format(DocumentTexts.CorrectionReference, replaces, _model.ReplacesDate is { } d ? Fmt.Date(d) : "")).Bold();
            }
            // Cancellations reference their predecessor with the cancellation wording; the else
            // branch gives invoices, order confirmations and reminders a predecessor reference,
            // while offers never show one.
            if (_doc.Type == DocumentType.Cancellation && _model.PredecessorNumber is { } cancels)
            {
                column.Item().Text(Fmt.Format(DocumentTexts.CancellationReference, cancels,
                    _model.PredecessorDate is { } date ? Fmt.Date(date) : "")).Bold();
            }
            else if (_model.PredecessorNumber is { } predecessor && _doc.Type is DocumentType.Invoice or DocumentType.OrderConfirmation or DocumentType.Reminder)
            {
                // Reminders use the reminder reference wording, the other types the order
                // reference wording.
                column.Item().Text(Fmt.Format(_doc.IsReminder ? DocumentTexts.Reminder_Reference : DocumentTexts.Reference_Order,
                    predecessor, _model.PredecessorDate is { } date ? Fmt.Date(date) : ""));
            }
            // Skipped for reminders, whose subject already serves as the title.
            if (!string.IsNullOrWhiteSpace(_doc.Subject) && !_doc.IsReminder)
            {
                column.Item().Text(_doc.Subject!).Bold();
            }
            if (!string.IsNullOrWhiteSpace(_doc.SiteText))
            {
                column.Item().Text(t =>
                {
                    t.Span(DocumentTexts.Label_Site + ": ").FontColor(TemplateStyle.MutedColor);
                    t.Span(_doc.SiteText);
                });
            }
            if (!string.IsNullOrWhiteSpace(_doc.IntroText))
            {
                column.Item().PaddingTop(4).Text(Placeholders(_doc.IntroText!));
            }

            // The positions table is a dynamic component, so it can lay out its rows per page and
            // continue on following pages.
            column.Item().PaddingTop(4).Dynamic(new PositionsTable(_doc, _totals, _style));

            // ShowEntire keeps the totals block in one piece, moving it to the next page if it
            // does not fit.
            column.Item().ShowEntire().Element(Totals);

            if (_doc.Deductions.Count > 0)
            {
                column.Item().ShowEntire().Element(Deductions);
            }
            // Notices are always added; the element may render only the payment block, or nothing,
            // depending on type and tax case.
            column.Item().Element(Notices);

            if (!string.IsNullOrWhiteSpace(_doc.ClosingText))
            {
                column.Item().PaddingTop(6).ShowEntire().Text(Placeholders(_doc.ClosingText!));
            }
        });
    }

    /// <summary>Platzhalter mit dem noch offenen Betrag des Belegs (nach Abzügen), damit Entwurf, PDF und Mail denselben Satz zeigen.</summary>
    private string Placeholders(string text) =>
        DocumentPlaceholders.Render(text, _doc, _company, _customer, _totals.RemainingGross);

    /// <summary>
    /// Summenblock rechtsbündig unter der Positionstabelle: Netto, Rabatt, Umsatzsteuer je Satz und Endbetrag.
    /// </summary>
    private void Totals(IContainer container)
    {
        container.AlignRight().Width(95, Unit.Millimetre).PaddingTop(4).Column(column =>
        {
            // The local helper adds one label/amount row with a 30 mm amount column; a top border
            // adds a 1 pt rule and 3 points padding above the row.
            void Row(string label, decimal amount, bool bold = false, bool topBorder = false)
            {
                IContainer cell = column.Item();
                if (topBorder)
                {
                    cell = cell.BorderTop(1, Unit.Point).BorderColor(_style.RuleColor).PaddingTop(3);
                }
                cell.Row(row =>
                {
                    var l = row.RelativeItem().Text(label);
                    var a = row.ConstantItem(30, Unit.Millimetre).AlignRight().Text(Fmt.Money(amount));
                    if (bold)
                    {
                        l.Bold();
                        a.Bold();
                    }
                });
            }

            if (_doc.IsReminder)
            {
                // Die Mahnung zeigt nur den offenen Betrag.
                Row(DocumentTexts.Reminder_Total, _totals.Gross, bold: true, topBorder: true);
                return;
            }

            // Tax rows are shown only in the standard tax case; other tax cases print the net rows
            // and the total, with the explaining notice added in Notices.
            var taxVisible = _doc.TaxCase == TaxCase.Standard;
            Row(DocumentTexts.Total_Net, _totals.NetBeforeDiscount);
            // With a discount, e.g. 1000 net before discount and 50 discount, the rows read 1000,
            // -50 and 950 net after discount.
            if (_totals.Discount != 0)
            {
                Row(Fmt.Format(DocumentTexts.Total_DocumentDiscount,
                        _doc.DocumentDiscountPercent.ToString("0.##", DocumentPlaceholders.DocumentCulture)), -_totals.Discount);
                Row(DocumentTexts.Total_NetAfterDiscount, _totals.Net);
            }
            if (taxVisible)
            {
                // One row per breakdown entry names the rate and its net base and shows that
                // rate's tax amount.
                foreach (var vat in _totals.Breakdown)
                {
                    Row(Fmt.Format(DocumentTexts.Total_Vat,
                        vat.Rate.ToString("0.##", DocumentPlaceholders.DocumentCulture), Fmt.Money(vat.Net)), vat.Tax);
                }
            }
            // The final label depends on the case: with deductions the final-total wording,
            // otherwise the amount wording for invoice-like documents and the gross wording for
            // others.
            Row(_doc.Deductions.Count > 0 ? DocumentTexts.Final_Total
                : (_doc.IsInvoiceLike ? DocumentTexts.Total_Amount : DocumentTexts.Total_Gross), _totals.Gross,
                bold: true, topBorder: true);

            // Optional positions are reported as a small italic note below the total, only when
            // their net is non-zero.
            if (_totals.OptionalNet != 0)
            {
                column.Item().PaddingTop(4)
                    .Text(Fmt.Format(DocumentTexts.Total_Optional, Fmt.Money(_totals.OptionalNet)))
                    .FontSize(_style.SmallFontSize + 0.5f).Italic().FontColor(TemplateStyle.MutedColor);
            }
        });
    }

    /// <summary>
    /// Abzüge der Schlussrechnung: die bereits abgerechneten Abschlagsrechnungen mit ihrer Umsatzsteuer
    /// und die verbleibende Restsumme.
    /// </summary>
    private void Deductions(IContainer container)
    {
        var culture = DocumentPlaceholders.DocumentCulture;
        // True when the deductions carry more than one distinct VAT rate; then each row label gets
        // its rate appended, e.g. rate 19 gives the number followed by "(19 %)".
        var multipleRates = _doc.Deductions.Select(d => d.VatRate).Distinct().Count() > 1;

        container.PaddingTop(10).Column(column =>
        {
            column.Item().Text(DocumentTexts.Final_DeductionsTitle).Bold();
            column.Item().PaddingTop(3).Table(table =>
            {
                // Five relative columns summing to 7.2 units; the invoice column gets 2.2 of them,
                // about 30 % of the width.
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2.2f);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(1.3f);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(1.3f);
                });
                void Head(string text, bool right = false)
                {
                    IContainer cell = table.Cell().BorderBottom(0.75f).BorderColor(_style.RuleColor)
                        .PaddingBottom(2);
                    (right ? cell.AlignRight() : cell).Text(text)
                        .Bold().FontColor(_style.HeadingColor);
                }

                // Table cells fill left to right, so the header calls must match the column order
                // defined above.
                Head(DocumentTexts.Final_ColInvoice); Head(DocumentTexts.Final_ColDate); Head(DocumentTexts.Final_ColNet, right: true); Head(DocumentTexts.Final_ColTax, right: true); Head(DocumentTexts.Final_ColGross, right: true);

                // Rows are sorted by date, then number (ordinal), then rate descending, so entries
                // of one invoice split by rate stay together with the higher rate first.
                foreach (var d in _doc.Deductions.OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.Ordinal).ThenByDescending(x => x.VatRate))
                {
                    var label = multipleRates ? d.Number + " (" + d.VatRate.ToString("0.##", culture) + " %)" : d.Number;
                    table.Cell().PaddingVertical(1).Text(label);
                    table.Cell().PaddingVertical(1).Text(Fmt.Date(d.Date));
                    // Amounts are negated because they are subtracted from the final total.
                    table.Cell().PaddingVertical(1).AlignRight().Text(Fmt.Money(-d.Net));
                    table.Cell().PaddingVertical(1).AlignRight().Text(Fmt.Money(-d.Tax));
                    table.Cell().PaddingVertical(1).AlignRight().Text(Fmt.Money(-d.Gross));
                }
                // The sum label spans the first two columns so the three amount cells line up
                // under net, tax and gross; the sums come from the totals, not from adding up the
                // rows.
                table.Cell().ColumnSpan(2)
                    .BorderTop(0.5f).BorderColor(TemplateStyle.LineColor).PaddingTop(1).Text(DocumentTexts.Final_DeductionsSum);
                table.Cell()
                    .BorderTop(0.5f).BorderColor(TemplateStyle.LineColor).PaddingTop(1).AlignRight().Text(Fmt.Money(-_totals.DeductedNet));
                table.Cell()
                    .BorderTop(0.5f).BorderColor(TemplateStyle.LineColor).PaddingTop(1).AlignRight().Text(Fmt.Money(-_totals.DeductedTax));
                table.Cell()
                    .BorderTop(0.5f).BorderColor(TemplateStyle.LineColor).PaddingTop(1).AlignRight().Text(Fmt.Money(-_totals.DeductedGross));
            });
            // The remaining-amount block uses the same 95 mm right-aligned width as the totals
            // block, so both align.
            column.Item().AlignRight().Width(95, Unit.Millimetre).PaddingTop(6).Column(sum =>
            {
                void Total(string label, decimal amount, bool bold = false)
                {
                    var item = bold ? sum.Item().BorderTop(1).BorderColor(_style.RuleColor).PaddingTop(3) : sum.Item();
                    item.Row(row =>
                    {
                        var l = row.RelativeItem().Text(label);
                        var a = row.ConstantItem(30, Unit.Millimetre).AlignRight().Text(Fmt.Money(amount));
                        if (bold) { l.Bold(); a.Bold(); }
                    });
                }

                Total(DocumentTexts.Final_RemainingNet, _totals.RemainingNet);
                // The remaining tax row is shown only in the standard tax case, matching the tax
                // rows in Totals.
                if (_doc.TaxCase == TaxCase.Standard) Total(DocumentTexts.Final_RemainingTax, _totals.RemainingTax);
                Total(DocumentTexts.Final_Remaining, _totals.RemainingGross, bold: true);
            });
        });
    }

    private void Notices(IContainer container)
    {
        // Notices are collected in print order: tax case, labor costs, cancellation, progress
        // invoice, retention, exemption certificate.
        var notices = new List<string>();
        // The standard tax case adds no tax notice.
        switch (_doc.TaxCase)
        {
            case TaxCase.Kleinunternehmer: notices.Add(DocumentTexts.Notice_Kleinunternehmer); break;
            case TaxCase.ReverseCharge: notices.Add(DocumentTexts.Notice_ReverseCharge); break;
            case TaxCase.TaxFree: notices.Add(DocumentTexts.Notice_TaxFree); break;
        }

        // The pattern requires a labor-cost amount that is non-null and non-zero; the standard tax
        // case and the other tax cases use different wording.
        if (_doc.IsInvoiceLike && _doc.ShowLaborCosts35a && _totals.LaborCosts35aGross is { } labor and not 0)
        {
            // Der Abzug nach § 35a EStG setzt voraus, dass die Arbeitskosten unbar bezahlt werden.
            notices.Add(Fmt.Format(_doc.TaxCase == TaxCase.Standard ? DocumentTexts.Notice_LaborCosts35a : DocumentTexts.Notice_LaborCosts35aKleinunternehmer, Fmt.Money(labor)));
            // E.g. labor costs 3000 with 1800 already in deductions prints a remainder of 1200;
            // Math.Max clamps the remainder at 0 when the deductions exceed the labor costs.
            // Cancellations skip this line.
            if (_model.LaborCosts35aInDeductions is { } inDeductions and > 0 && _doc.Type != DocumentType.Cancellation)
            {
                // Schon in abgezogenen Abschlagsrechnungen ausgewiesen — nur den Rest weist diese Rechnung aus.
                notices.Add(Fmt.Format(DocumentTexts.Notice_LaborCosts35aRemainder, Fmt.Money(inDeductions),
                    Fmt.Money(Math.Max(0m, labor - inDeductions))));
            }
            // Cancellations get the labor-cost amount notice but not the cashless-payment notice.
            if (_doc.Type != DocumentType.Cancellation)
            {
                notices.Add(DocumentTexts.Notice_CashlessPayment35a);
            }
        }
        if (_doc.Type == DocumentType.Cancellation)
        {
            notices.Add(DocumentTexts.Notice_Cancellation);
        }
        // The progress notice requires both the progress kind and the invoice type, so other types
        // with that kind get none.
        if (_doc.Kind == InvoiceKind.Progress && _doc.Type == DocumentType.Invoice)
        {
            // An der Abschlagsrechnung steht, dass sie später zu verrechnen ist.
            notices.Add(DocumentTexts.Notice_ProgressInvoice);
        }
        if (_doc.IsInvoiceLike && _doc.ShowRetentionNotice)
        {
            notices.Add(DocumentTexts.Notice_Retention);
        }
        // A certificate number is required; its validity date is optional and selects the wording
        // with or without a date.
        if (_doc.ShowExemptionCertificate && _company.ExemptionCertificateNumber is { } certificate)
        {
            notices.Add(_company.ExemptionCertificateValidUntil is { } validUntil
                ? Fmt.Format(DocumentTexts.Notice_ExemptionCertificate, certificate, Fmt.Date(validUntil))
                : Fmt.Format(DocumentTexts.Notice_ExemptionCertificateNoDate, certificate));
        }

        // The payment block comes before the notice lines, separated from the totals by 10 points.
        container.PaddingTop(10).Column(column =>
        {
            column.Spacing(3);
            // Zahlungsbedingungen und Skonto nur bei Rechnungen und Mahnungen.
            if (_doc.Type is DocumentType.Invoice or DocumentType.Reminder)
            {
                // ShowEntire keeps due date, discount clause and QR code together on one page.
                column.Item().ShowEntire().Element(PaymentBlock);
            }

            foreach (var notice in notices)
            {
                column.Item().Text(notice);
            }
        });
    }

    /// <summary>Fälligkeit, Skonto-Klausel und GiroCode (EPC069-12): die Angaben, mit denen eine Zahlung zugeordnet und beglichen wird.</summary>
    private void PaymentBlock(IContainer container)
    {
        // The QR code is created first so the text column and the image column both know whether
        // one exists.
        var qrCode = GiroCodeImage();

        container.PaddingBottom(4).Row(row =>
        {
            row.RelativeItem().AlignMiddle().Column(column =>
            {
                column.Spacing(3);
                // Reminders state their own payment term; otherwise zero term days print the
                // pay-immediately wording, and any other value prints the due date.
                var dueText = _doc.IsReminder
                    ? Fmt.Format(DocumentTexts.Reminder_PaymentTerm, Fmt.Date(_doc.DueDate))
                    : (_doc.PaymentTermDays == 0 ? DocumentTexts.Notice_PaymentImmediately : Fmt.Format(DocumentTexts.Notice_PaymentTerm, Fmt.Date(_doc.DueDate)));
                column.Item().Text(dueText).Bold();
                // Both discount days and percent must be set. The deadline is the document date
                // plus the days, and the amount is rounded from the remaining gross, e.g. 2 % of
                // 1190 gives 23.80.
                if (_doc.CashDiscountDays is { } days && _doc.CashDiscountPercent is { } percent)
                {
                    var discountAmount = DocumentCalculator.Round(_totals.RemainingGross * percent / 100m);
                    column.Item().Text(Fmt.Format(DocumentTexts.Notice_CashDiscount, Fmt.Date(_doc.Date.AddDays(days)), percent.ToString("0.##", DocumentPlaceholders.DocumentCulture), Fmt.Money(discountAmount)));
                }
                if (qrCode is not null)
                {
                    column.Item().PaddingTop(4).Text(DocumentTexts.Notice_GiroCode).FontSize(_style.SmallFontSize).FontColor(TemplateStyle.MutedColor);
                }
            });
            if (qrCode is not null)
            {
                // An 8 mm gap and a fixed 26 mm square slot hold the code, which is scaled into
                // it.
                row.ConstantItem(8, Unit.Millimetre);
                row.ConstantItem(26, Unit.Millimetre).Height(26, Unit.Millimetre).Image(qrCode).FitArea();
            }
        });
    }

    /// <summary>GiroCode des Zahlungsbelegs: Empfänger aus dem Geschäftsprofil, Betrag und Verwendungszweck aus dem Beleg.</summary>
    private byte[]? GiroCodeImage()
    {
        // The code is created only for non-draft invoices and reminders with the layout option on,
        // a positive remaining gross, a default bank account and a valid IBAN; any other case
        // returns null and the payment block shows no code.
        var bank = _company.DefaultBankAccount;
        var amount = _totals.RemainingGross;
        if (!_model.Layout.ShowGiroCode || _model.IsDraft
            || _doc.Type is not DocumentType.Invoice and not DocumentType.Reminder
            || amount <= 0 || bank is null || !Iban.IsValid(bank.Iban))
        {
            return null;
        }
        // Bei der Mahnung gehört die Zahlung zu dem gemahnten Beleg — dessen Nummer trägt sie, nicht die
        // der Mahnung.
        var reference = _doc.IsReminder ? _model.PredecessorNumber : null;
        // The reference is the predecessor number for reminders, otherwise this document's number,
        // and an empty string when neither exists.
        var payload = GiroCode.Payload(_company.Name, bank.Iban, bank.Bic, amount, reference ?? _doc.Number ?? "");
        // The payload is rendered to PNG bytes, which QuestPDF embeds as an image.
        return GiroCode.Png(payload);
    }

    /// <summary>
    /// Fußzeile mit Seitenzahl sowie Anschrift, Kontakt, Bankverbindung und Steuer- und Registerdaten.
    /// </summary>
    private void Footer(IContainer container)
    {
        // The bank column stays empty when the company has no default bank account.
        var bank = _company.DefaultBankAccount;

        container.Column(column =>
        {
            column.Item().AlignRight().PaddingBottom(4).Text(text =>
            {
                text.DefaultTextStyle(t => t.FontSize(_style.SmallFontSize).FontColor(TemplateStyle.MutedColor));
                // Seitenangabe aus dem Textbaustein; {0} und {1} stehen für aktuelle und gesamte Seitenzahl.
                var page = DocumentTexts.Label_Page.Split(new[] { "{0}", "{1}" }, StringSplitOptions.None);
                text.Span(page[0]);
                text.CurrentPageNumber();
                text.Span(page.Length > 1 ? page[1] : " / ");
                text.TotalPages();
                if (page.Length > 2) text.Span(page[2]);
            });
            // Vier Spalten: Anschrift, Kontakt, Bankverbindung, Steuer- und Registerdaten.
            column.Item().BorderTop(0.5f).BorderColor(TemplateStyle.LineColor)
                .PaddingTop(4).DefaultTextStyle(t => t.FontSize(_style.SmallFontSize).FontColor(TemplateStyle.MutedColor))
                .Row(row =>
                {
                    // Four relative columns with weights 0.9, 1.1, 1.25 and 1.05, of 4.3 in total,
                    // share the footer width.
                    row.RelativeItem(0.9f).Column(c =>
                    {
                        c.Item().Text(_company.Name).Bold();
                        c.Item().Text(_company.Address.Street);
                        // The address lines are printed even when blank, unlike the optional
                        // contact and tax lines.
                        c.Item().Text((_company.Address.PostalCode + " " + _company.Address.City).Trim());
                    });
                    row.RelativeItem(1.1f).Column(c =>
                    {
                        if (!string.IsNullOrWhiteSpace(_company.Phone)) c.Item().Text(Fmt.Format(DocumentTexts.Footer_Phone, _company.Phone));
                        if (!string.IsNullOrWhiteSpace(_company.Email)) c.Item().Text(_company.Email);
                        if (!string.IsNullOrWhiteSpace(_company.Website)) c.Item().Text(_company.Website);
                    });
                    row.RelativeItem(1.25f).Column(c =>
                    {
                        if (bank is not null)
                        {
                            if (!string.IsNullOrWhiteSpace(bank.BankName)) c.Item().Text(bank.BankName);
                            // The IBAN line is always printed when a bank account exists,
                            // formatted through Iban.Format; bank name and BIC appear only when
                            // set.
                            c.Item().Text(Fmt.Format(DocumentTexts.Footer_Iban, Iban.Format(bank.Iban)));
                            if (!string.IsNullOrWhiteSpace(bank.Bic)) c.Item().Text(Fmt.Format(DocumentTexts.Footer_Bic, bank.Bic));
                        }
                    });
                    row.RelativeItem(1.05f).Column(c =>
                    {
                        // Each tax or register line appears only when its value is set, so this
                        // column can end up empty.
                        if (!string.IsNullOrWhiteSpace(_company.TaxNumber)) c.Item().Text(Fmt.Format(DocumentTexts.Footer_TaxNumber, _company.TaxNumber));
                        if (!string.IsNullOrWhiteSpace(_company.VatId)) c.Item().Text(Fmt.Format(DocumentTexts.Footer_VatId, _company.VatId));
                        if (!string.IsNullOrWhiteSpace(_company.OwnerName)) c.Item().Text(Fmt.Format(DocumentTexts.Footer_Owner, _company.OwnerName));
                        if (!string.IsNullOrWhiteSpace(_company.CommercialRegister)) c.Item().Text(_company.CommercialRegister);
                    });
                });
        });
    }
}
