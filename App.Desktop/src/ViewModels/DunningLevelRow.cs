using App.Core.Domain;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>Eine Mahnstufe in der Fristenstaffel der Optionen.</summary>
public sealed partial class DunningLevelRow : ObservableObject
{
    /// <summary>
    /// Level 0 is the first dunning stage. Its wait counts from the due date, and every higher
    /// level counts from the previous one.
    /// </summary>
    public int Level { get; init; }

    [ObservableProperty]
    public partial string Name { get; set; } = "";

    [ObservableProperty]
    public partial int DaysAfterPrevious { get; set; }

    [ObservableProperty]
    public partial decimal Fee { get; set; }

    [ObservableProperty]
    public partial int PaymentDays { get; set; }

    /// <summary>Die gewählte Vorlage.</summary>
    [ObservableProperty]
    public partial Guid? TemplateId { get; set; }

    /// <summary>Die erste Stufe zählt ab der Fälligkeit, jede weitere ab der vorigen.</summary>
    public string WaitLabel => Level == 0 ? Strings.Dunning_DaysAfterDue : Strings.Dunning_DaysAfterPrevious;

    /// <summary>
    /// The row displays as its name wherever it is rendered as plain text.
    /// </summary>
    public override string ToString() => Name;
}
