/*
 * Loads the stored dunning settings into editable rows, checks them, and writes them back as one
 * settings value. LoadAsync fills the template choices, the level rows ordered by level and the
 * base-rate rows ordered by start date. It then remembers those values as the saved state, so the
 * base class can report unsaved changes by comparing CurrentState with that snapshot. SaveAsync
 * flushes pending bindings, gathers every validation message before stopping, and builds a fresh
 * DunningSettings from the rows. It refreshes the saved snapshot only when the store call
 * succeeds.
 */
using System.Collections.ObjectModel;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Settings;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// The dunning procedure: levels with wait, fee, payment term and text template, default interest,
/// the flat fee and the base rates, stored as <see cref="SettingKeys.Dunning"/>.
/// </summary>
public sealed partial class DunningSettingsViewModel(ISettingsStore settings, TextTemplateService templates) : EditorViewModel
{
    /// <summary>
    /// One row per dunning level; the Level number of each row is passed through unchanged to the
    /// saved DunningLevel.
    /// </summary>
    public ObservableCollection<DunningLevelRow> Levels { get; } = [];

    /// <summary>
    /// Base interest rates by start date; save rejects two rows with the same ValidFrom.
    /// </summary>
    public ObservableCollection<BaseRateRow> BaseRates { get; } = [];

    /// <summary>The reminder templates; the empty choice uses the default reminder text.</summary>
    public ObservableCollection<Option<Guid?>> Templates { get; } = [];

    [ObservableProperty] public partial bool ChargeInterest { get; set; }
    [ObservableProperty] public partial bool ChargeFlatFee { get; set; }

    public async Task LoadAsync()
    {
        var stored = await settings.GetAsync(SettingKeys.Dunning, new DunningSettings());
        Templates.Clear();
        // The first choice has a null id, which a level keeps as its TemplateId to use the default
        // reminder text.
        Templates.Add(new(null, Strings.Bank_IsDefault));
        foreach (var template in await templates.ListAsync(TextTemplateArea.Reminder))
        {
            Templates.Add(new(template.Id, template.Name));
        }
        Levels.Clear();
        // Rows are shown by level number whatever order the stored list has; save keeps the row
        // order as it stands.
        foreach (var level in stored.Levels.OrderBy(l => l.Level))
        {
            Levels.Add(new DunningLevelRow
            {
                Level = level.Level,
                Name = level.Name,
                DaysAfterPrevious = level.DaysAfterPrevious,
                Fee = level.Fee,
                PaymentDays = level.PaymentDays,
                TemplateId = level.TemplateId,
            });
        }
        BaseRates.Clear();
        foreach (var rate in stored.BaseRates.OrderBy(r => r.ValidFrom))
        {
            BaseRates.Add(new BaseRateRow { ValidFrom = rate.ValidFrom, Percent = rate.Percent });
        }
        ChargeInterest = stored.ChargeInterest;
        ChargeFlatFee = stored.ChargeFlatFee;
        // Messages from an earlier save are cleared, and the snapshot is taken only after every
        // field is set, so a freshly loaded form reports no unsaved changes.
        ClearMessages();
        RememberSavedState();
    }

    /// <summary>
    /// Only plain values go into the snapshot, not the row objects; the Level number of a row is
    /// not part of it, so changing only that number does not count as a change.
    /// </summary>
    protected override string CurrentState() => StateOf(
        Levels.Select(l => (l.Name, l.DaysAfterPrevious, l.Fee, l.PaymentDays, l.TemplateId)).ToList(),
        BaseRates.Select(r => (r.ValidFrom, r.Percent)).ToList(), ChargeInterest, ChargeFlatFee);

    /// <summary>Adds the rate of the last half-year change (1 January or 1 July), prefilled with the latest percent.</summary>
    [RelayCommand]
    private void AddBaseRate()
    {
        // The start is the latest half-year change: a day in March gives 1 January of the same
        // year, a day in August gives 1 July; the percent copies the row with the newest
        // ValidFrom, or 0 when there is none, and adding twice in one half-year yields two rows
        // with the same date, which save rejects.
        var today = DateOnly.FromDateTime(DateTime.Today);
        BaseRates.Add(new BaseRateRow
        {
            ValidFrom = new DateOnly(today.Year, today.Month >= 7 ? 7 : 1, 1),
            Percent = BaseRates.MaxBy(r => r.ValidFrom)?.Percent ?? 0m,
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Pending edits still in a focused input reach the rows before they are checked.
        BindingFlush.AllWindows();
        var errors = new List<string>();
        // All checks run before stopping, so several messages can be shown together.
        if (Levels.Any(l => string.IsNullOrWhiteSpace(l.Name)))
        {
            errors.Add(Strings.Dunning_NameMissing);
        }
        if (Levels.Any(l => l.DaysAfterPrevious < 0 || l.Fee < 0 || l.PaymentDays < 0))
        {
            errors.Add(Strings.Dunning_ValueRange);
        }
        // A rate needs a date of its own; the percent may be negative, as the base rate was for years.
        if (BaseRates.Any(r => r.ValidFrom == default || r.Percent is < -100m or > 100m)
            || BaseRates.GroupBy(r => r.ValidFrom).Any(g => g.Count() > 1))
        {
            errors.Add(Strings.Dunning_BaseRateInvalid);
        }
        // Returning here leaves the store and the saved snapshot untouched, so the form still
        // counts as changed.
        if (errors.Count > 0)
        {
            ShowErrors(errors);
            return;
        }

        // Level names are trimmed, and base rates are stored sorted by start date regardless of
        // the order the user entered them.
        var dunning = new DunningSettings
        {
            Levels = [.. Levels.Select(l => new DunningLevel(l.Level, l.Name.Trim(), l.DaysAfterPrevious, l.Fee, l.PaymentDays, l.TemplateId))],
            ChargeInterest = ChargeInterest,
            ChargeFlatFee = ChargeFlatFee,
            BaseRates = [.. BaseRates.OrderBy(r => r.ValidFrom).Select(r => new BaseInterestRate(r.ValidFrom, r.Percent))],
        };
        // RunAsync shows Dunning_Saved on success; on failure it shows the errors and returns
        // false, so the snapshot is kept and the edits still count as unsaved.
        if (await RunAsync(() => settings.SetAsync(SettingKeys.Dunning, dunning), Strings.Dunning_Saved))
        {
            RememberSavedState();
        }
    }
}
