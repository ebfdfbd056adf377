/*
 * Accepts dropped files onto the strip. The drag-over cursor shows Copy when at least one dropped
 * path passes PhotoService.IsPicture. The drop hands every dropped path to the view model.
 */
using System.Windows;
using App.Data.Services;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Controls;

/// <summary>
/// Drag/drop image import: dropped picture files are added to the photos view model.
/// </summary>
public partial class PhotoStrip
{
    public PhotoStrip()
    {
        InitializeComponent();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] items
            && items.Any(PhotoService.IsPicture)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] items
            && DataContext is PhotosViewModel vm)
        {
            // Marked handled before the await so the event settles synchronously. A drop without a
            // PhotosViewModel context is left unhandled.
            e.Handled = true;
            await vm.AddFilesAsync(items);
        }
    }
}
