/*
 * Manages expense receipts: it lists and filters them, builds drafts from files (reading
 * e-invoices through IEInvoiceService), checks for duplicates, saves and deletes them together
 * with their archived receipt files, and maintains expense categories. Each database method opens
 * its own context from the factory and disposes it, so no tracked state carries over between
 * calls. Receipt files are copied into the archive folder under year/month/"Belege" with a
 * generated name, and a content hash is stored on the expense. VerifyFileAsync checks that hash,
 * and ListInboxAsync uses it to hide inbox files that are already booked. SaveAsync and
 * DeleteAsync refuse expenses linked to a month closing.
 */
using App.Core.Audit;
using App.Core.Bookkeeping;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed class ExpenseService {
  /// <summary>Alle vom Programm akzeptierten Belegformate (PDF, Bild, zuordenbares
  /// XRechnung/ZUGFeRD).</summary>
  public static readonly IReadOnlyList<string> AllowedExtensions =
    [".pdf", ".jpg", ".jpeg", ".png", ".xml"];

  /// <summary>
  /// Only a factory is held, not a context; every method creates and disposes its own short-lived
  /// context.
  /// </summary>
  private readonly IDbContextFactory<AppDbContext> _factory;
  private readonly DataPaths _paths;
  private readonly IEInvoiceService _eInvoices;

  public ExpenseService(IDbContextFactory<AppDbContext> contextFactory, DataPaths paths,
                        IEInvoiceService eInvoices) {
    _factory = contextFactory;
    _paths = paths;
    _eInvoices = eInvoices;
  }

  /// <summary>Liste der Ausgaben, filterbar.</summary>
  public async Task<IReadOnlyList<ExpenseListItem>> ListAsync(DateOnly? from = null,
      DateOnly? to = null, string? search = null, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);

    // Read-only listing, so entities are not tracked; the date bounds are inclusive and run in the
    // database.
    var query = db.Expenses.AsNoTracking().AsQueryable();
    if (from is { } f)
      query = query.Where(e => e.Date >= f);
    if (to is { } t)
      query = query.Where(e => e.Date <= t);

    // The text search runs in memory after loading, so the culture-aware, case-insensitive
    // comparison is done by .NET.
    var expenses = await query.ToListAsync(cancellationToken);

    IEnumerable<Expense> filtered = expenses;
    if (!string.IsNullOrWhiteSpace(search)) {
      var term = search.Trim();
      // A null document number or note is treated as empty, so it never matches and never throws;
      // a search for " Miete " is trimmed and matches a supplier "miete GmbH".
      filtered = filtered.Where(e =>
        e.Supplier.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
        (e.DocumentNumber ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
        (e.Note ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase));
    }

    // Id-to-name map of all categories; an expense without a category, or with an unknown one,
    // gets an empty category name.
    var categories = await db.ExpenseCategories.AsNoTracking()
      .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

    // Newest receipt date first, and on equal dates the most recently created first; the last
    // three flags mean has archive file, came from an e-invoice, and lies in a closed month.
    return filtered
      .OrderByDescending(e => e.Date)
      .ThenByDescending(e => e.CreatedAt)
      .Select(e => new ExpenseListItem(
        e.Id, e.Date, e.Supplier, e.DocumentNumber,
        e.CategoryId is { } c ? categories.GetValueOrDefault(c, "") : "",
        e.NetTotal, e.TaxTotal, e.Gross, e.PaidOn,
        e.FileName is not null, e.FromEInvoice, e.MonthClosingId != null))
      .ToList();
  }

  public async Task<Expense?> GetAsync(Guid id, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    return await db.Expenses.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
  }

  /// <summary>Bereits erfasste Lieferanten; Vorbelegung der Suche.</summary>
  public async Task<IReadOnlyList<string>> SuppliersAsync(
      CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    var names = await db.Expenses.AsNoTracking().Select(e => e.Supplier).ToListAsync(cancellationToken);
    // Blank names are dropped and spellings that differ only in case collapse to the first one
    // seen, so "Acme" and "ACME" yield a single entry.
    return names.Where(n => n.Length > 0)
      .Distinct(StringComparer.CurrentCultureIgnoreCase)
      .Order(StringComparer.CurrentCulture)
      .ToList();
  }

  /// <summary>Kontenzuordnung, übernommen von der letzten Buchung bei demselben Lieferanten --
  /// der größte Zeitgewinn bei wiederkehrenden Buchungen (Miete, Versicherung, Anwalt).</summary>
  public async Task<Guid?> LastCategoryOfAsync(string supplier,
      CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // Loads every categorized expense and compares suppliers in memory, trimmed and
    // case-insensitively; the one with the latest date wins, and null comes back if the supplier
    // has none.
    var history = await db.Expenses.AsNoTracking()
      .Where(e => e.CategoryId != null)
      .Select(e => new { e.Supplier, e.CategoryId, e.Date })
      .ToListAsync(cancellationToken);
    return history
      .Where(e => string.Equals(e.Supplier, supplier.Trim(), StringComparison.CurrentCultureIgnoreCase))
      .OrderByDescending(e => e.Date)
      .Select(e => e.CategoryId)
      .FirstOrDefault();
  }

  /// <summary>
  /// Erzeugt aus einer vorhandenen Datei einen Vorschlag: E-Rechnung wird ausgelesen,
  /// alles andere ist ein Beleg, dessen Betrag von Hand einzutragen ist.
  /// </summary>
  public async Task<ExpenseDraft> DraftFromFileAsync(string? file,
      CancellationToken cancellationToken = default) {
    var today = DateOnly.FromDateTime(DateTime.Today);
    // Without a file, the draft is an empty expense dated today with no file and no message.
    if (file is null)
      return new ExpenseDraft(new Expense { Date = today }, null, null);

    // Throws DomainValidationException if the file is missing or its extension is not in
    // AllowedExtensions.
    CheckFile(file);
    var extension = Path.GetExtension(file).ToLowerInvariant();

    // Only .xml and .pdf are tried as e-invoices; image files always go to the default branch.
    switch (extension) {
      case ".xml":
      case ".pdf":
        // If EInvoiceReadException is thrown, the draft falls back to a blank expense that keeps
        // the file; the error message is passed on only for .xml, while a .pdf that fails is
        // treated quietly as an ordinary receipt.
        try {
          var read = _eInvoices.Read(await File.ReadAllBytesAsync(file, cancellationToken), Path.GetFileName(file));
          var expense = ExpenseRules.FromEInvoice(read, today);
          // Die Kontenzuordnung kommt vom letzten Beleg desselben Lieferanten.
          expense.CategoryId = await LastCategoryOfAsync(expense.Supplier, cancellationToken);
          return new ExpenseDraft(expense, file, null);
        } catch (EInvoiceReadException exception) {
          // Gescheiterter Versuch: der Beleg bleibt nutzbar, Betrag per Hand.
          return new ExpenseDraft(new Expense { Date = today }, file,
            extension == ".xml" ? exception.Message : null);
        }
      default:
        return new ExpenseDraft(new Expense { Date = today }, file, null);
    }
  }

  /// <summary>Vorhandene Belege, die zu dem Entwurf passen könnten; vor dem Speichern zu prüfen,
  /// damit dieselbe Rechnung nicht doppelt erfasst wird.</summary>
  public async Task<IReadOnlyList<ExpenseListItem>> FindDuplicatesAsync(Expense expense,
      string? newFile, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);

    // The hash is computed only when a new file is given and exists; otherwise only the
    // document-number rule can match.
    string? hash = newFile is not null && File.Exists(newFile)
        ? DocumentHash.ComputeFile(await File.ReadAllBytesAsync(newFile, cancellationToken))
        : null;
    // Key built from supplier and document number by Expense.DuplicateKey; the same function is
    // applied to each stored expense below.
    var key = Expense.DuplicateKey(expense.Supplier, expense.DocumentNumber);

    // The expense's own Id is excluded, so editing a saved receipt does not report itself as a
    // duplicate.
    var existing = await db.Expenses.AsNoTracking()
      .Where(e => e.Id != expense.Id)
      .ToListAsync(cancellationToken);

    // A match is the same file content, or the same key while the draft has a non-blank document
    // number; a draft without a number matches by file hash only.
    var matches = existing.Where(e =>
      (hash is not null && e.FileSha256 == hash) ||
      (!string.IsNullOrWhiteSpace(expense.DocumentNumber) &&
       Expense.DuplicateKey(e.Supplier, e.DocumentNumber) == key));

    // The category name is left empty in these results.
    return matches.Select(e => new ExpenseListItem(
      e.Id, e.Date, e.Supplier, e.DocumentNumber, "",
      e.NetTotal, e.TaxTotal, e.Gross, e.PaidOn,
      e.FileName is not null, e.FromEInvoice, e.MonthClosingId != null)).ToList();
  }

  /// <summary>
  /// Speichert einen Beleg. Liegt eine Datei bei, wird sie nach der
  /// Archiv-Namenskonvention eingelegt und die bisherige Datei in den Unterordner
  /// ersetzt verschoben -- auch ein Beleg mit Archivdatei ist änderbar:
  /// GoBD-konform ist nicht das Schreibverbot, sondern dass nichts verloren geht.
  /// In einen abgeschlossenen Monat wird nicht mehr geschrieben.
  /// </summary>
  public async Task<Expense> SaveAsync(Expense expense, string? newFile,
      CancellationToken cancellationToken = default) {
    // Normalization comes before validation, and validation against today's date throws with all
    // errors before any database or file work starts.
    ExpenseRules.Normalize(expense);
    DomainValidationException.ThrowIfAny(
      ExpenseRules.Validate(expense, DateOnly.FromDateTime(DateTime.Today)));
    if (newFile is not null)
      CheckFile(newFile);

    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // The lookup, the update or insert, the audit entry and the save all share this transaction.
    await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

    var existing = await db.Expenses.FirstOrDefaultAsync(e => e.Id == expense.Id, cancellationToken);
    // A null existing means a new expense; an existing one linked to a month closing is refused
    // before anything is written.
    if (existing?.MonthClosingId != null)
      throw new DomainValidationException(nameof(Expense), Messages.Expense_Locked);

    // Eine neu geschriebene Datei wird bei einem Fehler wieder gelöscht.
    string? written = null;
    try {
      // For updates the tracked row receives the form values; for a new expense the passed
      // instance itself is inserted and returned.
      var target = existing ?? expense;
      if (existing is not null) {
        existing.Supplier = expense.Supplier;
        existing.DocumentNumber = expense.DocumentNumber;
        existing.Date = expense.Date;
        existing.ServiceDate = expense.ServiceDate;
        existing.CategoryId = expense.CategoryId;
        // Neue Zeilenobjekte, keine geteilten Referenzen.
        existing.Amounts = expense.Amounts
          .Select(a => new ExpenseAmount { VatRate = a.VatRate, Net = a.Net, Tax = a.Tax })
          .ToList();
        existing.Gross = expense.Gross;
        existing.PaidOn = expense.PaidOn;
        existing.PaymentMethod = expense.PaymentMethod;
        existing.FromEInvoice = expense.FromEInvoice;
        existing.Note = expense.Note;
        existing.ProjectId = expense.ProjectId;
      } else {
        // Neuer Beleg: Monatsabschluss und Dateiangaben werden nicht vom Formular übernommen.
        expense.MonthClosingId = null;
        expense.FileName = null;
        expense.FileSha256 = null;
        expense.OriginalFileName = null;
        // Only queued here; the insert happens at SaveChangesAsync below.
        db.Expenses.Add(expense);
      }

      if (newFile is not null) {
        var content = await File.ReadAllBytesAsync(newFile, cancellationToken);
        var oldFile = target.FileName;

        // FileName stores the path relative to ArchiveFolder, e.g. a March receipt goes to year
        // folder, "03", "Belege", then the generated name; GetFilePath and Retire rebuild the
        // absolute path from it.
        var relative = Path.Combine(
          target.Date.Year.ToString("0000"), target.Date.Month.ToString("00"),
          "Belege", ArchiveName(target, newFile));
        // written is set before the write, so the catch block can remove the new file if anything
        // later fails.
        written = Path.Combine(_paths.ArchiveFolder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(written)!);
        await File.WriteAllBytesAsync(written, content, cancellationToken);

        target.FileName = relative;
        target.OriginalFileName = Path.GetFileName(newFile);
        target.FileSha256 = DocumentHash.ComputeFile(content);

        // The previous archive file is not deleted but moved into an "ersetzt" folder beside it.
        if (oldFile is not null)
          Retire(oldFile, "ersetzt");
      }

      // The audit entry gets the same context before SaveChangesAsync; the gross is formatted
      // invariantly, so 119.5 becomes "119.50", and a new file adds the first 12 characters of its
      // hash.
      await AuditLog.AppendAsync(db, existing is null ? AuditActions.ExpenseAdded : AuditActions.ExpenseChanged,
        nameof(Expense), target.Id,
        $"Beleg {target.Date:dd.MM.yyyy} {target.Supplier} {target.DocumentNumber} " +
        $"{target.Gross.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" +
        (newFile is not null ? $", Datei {target.FileSha256![..12]}" : ""), cancellationToken);
      await db.SaveChangesAsync(cancellationToken);
      await tx.CommitAsync(cancellationToken);
      return target;
    } catch {
      // Any failure removes the newly written archive file; the uncommitted transaction is rolled
      // back when it is disposed.
      if (written is not null && File.Exists(written)) File.Delete(written);
      throw;
    }
  }

  /// <summary>
  /// Löscht einen Beleg aus der Datenbank; die Datei wandert in den Unterordner
  /// geloescht neben ihrem bisherigen Platz.
  /// </summary>
  public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // An unknown id is a silent no-op.
    var expense = await db.Expenses.FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
    if (expense is null)
      return;
    if (expense.MonthClosingId != null)
      throw new DomainValidationException(nameof(Expense), Messages.Expense_Locked);

    // Removal and audit entry are saved together; the file is moved only after a successful save,
    // so a failed save leaves it in place.
    db.Expenses.Remove(expense);
    await AuditLog.AppendAsync(db, AuditActions.ExpenseDeleted, nameof(Expense), id,
      $"Beleg {expense.Date:dd.MM.yyyy} {expense.Supplier} {expense.DocumentNumber} gelöscht", cancellationToken);
    await db.SaveChangesAsync(cancellationToken);

    // The archive file moves into a "geloescht" folder next to its old location.
    if (expense.FileName is not null)
      Retire(expense.FileName, "geloescht");
  }

  /// <summary>Absoluter Pfad der Archivdatei; null, wenn keine vorhanden.</summary>
  public string? GetFilePath(Expense expense)
    => expense.FileName is null ? null : Path.Combine(_paths.ArchiveFolder, expense.FileName);

  /// <summary>
  /// Prüft, dass die archivierte Datei noch vorhanden ist und die beim Einlegen berechnete
  /// Prüfsumme hat (GoBD: Unveränderbarkeit).
  /// </summary>
  public async Task<bool> VerifyFileAsync(Expense expense,
      CancellationToken cancellationToken = default) {
    // An expense without a file counts as verified; a missing file or a different hash returns
    // false.
    if (expense.FileName is null)
      return true;
    var absolute = GetFilePath(expense)!;
    if (!File.Exists(absolute))
      return false;
    var content = await File.ReadAllBytesAsync(absolute, cancellationToken);
    return DocumentHash.ComputeFile(content) == expense.FileSha256;
  }

  /// <summary>
  /// Dateien im Eingangsordner, die noch nicht übernommen sind (Prüfsumme), nach
  /// Änderungszeitpunkt sortiert.
  /// </summary>
  public async Task<IReadOnlyList<InboxFile>> ListInboxAsync(string? folder,
      CancellationToken cancellationToken = default) {
    // A blank or nonexistent folder yields an empty list, not an error.
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
      return [];

    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // Hashes of all archived receipts; inbox files are compared by content, so a renamed copy is
    // still recognised.
    var known = (await db.Expenses.AsNoTracking()
      .Where(e => e.FileSha256 != null)
      .Select(e => e.FileSha256)
      .ToListAsync(cancellationToken)).ToHashSet();

    var result = new List<InboxFile>();
    // Only files directly in the folder with an allowed extension are listed, so files already
    // moved into the done subfolder no longer show up.
    foreach (var file in Directory.EnumerateFiles(folder).Where(IsAllowed)) {
      var info = new FileInfo(file);
      byte[] content;
      try {
        content = await File.ReadAllBytesAsync(file, cancellationToken);
      } catch (IOException) {
        continue; // gerade noch geschrieben
      }
      if (known.Contains(DocumentHash.ComputeFile(content)))
        continue; // bereits verbucht
      result.Add(new InboxFile(file, info.Name, info.LastWriteTime, info.Length));
    }
    // Oldest modification time first.
    return result.OrderBy(f => f.Modified).ToList();
  }

  /// <summary>Verschiebt die Datei in den Unterordner Übernommen des Eingangsordners
  /// (-Zeitstempel, falls dort schon eine gleichnamige liegt).</summary>
  public static void MarkInboxFileDone(string file) {
    // The done folder is created beside the file if needed.
    var directory = Path.Combine(Path.GetDirectoryName(file)!, InboxDoneFolderName);
    Directory.CreateDirectory(directory);
    var target = Path.Combine(directory, Path.GetFileName(file));
    // On a name clash a timestamp is appended, so "rechnung.pdf" becomes "rechnung_" plus
    // yyyyMMddHHmmss plus ".pdf".
    if (File.Exists(target))
      target = Path.Combine(directory,
        $"{Path.GetFileNameWithoutExtension(file)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(file)}");
    File.Move(file, target);
  }

  public const string InboxDoneFolderName = "Übernommen";

  /// <summary>
  /// The extension is lower-cased first, so ".PDF" is accepted as well.
  /// </summary>
  public static bool IsAllowed(string file) => AllowedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());

  /// <summary>Kategorien; inaktive nur auf Wunsch, damit alte Belege lesbar bleiben.</summary>
  public async Task<IReadOnlyList<ExpenseCategory>> ListCategoriesAsync(
      bool includeInactive = false, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // Unless includeInactive is set, only active categories are returned, sorted by SortOrder and
    // then by name.
    var categories = await db.ExpenseCategories.AsNoTracking()
      .Where(c => includeInactive || c.IsActive).ToListAsync(cancellationToken);
    return categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCulture).ToList();
  }

  /// <summary>
  /// Speichert die Kategorienliste in der übergebenen Reihenfolge. Neue haben eine leere Id.
  /// </summary>
  public async Task SaveCategoriesAsync(IReadOnlyList<ExpenseCategory> categories,
      CancellationToken cancellationToken = default) {
    // Names are trimmed, blank accounts become null, and every error in the list is collected
    // before a single exception is thrown.
    var invalid = new List<ValidationError>();
    foreach (var c in categories) {
      c.Name = c.Name.Trim();
      c.AccountSkr03 = string.IsNullOrWhiteSpace(c.AccountSkr03) ? null : c.AccountSkr03.Trim();
      c.AccountSkr04 = string.IsNullOrWhiteSpace(c.AccountSkr04) ? null : c.AccountSkr04.Trim();
      if (c.Name.Length == 0)
        invalid.Add(new ValidationError(nameof(ExpenseCategory.Name), Messages.Category_NameMissing));
      // An account is invalid when BookingBuilder.Normalize returns null for it; null accounts are
      // not checked.
      foreach (var account in new[] { c.AccountSkr03, c.AccountSkr04 }
          .Where(a => a is not null && BookingBuilder.Normalize(a) is null))
        invalid.Add(new ValidationError(nameof(ExpenseCategory.AccountSkr03),
          string.Format(Messages.Category_AccountInvalid, account)));
    }
    DomainValidationException.ThrowIfAny(invalid);

    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // All stored categories, tracked and keyed by Id, so that known entries are updated in place.
    var existing = await db.ExpenseCategories.ToDictionaryAsync(c => c.Id, cancellationToken);

    // SortOrder is renumbered 1..n in list order, e.g. the third entry gets 3; an unknown Id,
    // including an empty one, means insert, and stored categories missing from the list are left
    // untouched.
    var order = 1;
    foreach (var category in categories) {
      category.SortOrder = order++;
      if (existing.TryGetValue(category.Id, out var row))
        db.Entry(row).CurrentValues.SetValues(category);
      else
        db.ExpenseCategories.Add(category);
    }
    await db.SaveChangesAsync(cancellationToken);
  }

  /// <summary>Löscht nur, wenn kein Beleg darauf zeigt; sonst deaktivieren.</summary>
  public async Task DeleteCategoryAsync(Guid id, CancellationToken cancellationToken = default) {
    await using var db = await _factory.CreateDbContextAsync(cancellationToken);
    // Refused while any expense points to the category; otherwise it is deleted directly in the
    // database, and an unknown id deletes nothing.
    var used = await db.Expenses.AnyAsync(e => e.CategoryId == id, cancellationToken);
    if (used)
      throw new DomainValidationException(nameof(ExpenseCategory), Messages.Category_InUse);
    await db.ExpenseCategories.Where(c => c.Id == id).ExecuteDeleteAsync(cancellationToken);
  }

  /// <summary>
  /// Shared by DraftFromFileAsync and SaveAsync so both reject the same files.
  /// </summary>
  private static void CheckFile(string file) {
    if (!File.Exists(file))
      throw new DomainValidationException("File", Messages.Expense_FileMissing);
    if (!IsAllowed(file))
      throw new DomainValidationException("File", Messages.Expense_FileTypeInvalid);
  }

  private static string ArchiveName(Expense expense, string sourceFile) {
    // Parts are the date, the cleaned supplier (at most 40 characters), the cleaned document
    // number (at most 30) and 8 random hex characters; supplier "Stadtwerke Nord" with number "R
    // 17/3" gives date_Stadtwerke-Nord_R-17-3_random plus ".pdf".
    var parts = new[] { expense.Date.ToString("yyyy-MM-dd"), Safe(expense.Supplier, 40),
      Safe(expense.DocumentNumber, 30), Guid.NewGuid().ToString("N")[..8] };
    // Empty parts are skipped, so a missing document number leaves no double underscore.
    return string.Join('_', parts.Where(p => p.Length > 0)) + Path.GetExtension(sourceFile).ToLowerInvariant();
  }

  private static string Safe(string? value, int maxLength) {
    var invalid = Path.GetInvalidFileNameChars();
    // Null becomes empty; invalid file-name characters, whitespace and '_' turn into '-', so '_'
    // only ever appears as a separator, and leading or trailing '-' and '.' are removed.
    var cleaned = new string((value ?? "").Trim()
      .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) || c == '_' ? '-' : c).ToArray()).Trim('-', '.');
    return cleaned.Length > maxLength ? cleaned[..maxLength] : cleaned;
  }

  private void Retire(string relative, string subfolder) {
    // A file that is already gone is ignored; otherwise it is moved into the given subfolder next
    // to it.
    var absolute = Path.Combine(_paths.ArchiveFolder, relative);
    if (!File.Exists(absolute))
      return;
    var directory = Path.Combine(Path.GetDirectoryName(absolute)!, subfolder);
    Directory.CreateDirectory(directory);
    var target = Path.Combine(directory, Path.GetFileName(absolute));
    File.Move(absolute, target, overwrite: false);
  }
}
