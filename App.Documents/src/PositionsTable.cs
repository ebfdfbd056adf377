/*
 * Lays out a document's positions as a PDF table that QuestPDF can split over several pages. The
 * constructor turns the document lines and computed totals into a flat row list once. Compose is
 * then called page by page. Each call measures the remaining rows, takes as many as fit, and
 * stores the next row index and the running carried sum in State. That State drives the carry-in
 * row on the following page. Header, Row and CarryRow each render a self-contained piece whose
 * height can be measured before placement.
 */
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Document = App.Core.Domain.Document;
using Unit = QuestPDF.Infrastructure.Unit;

namespace App.Documents;

internal sealed class PositionsTable(Document document, DocumentTotals totals, TemplateStyle style)
    : IDynamicComponent<TableState>
{
    /// <summary>
    /// Built once, so row indexes stored in State stay valid across every Compose call.
    /// </summary>
    private readonly IReadOnlyList<TableRow> _rows = BuildRows(document, totals);
    private readonly TemplateStyle _style = style;
    /// <summary>
    /// The VAT column appears only for the standard tax case and only when billable lines use more
    /// than one distinct rate. A single rate would repeat the same value on every line.
    /// </summary>
    private readonly bool _showVatColumn = document.TaxCase == TaxCase.Standard
        && document.Lines.Where(l => l.IsBillable).Select(l => l.VatRate).Distinct().Count() > 1;
    private readonly bool _showLabor = document.ShowLaborCosts35a;

    /// <summary>
    /// NextRow is the index of the first row not yet placed, Carried is the sum of the placed rows'
    /// contributions, and StartPage is the page the table began on (0 until the first Compose).
    /// </summary>
    public TableState State { get; set; } = new(0, 0m, 0);

    /// <summary>
    /// Each call fills one page: it reserves the header and any carry-in row, adds rows while they
    /// and a possible carry-out row fit, and reports HasMoreContent while rows remain.
    /// </summary>
    public DynamicComponentComposeResult Compose(DynamicContext context)
    {
        var state = State;
        var available = context.AvailableSize.Height;

        IDynamicElement header = context.CreateElement(container => Header(container));
        // A carry-in row appears on every page but the table's first. It shows the sum carried
        // from the previous page, labelled with that page's number (current page minus one).
        IDynamicElement? carryIn = state.NextRow > 0
            ? context.CreateElement(container => CarryRow(
                container,
                Fmt.Format(DocumentTexts.CarryOverFromPage, context.PageNumber - 1),
                state.Carried))
            : null;
        var used = header.Size.Height + (carryIn?.Size.Height ?? 0f);

        var rowCount = _rows.Count;
        var first = state.NextRow;

        var elements = new List<IDynamicElement>();
        // Every remaining row is measured up front, so the page can be checked for fitting the
        // rest in one go.
        for (var i = first; i < rowCount; i++)
        {
            var row = _rows[i];
            var rowIndex = i;
            elements.Add(context.CreateElement(container => Row(container, row, rowIndex)));
        }

        var all = used + elements.Sum(e => e.Size.Height);
        // The 1-point tolerance absorbs floating-point rounding in measured heights. When the rest
        // fits, no carry-out row needs space, so the last page can use its full height.
        var fitsCompletely = all <= available + 1f;

        var body = new List<IDynamicElement>();
        var carried = state.Carried;
        var nextRow = first;
        foreach (var element in elements)
        {
            var row = _rows[nextRow];
            // The carry-out row is measured with the sum it would show if this row were the last
            // on the page, since that amount is the one printed.
            var carryOverHeight = fitsCompletely
                ? 0f
                : context.CreateElement(container => CarryRow(
                    container,
                    DocumentTexts.CarryOver,
                    carried + row.Contribution)).Size.Height;

            // The body.Count check places at least one row per page even if it overflows, so each
            // call advances NextRow and pagination ends.
            if (body.Count > 0 && used + element.Size.Height + carryOverHeight > available + 1f)
            {
                break;
            }

            body.Add(element);
            used += element.Size.Height;
            // Only Contribution is accumulated, so optional rows and group subtotals never enter
            // the carried sum.
            carried += row.Contribution;
            nextRow++;
        }

        var hasMore = nextRow < rowCount;
        IDynamicElement? carryOut = hasMore
            ? context.CreateElement(container => CarryRow(
                container,
                DocumentTexts.CarryOver,
                carried))
            : null;

        // Header and carry rows are repeated inside the composed column rather than as a page
        // header, so they only appear where the table itself is.
        var result = context.CreateElement(container => container.Column(column =>
        {
            column.Item().Element(header);
            if (carryIn is not null)
            {
                column.Item().Element(carryIn);
            }

            foreach (var e in body)
            {
                column.Item().Element(e);
            }

            if (carryOut is not null)
            {
                column.Item().Element(carryOut);
            }
        }));

        // StartPage is set from the first call's page number and kept unchanged afterwards.
        State = new TableState(nextRow, carried, state.StartPage == 0 ? context.PageNumber : state.StartPage);
        return new DynamicComponentComposeResult { Content = result, HasMoreContent = hasMore };
    }

    /// <summary>
    /// Header and every row build their own table from this same definition, so columns line up
    /// across separately measured elements. Without VAT there are six columns, with it seven.
    /// </summary>
    private void Columns(TableColumnsDefinitionDescriptor columns)
    {
        columns.ConstantColumn(11, Unit.Millimetre); // position
        columns.RelativeColumn();                    // description (short + long text)
        columns.ConstantColumn(17, Unit.Millimetre); // quantity
        columns.ConstantColumn(15, Unit.Millimetre); // unit
        columns.ConstantColumn(23, Unit.Millimetre); // unit price
        if (_showVatColumn)
        {
            columns.ConstantColumn(11, Unit.Millimetre); // VAT rate
        }

        columns.ConstantColumn(25, Unit.Millimetre); // total
    }

    private void Header(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(Columns);
            // With a filled header, the background is the accent colour, so the text switches to
            // white.
            var color = _style.FilledTableHeader ? "#FFFFFF" : _style.HeadingColor;

            table.Cell().Element(HeaderCell).Text(DocumentTexts.Col_Position).Bold().FontColor(color);
            table.Cell().Element(HeaderCell).Text(DocumentTexts.Col_Description).Bold().FontColor(color);
            table.Cell().Element(HeaderCell).AlignRight().Text(DocumentTexts.Col_Quantity).Bold().FontColor(color);
            table.Cell().Element(HeaderCell).Text(DocumentTexts.Col_Unit).Bold().FontColor(color);
            table.Cell().Element(HeaderCell).AlignRight().Text(DocumentTexts.Col_UnitPrice).Bold().FontColor(color);
            if (_showVatColumn)
            {
                table.Cell().Element(HeaderCell).AlignRight().Text(DocumentTexts.Col_Vat).Bold().FontColor(color);
            }

            table.Cell().Element(HeaderCell).AlignRight().Text(DocumentTexts.Col_Total).Bold().FontColor(color);
        });
    }

    private void Row(IContainer container, TableRow row, int index)
    {
        // The index is the row's place in the whole list, not on the page, so striping continues
        // unbroken across page breaks. Odd indexes get the zebra colour.
        var zebra = _style.ZebraRows && index % 2 == 1 ? TemplateStyle.ZebraColor : "#FFFFFF";
        container.Background(zebra).BorderBottom(0.5f).BorderColor(TemplateStyle.LineColor).Table(table =>
        {
            table.ColumnsDefinition(Columns);
            // One less than the column count. Title and text rows span everything after the
            // position column, and subtotal rows span everything before the total column.
            var columns = (uint)(_showVatColumn ? 6 : 5);

            switch (row.Kind)
            {
                case RowKind.Title:
                    table.Cell().Element(Padded).Text(row.Line!.Position.ToString()).Bold();
                    table.Cell().ColumnSpan(columns).Element(Padded).Text(row.Line!.ShortText).Bold();
                    break;
                case RowKind.Text:
                    table.Cell().Element(Padded).Text("");
                    table.Cell().ColumnSpan(columns).Element(Padded).Column(column =>
                    {
                        if (!string.IsNullOrWhiteSpace(row.Line!.ShortText))
                        {
                            column.Item().Text(row.Line.ShortText);
                        }

                        if (!string.IsNullOrWhiteSpace(row.Line.LongText))
                        {
                            column.Item().Text(row.Line.LongText)
                                .FontSize(_style.SmallFontSize + 1f).FontColor(TemplateStyle.MutedColor);
                        }
                    });
                    break;
                // The subtotal label fills all but the last column, so the amount sits under the
                // totals.
                case RowKind.GroupSubtotal:
                    table.Cell().ColumnSpan(columns).Element(Padded)
                        .AlignRight().Text(row.Text).Italic();
                    table.Cell().Element(Padded).AlignRight().Text(Fmt.Money(row.Amount)).Italic();
                    break;
                default:
                    var line = row.Line!;
                    var optional = row.Kind == RowKind.Optional;
                    table.Cell().Element(Padded).Text(line.Position.ToString());
                    table.Cell().Element(Padded).Column(column =>
                    {
                        column.Item().Text(text =>
                        {
                            text.Span(line.ShortText);
                            if (optional)
                            {
                                // Optional and alternative lines share one row kind; the suffix
                                // tells them apart by the line's own kind.
                                text.Span("  (" + (line.Kind == LineKind.Alternative
                                    ? DocumentTexts.Line_Alternative
                                    : DocumentTexts.Line_Optional) + ")")
                                    .FontColor(TemplateStyle.MutedColor).Italic();
                            }
                        });
                        if (!string.IsNullOrWhiteSpace(line.LongText))
                        {
                            column.Item().Text(line.LongText)
                                .FontSize(_style.SmallFontSize + 1f).FontColor(TemplateStyle.MutedColor);
                        }

                        // The percentage keeps up to two decimals, with trailing zeros dropped;
                        // for example 12.50 prints as 12.5 in the document culture.
                        if (line.DiscountPercent != 0)
                        {
                            column.Item().Text(
                                    Fmt.Format(DocumentTexts.Line_Discount,
                                        line.DiscountPercent.ToString("0.##",
                                            DocumentPlaceholders.DocumentCulture)))
                                .FontSize(_style.SmallFontSize + 1f).FontColor(TemplateStyle.MutedColor);
                        }

                        // The labour share is shown only when the document enables it, the line is
                        // a lump sum, and the labour amount is present and non-zero.
                        if (_showLabor && line.IsLumpSum && line.LaborAmountNet is { } labor && labor != 0m)
                        {
                            column.Item().Text(Fmt.Format(DocumentTexts.Line_LumpSumLabor, Fmt.Money(labor)))
                                .FontSize(_style.SmallFontSize + 1f).FontColor(TemplateStyle.MutedColor);
                        }
                    });
                    table.Cell().Element(Padded).AlignRight()
                        .Text(Fmt.Quantity(line.Quantity));
                    table.Cell().Element(Padded).Text(line.UnitName);
                    table.Cell().Element(Padded).AlignRight()
                        .Text(Fmt.UnitPrice(line.UnitPrice));
                    if (_showVatColumn)
                    {
                        table.Cell().Element(Padded).AlignRight().Text(Fmt.Percent(line.VatRate));
                    }

                    // Optional amounts appear in parentheses and muted italics, marking them as
                    // not part of the sum.
                    var total = table.Cell().Element(Padded).AlignRight()
                        .Text(optional ? $"({Fmt.Money(row.Amount)})" : Fmt.Money(row.Amount));
                    if (optional)
                    {
                        total.FontColor(TemplateStyle.MutedColor).Italic();
                    }

                    break;
            }
        });
    }

    /// <summary>
    /// Renders the carried sum right-aligned in a 25 mm slot, matching the total column's width so
    /// the amount lines up under the line totals.
    /// </summary>
    private static void CarryRow(IContainer container, string label, decimal amount)
    {
        container.PaddingVertical(3).Row(row =>
        {
            row.RelativeItem().AlignRight().Text(label).Italic();
            row.ConstantItem(25, Unit.Millimetre).AlignRight().Text(Fmt.Money(amount)).Italic();
        });
    }

    private IContainer HeaderCell(IContainer container)
    {
        if (!_style.FilledTableHeader)
        {
            return container.BorderBottom(1).BorderColor(_style.RuleColor)
                .PaddingVertical(_style.RowPadding).PaddingHorizontal(2);
        }

        return container.Background(_style.Accent)
            .PaddingVertical(_style.RowPadding).PaddingHorizontal(2);
    }

    private IContainer Padded(IContainer container) =>
        container.PaddingVertical(_style.RowPadding).PaddingHorizontal(2);

    private static List<TableRow> BuildRows(Document document, DocumentTotals totals)
    {
        var rows = new List<TableRow>();
        // ToDictionary throws if two groups share a title position.
        var groupsByTitle = totals.Groups.ToDictionary(g => g.TitlePosition);
        GroupSubtotal? openGroup = null;

        // A group's subtotal row is emitted only when the next title starts or the lines end, so
        // it follows the group's last line.
        void CloseGroup()
        {
            if (openGroup is not null)
            {
                rows.Add(new TableRow(RowKind.GroupSubtotal, null,
                    Fmt.Format(DocumentTexts.Subtotal_Group, openGroup.Title), openGroup.Net, 0m));
                openGroup = null;
            }
        }

        foreach (var line in document.Lines.OrderBy(l => l.Position))
        {
            // Net amounts are matched by position; a line without a computed result counts as 0.
            var net = totals.Lines.FirstOrDefault(r => r.Position == line.Position)?.Net ?? 0m;
            switch (line.Kind)
            {
                case LineKind.Title:
                    CloseGroup();
                    // A title with no matching group leaves no group open, so no subtotal follows
                    // it.
                    openGroup = groupsByTitle.GetValueOrDefault(line.Position);
                    rows.Add(new TableRow(RowKind.Title, line, null, 0m, 0m));
                    break;
                case LineKind.Text:
                    rows.Add(new TableRow(RowKind.Text, line, null, 0m, 0m));
                    break;
                case LineKind.Optional:
                case LineKind.Alternative:
                    // Optional rows show their net as Amount but contribute 0 to carry-over sums.
                    rows.Add(new TableRow(RowKind.Optional, line, null, net, 0m));
                    break;
                default:
                    // Regular lines are the only rows whose net both shows and contributes.
                    rows.Add(new TableRow(RowKind.Line, line, null, net, net));
                    break;
            }
        }

        // Closes the last group, which no following title would otherwise close.
        CloseGroup();
        return rows;
    }
}
