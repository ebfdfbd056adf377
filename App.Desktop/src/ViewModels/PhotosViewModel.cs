/*
 * Shows the photos of one owner, picked by owner type and id, and lets the user add, open and
 * delete them. LoadAsync has to run first, because it stores the owner that every later add,
 * delete and refresh uses. Each change goes through PhotoService, and then RefreshAsync rebuilds
 * Items from the service's list. Message reports photos that were skipped or could not be added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>A photo in the editor, with its path resolved on the local disk.</summary>
public sealed record PhotoItem(Core.Domain.Photo Photo, string Path)
{
    public string Name => Photo.OriginalName;
    public override string ToString() => Name;
}

/// <summary>Photo gallery of a project or an appointment: open a photo, add several at once
/// and remove one.</summary>
public sealed partial class PhotosViewModel : ObservableObject
{
    private readonly Data.Services.PhotoService _photos;
    private readonly Desktop.Services.DialogService _dialogs;
    private Core.Domain.PhotoOwner _ownerType;
    private Guid _ownerId;

    public PhotosViewModel(Data.Services.PhotoService photos, Desktop.Services.DialogService dialogs)
    {
        _photos = photos;
        _dialogs = dialogs;
        // Before the first refresh the view starts in its empty state with no count.
        IsEmpty = true;
        CountText = "";
    }

    public ObservableCollection<PhotoItem> Items { get; } = new();

    [ObservableProperty] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string CountText { get; private set; }
    [ObservableProperty] public partial string? Message { get; private set; }

    public async Task LoadAsync(Core.Domain.PhotoOwner ownerType, Guid ownerId)
    {
        _ownerType = ownerType;
        _ownerId = ownerId;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The list is rebuilt in full rather than patched, so Items always mirrors the service's
        // list.
        Items.Clear();
        foreach (var photo in await _photos.ListAsync(_ownerType, _ownerId))
            Items.Add(new PhotoItem(photo, _photos.PathOf(photo)));
        IsEmpty = Items.Count == 0;
        // With 3 photos, 3 is formatted into the Photos_Count text.
        CountText = string.Format(Resources.Strings.Photos_Count, Items.Count);
    }

    [RelayCommand]
    private Task AddAsync()
    {
        var files = _dialogs.OpenFiles(Desktop.Services.DialogService.PhotoFilter,
            Resources.Strings.Photos_Add);
        return AddFilesAsync(files);
    }

    /// <summary>Copies the chosen (or dropped) photos into the local folder and refreshes the gallery.
    /// Those that cannot be added are skipped, and how many is shown.</summary>
    public async Task AddFilesAsync(IReadOnlyList<string> files)
    {
        // With no files, nothing is added and Message keeps its previous value.
        if (files.Count == 0) return;

        try
        {
            var added = await _photos.AddAsync(_ownerType, _ownerId, files);
            // AddAsync returns how many were added: 5 files with 3 added shows the skipped text
            // with 2, and a full success clears the message.
            Message = added < files.Count
                ? string.Format(Resources.Strings.Photos_Skipped, files.Count - added)
                : null;
            await RefreshAsync();
        }
        catch (IOException exception)
        {
            // Only IOException is caught here, and the gallery is not refreshed, so Items keeps
            // its previous contents.
            Serilog.Log.Warning(exception, "Adding photos failed");
            Message = Resources.Strings.Photos_AddFailed;
        }
    }

    /// <summary>Abre la foto con el visor predeterminado de Windows.</summary>
    [RelayCommand]
    private void Open(PhotoItem? item)
    {
        // A file missing from disk is silently ignored, and UseShellExecute lets the shell choose
        // the application for the file type.
        if (item is not null && File.Exists(item.Path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.Path) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task DeleteAsync(PhotoItem? item)
    {
        // A null item or a declined confirmation returns without deleting.
        if (item is null || !await _dialogs.ConfirmAsync(
                Resources.Strings.Photos_DeleteTitle,
                string.Format(Resources.Strings.Photos_DeleteQuestion, item.Name),
                Resources.Strings.Common_Delete))
            return;

        await _photos.DeleteAsync(item.Photo.Id);
        await RefreshAsync();
    }
}
