using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

public partial class CalendarPage : Page
{
    private readonly CalendarViewModel _viewModel;
    private CalendarItem? _pressed;
    private Point _pressedAt;
    private double _grabOffset;

    public CalendarPage(CalendarViewModel viewModel)
    {
        this.InitializeComponent();
        PageLayout.UseOwnScrolling(this);
        _viewModel = viewModel;
        this.DataContext = viewModel;
        // Scrolling waits for LoadAsync so the offset applies once the loaded grid is in place.
        this.Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();
            this.ScrollToWorkingHours();
        };
    }

    /// <summary>
    /// Offset 50 at one pixel per minute starts the view 50 minutes after the grid's 06:00 top.
    /// </summary>
    private void ScrollToWorkingHours() => Scroller.ScrollToVerticalOffset(50);

    /// <summary>
    /// Runs on every resize because the scrollbar can appear or vanish as the content height
    /// changes.
    /// </summary>
    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The date header and the all-day row are inset by the scrollbar width to line up with the grid below.
        double inset = Math.Max(0, Scroller.ActualWidth - Scroller.ViewportWidth);
        HeadRow.Margin = new Thickness(0, 0, inset, 0);
        AllDayRow.Margin = new Thickness(0, 0, inset, 0);
    }

    // A point in the 06–20 grid → a minute-accurate start, snapped to the 15/30-min ruler.
    private static TimeOnly TimeAt(double y, int roundTo)
    {
        // The grid height maps one pixel to one minute, so y=125 is 06:00 plus 125 minutes.
        int minutes = (int)y;   // one pixel per minute
        // Rounds down to the ruler step and clamps so the start stays inside 06:00–20:00 with room
        // for one step, e.g. y=125, roundTo=30 gives 120, which is 08:00; y=900 clamps to 810,
        // which is 19:30.
        minutes = Math.Clamp(minutes / roundTo * roundTo, 0, (CalendarViewModel.LastHour - CalendarViewModel.FirstHour) * 60 - roundTo);
        return new TimeOnly(CalendarViewModel.FirstHour, 0).AddMinutes(minutes);
    }

    private async void OnDayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click creates an appointment; a single click falls through to item
        // selection and dragging.
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: CalendarDay day })
        {
            e.Handled = true;
            await _viewModel.NewAtAsync(day.Date, TimeAt(e.GetPosition(sender as IInputElement).Y, 30));
        }
    }

    // all-day row — a plain day, no time
    private async void OnAllDayMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: CalendarDay day })
        {
            e.Handled = true;
            await _viewModel.NewAtAsync(day.Date);
        }
    }

    // month view — a plain day, no time
    private async void OnMonthMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: MonthCell cell })
        {
            e.Handled = true;
            await _viewModel.NewAtAsync(cell.Date);
        }
    }

    // Every press clears the pressed appointment before it reaches an item, so a press outside an
    // appointment drags none; OnItemDown sets it again for a press on one.
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _pressed = null;
        base.OnPreviewMouseLeftButtonDown(e);
    }

    // Drag & drop — DoDragDrop starts only once the mouse has actually moved past the WPF drag threshold.
    private void OnItemDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CalendarItem item })
        {
            _pressed = item;
            // Page coordinates, so the drag threshold is measured the same way in OnItemMove.
            _pressedAt = e.GetPosition(this);
            _grabOffset = e.GetPosition(sender as IInputElement).Y;   // where within the block it was grabbed
        }
    }

    private void OnItemMove(object sender, MouseEventArgs e)
    {
        if (_pressed is null || e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement element)
            return;
        Vector moved = e.GetPosition(this) - _pressedAt;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Clearing _pressed before DoDragDrop stops later move events from starting a second drag
        // for the same press.
        CalendarItem item = _pressed;
        _pressed = null;
        // Capture is released first, otherwise the drag operation would not get the mouse.
        element.ReleaseMouseCapture();   // the button still captures the mouse
        DragDrop.DoDragDrop(element, new DataObject(typeof(CalendarItem), item), DragDropEffects.Move);
    }

    // day column — where an appointment is dropped: onto this day, at the hour under the cursor
    private async void OnDayDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(CalendarItem)) is not CalendarItem { Appointment: var appointment }
            || sender is not FrameworkElement { DataContext: CalendarDay day })
            return;
        // All-day appointments keep no time, so the drop position inside the column is ignored for
        // them.
        TimeOnly? start = appointment.AllDay
            ? null
            : TimeAt(e.GetPosition(sender as IInputElement).Y - _grabOffset + 7, 15);   // keep grab point, round to 15 min
        await _viewModel.MoveAppointmentAsync(appointment.Id, day.Date, start);
    }

    // all-day row — onto this day, no time given
    private async void OnAllDayDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(CalendarItem)) is not CalendarItem { Appointment: var appointment }
            || sender is not FrameworkElement { DataContext: CalendarDay day })
            return;
        // No start is passed, so the move changes only the date.
        await _viewModel.MoveAppointmentAsync(appointment.Id, day.Date);
    }

    private async void OnMonthDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(CalendarItem)) is not CalendarItem { Appointment: var appointment }
            || sender is not FrameworkElement { DataContext: MonthCell cell })
            return;
        // Month cells carry only a date, so the move changes only the date.
        await _viewModel.MoveAppointmentAsync(appointment.Id, cell.Date);
    }
}
