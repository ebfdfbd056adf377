/*
 * Stores and queries appointments and team members, opening a fresh EF Core context from the
 * factory in every call, so no tracked state outlives a call. The listing methods read without
 * tracking and pass the rows through WithNamesAsync, which fetches customer and order names in two
 * batch queries and sorts the result. SaveAsync and SetStatusAsync both run CreateNextIfDone
 * before saving, so the follow-up of a recurring appointment is written in the same save.
 * LinkInvoiceAsync later stamps the issued invoice onto that follow-up as its template.
 */
using App.Core.Calendar;
using App.Core.Domain;
using App.Core.Licensing;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Reads and writes appointments and the shared team.
/// </summary>
public sealed class AppointmentService(IDbContextFactory<AppDbContext> contextFactory,
    IFeatureGate? features = null, DataPaths? paths = null)
{
    private IDbContextFactory<AppDbContext> contextFactory = contextFactory;
    /// <summary>
    /// When null, SaveAsync inserts new appointments without any feature check.
    /// </summary>
    private IFeatureGate? features = features;
    /// <summary>
    /// Passed to PhotoService when an appointment is deleted, and may be null.
    /// </summary>
    private DataPaths? paths = paths;
    /// <summary>Every appointment of the range, self-contained for display.</summary>
    public async Task<IReadOnlyList<AppointmentItem>> ListAsync(DateOnly from, DateOnly to,
        Guid? memberId = null, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        List<Appointment> list = await db.Appointments.AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to)
            .ToListAsync(cancellationToken);
        // The member filter runs in memory, so the database returns every appointment of the range
        // first.
        if (memberId is { } member)
            list = list.Where(a => a.AssigneeIds.Contains(member)).ToList();
        return await WithNamesAsync(db, list, cancellationToken);
    }

    /// <summary>Every appointment of one order, newest first.</summary>
    public async Task<IReadOnlyList<AppointmentItem>> ForProjectAsync(Guid projectId,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        List<Appointment> list = await db.Appointments.AsNoTracking()
            .Where(a => a.ProjectId == projectId)
            .ToListAsync(cancellationToken);
        IReadOnlyList<AppointmentItem> items = await WithNamesAsync(db, list, cancellationToken);
        // WithNamesAsync has already sorted ascending, so this sorts again. All-day appointments
        // start at 00:00, so they come after the timed ones of the same day.
        return items.OrderByDescending(i => i.Appointment.Date)
            .ThenByDescending(i => i.Appointment.Start)
            .ToList();
    }

    /// <summary>One appointment as stored.</summary>
    public async Task<Appointment?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Appointments.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
    }

    /// <summary>Other appointments the edited one lies on top of.</summary>
    public async Task<IReadOnlyList<AppointmentConflict>> ConflictsAsync(Appointment appointment,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The edited appointment is left out by its Id. A new, unsaved appointment is compared
        // with the whole day.
        List<Appointment> day = await db.Appointments.AsNoTracking()
            .Where(a => a.Date == appointment.Date && a.Id != appointment.Id)
            .ToListAsync(cancellationToken);
        return CalendarLayout.Conflicts(appointment, day);
    }

    /// <summary>Saves an appointment, inserting it when it is new.</summary>
    public async Task<Appointment> SaveAsync(Appointment appointment,
        CancellationToken cancellationToken = default)
    {
        // Clean turns blank optional texts into null and trims the rest.
        appointment.Title = appointment.Title.Trim();
        appointment.Location = Clean(appointment.Location);
        appointment.Notes = Clean(appointment.Notes);
        appointment.Report = Clean(appointment.Report);
        if (appointment.AllDay)
        {
            // Stored down to the minute, so the whole day is meant.
            appointment.Start = TimeOnly.MinValue;
            // An all-day appointment on any date is stored as 00:00 to 23:59.
            appointment.End = new TimeOnly(23, 59);
        }

        // Validation runs on the normalised values and before a context is opened, so invalid
        // input throws without touching the database.
        DomainValidationException.ThrowIfAny(AppointmentValidator.Validate(appointment));

        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // This query is tracked, so changes made to stored below are written by SaveChangesAsync.
        Appointment? stored = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointment.Id,
            cancellationToken);
        if (stored is null)
        {
            // The gate is checked only when inserting, so existing appointments stay editable
            // while the feature is blocked.
            string? reason = features?.BlockedReason(ProductFeature.Calendar);
            if (reason is not null) throw new DomainValidationException("Appointment", reason);
            db.Appointments.Add(appointment);
        }
        else
        {
            DateTime created = stored.CreatedAt;
            // A job, its invoice and its next dates are written elsewhere, so
            // the copy the dialog works on must not erase them.
            Guid? invoice = stored.InvoiceId;
            Guid? template = stored.TemplateInvoiceId;
            Guid? next = stored.NextId;
            // SetValues overwrites every scalar property with the incoming values, including the
            // ones kept above.
            db.Entry(stored).CurrentValues.SetValues(appointment);
            // The list is copied, so the tracked entity does not share the caller's list.
            stored.AssigneeIds = appointment.AssigneeIds.ToList();
            stored.CreatedAt = created;
            // An incoming non-null value wins, and a null falls back to the stored one. So
            // SaveAsync can never clear these links.
            stored.InvoiceId ??= invoice;
            stored.TemplateInvoiceId ??= template;
            stored.NextId ??= next;
        }

        // For a new appointment the caller's object is itself the tracked entity that gets
        // returned.
        Appointment saved = stored ?? appointment;
        // This runs before SaveChangesAsync, so the follow-up and the NextId link are saved
        // together with the edit.
        CreateNextIfDone(db, saved);
        await db.SaveChangesAsync(cancellationToken);
        return saved;
    }

    /// <summary>Moves an appointment to a new day and, optionally, a new time.</summary>
    public async Task MoveAsync(Guid id, DateOnly date, TimeOnly? start,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when the id is missing, unlike SetStatusAsync, which returns quietly.
        Appointment appointment = await db.Appointments.FirstAsync(a => a.Id == id, cancellationToken);
        // The length is taken before the move. For example, 09:00 to 10:30 gives 1:30.
        TimeSpan length = appointment.End - appointment.Start;
        appointment.Date = date;
        // All-day appointments, and calls without a start, change only their date.
        if (start is { } s && !appointment.AllDay)
        {
            TimeOnly end = s.Add(length, out int overflow);
            appointment.Start = s;
            // Moving 09:00 to 10:30 to a start of 23:00 wraps the end past midnight to 00:30 with
            // overflow 1, so the end is clamped to 23:59 on the same day.
            appointment.End = overflow > 0 ? new TimeOnly(23, 59) : end;
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Sets the progress of one appointment.</summary>
    public async Task SetStatusAsync(Guid id, AppointmentStatus status,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        Appointment? appointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
        if (appointment is null) return;
        appointment.Status = status;
        // Setting Done here creates the follow-up of a recurring appointment.
        CreateNextIfDone(db, appointment);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Connects an issued invoice with its appointment, and its follow-up.
    /// The copied appointment keeps the template so the next visit can issue
    /// the invoice again.
    /// </summary>
    public async Task LinkInvoiceAsync(Guid appointmentId, Guid invoiceId,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        Appointment? visit = await db.Appointments
            .FirstOrDefaultAsync(a => a.Id == appointmentId, cancellationToken);
        // An unknown appointment id is ignored, and the save below then writes nothing.
        if (visit is not null)
        {
            visit.InvoiceId = invoiceId;
            // A follow-up exists only once the visit was marked Done. If the invoice is linked
            // earlier, CreateNextIfDone copies InvoiceId into the follow-up's template later
            // instead.
            if (visit.NextId is { } next)
            {
                Appointment? follow = await db.Appointments.FirstOrDefaultAsync(a => a.Id == next,
                    cancellationToken);
                if (follow is not null) follow.TemplateInvoiceId = invoiceId;
            }
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Copies a recurring appointment onto its next date once it is done.
    /// </summary>
    private static void CreateNextIfDone(AppDbContext db, Appointment appointment)
    {
        // The NextId guard limits each appointment to one follow-up. Setting Done, then Planned,
        // then Done again adds no second copy.
        if (appointment.Status != AppointmentStatus.Done
            || appointment.Recurrence == AppointmentRecurrence.None
            || appointment.NextId is not null)
            return;
        // Report, InvoiceId and NextId are not carried over, and the copy starts as Planned.
        Appointment next = new()
        {
            Title = appointment.Title,
            Type = appointment.Type,
            Status = AppointmentStatus.Planned,
            Date = Appointment.NextDate(appointment.Date, appointment.Recurrence),
            Start = appointment.Start,
            End = appointment.End,
            AllDay = appointment.AllDay,
            CustomerId = appointment.CustomerId,
            ProjectId = appointment.ProjectId,
            Location = appointment.Location,
            Notes = appointment.Notes,
            AssigneeIds = appointment.AssigneeIds.ToList(),
            Recurrence = appointment.Recurrence,
            TemplateInvoiceId = appointment.InvoiceId ?? appointment.TemplateInvoiceId
        };
        db.Appointments.Add(next);
        // The Id is read after Add, where EF Core generates a Guid key for the entity if it has
        // none, so the link points at the row being inserted.
        appointment.NextId = next.Id;
    }

    /// <summary>Deletes one appointment.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // ExecuteDeleteAsync deletes in the database without loading the row, so an unknown id
        // deletes nothing. Photos are removed afterwards in any case.
        await db.Appointments.Where(a => a.Id == id).ExecuteDeleteAsync(cancellationToken);
        await PhotoService.DeleteAllAsync(db, paths, PhotoOwner.Appointment, id, cancellationToken);
    }

    // ------------------------------------------------------------------
    // Team
    // ------------------------------------------------------------------

    /// <summary>Every team member, by their order.</summary>
    public async Task<IReadOnlyList<TeamMember>> ListMembersAsync(bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // All members are loaded, then filtered and sorted in memory. Names with equal SortOrder
        // are compared case-insensitively in the current culture.
        List<TeamMember> list = await db.TeamMembers.AsNoTracking().ToListAsync(cancellationToken);
        return list.Where(m => includeInactive || m.IsActive)
            .OrderBy(m => m.SortOrder).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Replaces the team wholesale, so order, colours and activity are decided
    /// in the list itself. Members that carry appointments are switched off
    /// rather than removed.
    /// </summary>
    public async Task SaveMembersAsync(IReadOnlyList<TeamMember> members,
        CancellationToken cancellationToken = default)
    {
        // Take(1) reports at most one error, however many names are blank, and it throws before
        // the database is opened.
        DomainValidationException.ThrowIfAny(members
            .Where(m => string.IsNullOrWhiteSpace(m.Name))
            .Select(_ => new ValidationError("Name", Messages.TeamMember_NameRequired))
            .Take(1)
            .ToList());

        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        List<TeamMember> stored = await db.TeamMembers.ToListAsync(cancellationToken);
        // This collects every member id assigned to any appointment, across all appointments in
        // the database.
        HashSet<Guid> used = (await db.Appointments.AsNoTracking()
                .Select(a => a.AssigneeIds)
                .ToListAsync(cancellationToken))
            .SelectMany(x => x)
            .ToHashSet();

        for (int i = 0; i < members.Count; i++)
        {
            TeamMember member = members[i];
            member.Name = member.Name.Trim();
            // The list position becomes the sort order. The third entry gets 2.
            member.SortOrder = i;
            // An existing row is updated field by field. The incoming object is added only when
            // its Id is new.
            TeamMember? existing = stored.FirstOrDefault(s => s.Id == member.Id);
            if (existing is not null)
            {
                existing.Name = member.Name;
                existing.ColorIndex = member.ColorIndex;
                existing.IsActive = member.IsActive;
                existing.SortOrder = i;
            }
            else db.TeamMembers.Add(member);
        }

        // These are stored members missing from the new list. A missing member still assigned to
        // an appointment becomes inactive; one assigned to none is deleted.
        foreach (TeamMember removed in stored.Where(s => members.All(m => m.Id != s.Id)))
        {
            if (used.Contains(removed.Id)) removed.IsActive = false;
            else db.TeamMembers.Remove(removed);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Appointments with their customer and order names.</summary>
    private static async Task<IReadOnlyList<AppointmentItem>> WithNamesAsync(AppDbContext db,
        List<Appointment> list, CancellationToken cancellationToken)
    {
        // OfType<Guid> drops the null ids, so appointments without a customer or order add nothing
        // to the lookups.
        List<Guid> customerIds = list.Select(a => a.CustomerId).OfType<Guid>().Distinct().ToList();
        List<Guid> projectIds = list.Select(a => a.ProjectId).OfType<Guid>().Distinct().ToList();
        List<Customer> customerList = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToListAsync(cancellationToken);
        // A customer id with no matching row gets a null name from GetValueOrDefault below.
        Dictionary<Guid, string> customers = customerList.ToDictionary(c => c.Id, c => c.DisplayName);
        Dictionary<Guid, string> projects = await db.Projects.AsNoTracking()
            .Where(p => projectIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);
        // The key 0 puts all-day appointments before timed ones on the same date, and timed ones
        // follow by start time.
        return list.OrderBy(a => a.Date).ThenBy(a => a.AllDay ? 0 : 1).ThenBy(a => a.Start)
            .Select(a => new AppointmentItem(a,
                a.CustomerId is { } c ? customers.GetValueOrDefault(c) : null,
                a.ProjectId is { } p ? projects.GetValueOrDefault(p) : null))
            .ToList();
    }

    /// <summary>
    /// Both null and whitespace-only text become null. For example, "  Hall 2 " becomes "Hall 2".
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
