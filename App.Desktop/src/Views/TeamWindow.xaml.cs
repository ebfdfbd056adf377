using System.Collections.ObjectModel;
using System.Windows;
using App.Core.Domain;
using App.Core.Validation;
using App.Desktop.Resources;
using App.Desktop.ViewModels;
using App.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Views;

/// <summary>
/// Manage the team members, each with a personal calendar colour.
/// A service dialog rather than a settings tab — a team is a few people to add, recolour and take
/// off, which reads better at full size.
/// </summary>
public partial class TeamWindow
{
    private readonly AppointmentService _service;
    private readonly ObservableCollection<Row> _rows = new();

    private TeamWindow(AppointmentService service)
    {
        InitializeComponent();
        _service = service;
        Items.ItemsSource = _rows;
        Loaded += async (_, _) =>
        {
            // Inactive members are listed as well, presumably via the true argument, so they can
            // be reactivated.
            foreach (var m in await service.ListMembersAsync(true))
            {
                _rows.Add(new Row(m));
            }

            // With no members yet, there is an empty row to fill in rather than an empty list
            // with no hint that a team goes here.
            if (_rows.Count == 0)
            {
                OnAdd(this, new RoutedEventArgs());
            }
        };
    }

    /// <summary>
    /// Owned by the active window if there is one, else the main window, so the dialog centres over
    /// what the user is looking at.
    /// </summary>
    public static bool Open(IServiceProvider services) =>
        new TeamWindow(services.GetRequiredService<AppointmentService>())
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow,
        }.ShowDialog() ?? false;

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var used = _rows.Select(r => r.ColorIndex).ToHashSet();
        // The first palette index no row holds; once every colour is taken, colours repeat by row
        // count, so with 8 colours a ninth row gets index 8 % 8 = 0.
        var fresh = Enumerable.Range(0, CalendarColors.Members.Count).FirstOrDefault(i => !used.Contains(i), _rows.Count % CalendarColors.Members.Count);
        _rows.Add(new Row(new TeamMember { ColorIndex = fresh }));
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement b && b.DataContext is Row row)
        {
            _rows.Remove(row);
        }
    }

    private async void OnOk(object sender, RoutedEventArgs e)
    {
        // Same as the settings screens: a name still sitting in its box was never written to the
        // row and would otherwise be missing from the save.
        Desktop.Services.BindingFlush.AllWindows();
        // Rows left with a blank name are dropped rather than saved, so an added but unfilled row
        // never reaches the service.
        var members = _rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)).Select(r => r.ToMember()).ToList();
        try
        {
            await _service.SaveMembersAsync(members);
            DialogResult = true;
        }
        catch (DomainValidationException ex)
        {
            // Validation messages are shown one per line and the dialog stays open for correction.
            Error.Text = string.Join(Environment.NewLine, ex.Errors.Select(x => x.Message));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Serilog.Log.Error(ex, "Saving team members failed");
            Error.Text = Strings.Team_SaveFailed;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private sealed partial class Row : ObservableObject
    {
        public Row(TeamMember member)
        {
            Member = member;
            Name = member.Name;
            // Math.Abs and the modulo keep a stored index inside the palette, so a value saved
            // under a larger palette or a negative one still maps to a colour.
            ColorIndex = Math.Abs(member.ColorIndex) % CalendarColors.Members.Count;
            IsActive = member.IsActive;
        }

        public TeamMember Member { get; }

        /// <summary>The palette the colour is picked from.</summary>
        public IReadOnlyList<string> Colors => CalendarColors.Members;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Initials))]
        public partial string? Name { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Color))]
        public partial int ColorIndex { get; set; }

        [ObservableProperty]
        public partial bool IsActive { get; set; }

        /// <summary>The chip's own colour, as the calendar will wear it.</summary>
        public string Color => CalendarColors.Member(ColorIndex);

        /// <summary>What is shown on the chip — a name is read faster than a colour.</summary>
        public string Initials => new TeamMember { Name = Name! }.Initials;

        /// <summary>
        /// Writes the edits back onto the same member instance it was built from, so its identity
        /// and any fields not shown here carry through to the save.
        /// </summary>
        public TeamMember ToMember()
        {
            Member.Name = Name ?? "";
            Member.ColorIndex = ColorIndex;
            Member.IsActive = IsActive;
            return Member;
        }
    }
}
