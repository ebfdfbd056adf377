using App.Core.Resources;

namespace App.Core.Dunning;

/// <summary>One step of the dunning procedure. Level 0 is the payment reminder; its wait counts from the due date.</summary>
public sealed record DunningLevel(int Level, string Name, int DaysAfterPrevious, decimal Fee, int PaymentDays, Guid? TemplateId = null);

/// <summary>The base interest rate (§ 247 BGB) in force from a date.</summary>
public sealed record BaseInterestRate(DateOnly ValidFrom, decimal Percent);

/// <summary>The dunning procedure, stored under the setting "dunning.settings".</summary>
public sealed class DunningSettings
{
    public List<DunningLevel> Levels { get; set; } =
    [
        new(0, DocumentTexts.Dunning_Level0, 7, 0m, 7),
        new(1, DocumentTexts.Dunning_Level1, 14, 5m, 7),
        new(2, DocumentTexts.Dunning_Level2, 14, 10m, 7),
    ];

    /// <summary>Statutory default interest (§ 288 BGB) on reminders.</summary>
    public bool ChargeInterest { get; set; }

    /// <summary>The flat fee for business customers (§ 288 Abs. 5 BGB), at most once per invoice.</summary>
    public bool ChargeFlatFee { get; set; }

    public List<BaseInterestRate> BaseRates { get; set; } = [];

    /// <summary>The level after the given one (the first level after none), or null past the last.</summary>
    public DunningLevel? LevelAfter(int? lastLevel)
        => Levels.Where(l => lastLevel is null || l.Level > lastLevel.Value).MinBy(l => l.Level);

    /// <summary>The base rate in force on the day, or null when none is on record.</summary>
    public BaseInterestRate? BaseRateOn(DateOnly day)
        => BaseRates.Where(r => r.ValidFrom <= day).MaxBy(r => r.ValidFrom);

    /// <summary>
    /// The base rate changes on 1 January and 1 July: outdated when the rate in force today
    /// (if any) started before the last of those dates.
    /// </summary>
    public bool IsBaseRateOutdated(DateOnly today)
    {
        var lastChange = new DateOnly(today.Year, today.Month >= 7 ? 7 : 1, 1);
        return BaseRateOn(today) is not { } rate || rate.ValidFrom < lastChange;
    }
}
