using App.Core.Domain;

namespace App.Core.Payments;

/// <summary>One matched part: which invoice a (share of a) booking is posted against.</summary>
public sealed record MatchPart(OpenInvoice Invoice, decimal Amount, decimal CashDiscount);

/// <summary>A booking's proposed match: zero (not found), one (certain) or several parts.</summary>
public sealed record BankMatch(
    BankTransaction Transaction,
    IReadOnlyList<MatchPart> Parts,
    MatchConfidence Confidence);

/// <summary>
/// Matches bank bookings against open invoices — the engine behind the bank-statement import.
/// A booking matches invoice(s) when the invoice number stands in the Verwendungszweck; failing
/// that, when the amount (with the Skonto deduction) is exact and a name matches. Partial payments
/// are first-class — an invoice can be cleared by several bookings.
/// </summary>
public static class BankMatching
{
    /// <summary>
    /// Matches in booking-date order, taking invoices off in sequence: one shared Rechnungsnummer
    /// covering several open invoices resolves to several parts, and what a booking settles comes
    /// off the invoice before the next booking is matched.
    /// </summary>
    public static IReadOnlyList<BankMatch> MatchAll(
        IEnumerable<BankTransaction> transactions, IEnumerable<OpenInvoice> openInvoices)
    {
        // Only invoices with something still open enter the pool; keyed by Id so each part below
        // can find and reduce its invoice.
        var pool = openInvoices.Where(i => i.Open > 0).ToDictionary(i => i.Id);
        var results = new List<BankMatch>();
        // Booking-date order matters: an earlier booking's settlement must come off the pool
        // before a later one is matched against it.
        foreach (var tx in transactions.OrderBy(t => t.BookingDate))
        {
            // A snapshot of the pool as it stands now, so each booking sees what earlier bookings
            // left open.
            var match = Match(tx, pool.Values.ToList());
            foreach (var part in match.Parts)
            {
                var invoice = pool[part.Invoice.Id];
                // Discount counts as settled too: an invoice of 100 paid with 98 and 2 Skonto
                // leaves 0 and drops out.
                var remaining = invoice.Open - part.Amount - part.CashDiscount;
                // Fully settled or overpaid invoices leave the pool, so no later booking can match
                // them.
                if (remaining <= 0) pool.Remove(invoice.Id);
                else pool[invoice.Id] = invoice with { Open = remaining };
            }
            results.Add(match);
        }
        return results;
    }

    public static BankMatch Match(BankTransaction tx, IReadOnlyList<OpenInvoice> open)
    {
        // Outgoing bookings never match an invoice.
        if (!tx.IsIncoming) return new BankMatch(tx, [], MatchConfidence.None);
        var purpose = Normalize(tx.Purpose);
        // The same text with its separators kept as spaces, so numbers listed side by side stay apart.
        var spacedPurpose = NormalizeSpaced(tx.Purpose);

        // The invoice number wins: it names itself, so it matches even across a different debtor.
        var byNumber = open
            .Where(i => ContainsNumber(purpose, Normalize(i.Number))
                        || ContainsNumber(spacedPurpose, Normalize(i.Number)))
            .OrderBy(i => i.Date).ThenBy(i => i.Number, StringComparer.Ordinal).ToList();
        if (byNumber.Count == 1)
        {
            // One invoice named: the booking is the whole amount — or the amount less Skonto.
            var invoice = byNumber[0];
            var discount = invoice.CashDiscountOn(tx.BookingDate);
            // Exact decimal equality: a booking one cent off falls through to Likely.
            if (tx.Amount == invoice.Open)
                return new BankMatch(tx, [new MatchPart(invoice, tx.Amount, 0)], MatchConfidence.Sure);
            if (discount > 0 && tx.Amount == invoice.Open - discount)
                return new BankMatch(tx, [new MatchPart(invoice, tx.Amount, discount)], MatchConfidence.Sure);
            // Neither amount fits, so this is taken as a partial payment or an overpayment against
            // the named invoice, and no discount is granted.
            return new BankMatch(tx, [new MatchPart(invoice, tx.Amount, 0)], MatchConfidence.Likely);
        }
        if (byNumber.Count > 1)
        {
            // Several invoices named (one shared Rechnungsnummer): split the booking over them,
            // oldest first, each taking its open amount until the booking is used up. An exact
            // sum says the split is certain; otherwise the overpayment — if any — stays on the
            // last part open, to be turned into a payment on account.
            var parts = new List<MatchPart>();
            var remaining = tx.Amount;
            // The loop also stops once the booking is used up, so later invoices may get no part
            // at all.
            for (var i = 0; i < byNumber.Count && remaining > 0; i++)
            {
                // The last invoice takes whatever remains, even beyond its open amount. For a
                // booking of 150 over invoices open 100 and 30, the parts are 100 and 50.
                var amount = i == byNumber.Count - 1 ? remaining : Math.Min(remaining, byNumber[i].Open);
                parts.Add(new MatchPart(byNumber[i], amount, 0));
                remaining -= amount;
            }
            // No Skonto is considered for a split, so only an exact sum of the open amounts is
            // Sure.
            return new BankMatch(tx, parts, byNumber.Sum(n => n.Open) == tx.Amount
                ? MatchConfidence.Sure : MatchConfidence.Likely);
        }

        // Otherwise: a single open invoice for exactly the booking (less Skonto), naming the debtor.
        var candidates = open
            .Select(i => (Invoice: i, Discount: i.CashDiscountOn(tx.BookingDate)))
            .Where(x => x.Invoice.Open == tx.Amount || (x.Discount > 0 && x.Invoice.Open - x.Discount == tx.Amount))
            .ToList();
        // The name is searched in the purpose text as well as the counterparty, since the payer
        // may be someone else.
        var counterparty = Normalize(tx.Counterparty) + Normalize(tx.Purpose);
        var named = candidates.Where(x => NameMatches(x.Invoice.CustomerName, counterparty)).ToList();
        // A unique name match wins; failing that, a unique amount match alone is accepted at lower
        // confidence. When neither is unique, nothing is chosen.
        var chosen = named.Count == 1 ? named[0] : candidates.Count == 1 ? candidates[0] : default;
        // The default tuple has a null Invoice, which is how "no choice" shows.
        if (chosen.Invoice is null)
            return new BankMatch(tx, [], MatchConfidence.None);
        // If the full open amount was paid, no discount is taken, even when Skonto would have
        // applied.
        var discountUsed = chosen.Invoice.Open == tx.Amount ? 0 : chosen.Discount;
        return new BankMatch(tx,
            [new MatchPart(chosen.Invoice, tx.Amount, discountUsed)],
            named.Count == 1 ? MatchConfidence.Likely : MatchConfidence.Possible);
    }

    /// <summary>The number appears as a whole token — "RE517" must not match inside "RE5171".</summary>
    private static bool ContainsNumber(string purpose, string number)
    {
        // An empty number would be found at every position.
        if (number.Length == 0) return false;
        // Every occurrence is tried, because the first one may be embedded in a longer number
        // while a later one stands alone.
        for (var i = purpose.IndexOf(number, StringComparison.Ordinal); i >= 0;
            i = purpose.IndexOf(number, i + 1, StringComparison.Ordinal))
        {
            var tail = i + number.Length;
            // A boundary only counts as broken between two digits, so "RE517A" still matches
            // "RE517".
            var tailBroken = tail < purpose.Length && char.IsAsciiDigit(purpose[tail])
                             && char.IsAsciiDigit(number[^1]);
            var headBroken = i > 0 && char.IsAsciiDigit(purpose[i - 1]) && char.IsAsciiDigit(number[0]);
            if (!tailBroken && !headBroken) return true;
        }
        return false;
    }

    /// <summary>Any distinctive word of the customer's name appears in the booking's text.</summary>
    private static bool NameMatches(string customerName, string normalizedBooking) =>
        customerName.Split(new[] { ' ', ',', '.', '-', '&', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(w => w.Length >= 3 && w is not ("GMBH" or "HERR" or "FRAU" or "UND" or "FIRMA"))
            .Any(w => normalizedBooking.Contains(w, StringComparison.Ordinal));

    /// <summary>Like <see cref="Normalize"/>, but each run of separators becomes one space.</summary>
    private static string NormalizeSpaced(string? text) =>
        string.Join(' ', new string((text ?? "").Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize));

    /// <summary>
    /// Uppercase, umlauts spelled out (MUELLER must find "Müller"), everything but letters and
    /// digits dropped — so "Rechnung RE-0001/2026" and "re  0001 2026" meet in the middle.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new System.Text.StringBuilder(text.Length);
        // Uppercasing first means only the uppercase umlauts need cases; 'ß' has no
        // single-character uppercase under invariant rules and so still arrives as itself.
        foreach (var ch in text.ToUpperInvariant())
        {
            switch (ch)
            {
                case 'Ä': sb.Append("AE"); break;
                case 'Ö': sb.Append("OE"); break;
                case 'Ü': sb.Append("UE"); break;
                case 'ß': sb.Append("SS"); break;
                default:
                    // Other non-ASCII letters such as 'É' are dropped rather than transliterated.
                    if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }
}
