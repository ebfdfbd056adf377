/*
 * Attaches picture files to an owner, identified by a PhotoOwner kind and an id, by storing a copy
 * under a fresh name in the photos folder and a Photo row that points to it. Each public method
 * opens its own short-lived context from the factory, while DeleteAllAsync works inside a context
 * the caller passes in. AddAsync writes the files first and the rows last, with one save. Both
 * delete paths remove the rows first and then try the files, and they accept files that cannot be
 * removed.
 */
using App.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Photos attached to an owner record, kept in the shared photos folder.
/// The picture is copied: the original sits in the user's directory and can be
/// moved or deleted there, so the attachment must not depend on it.
/// </summary>
public sealed class PhotoService
{
    /// <summary>
    /// The set compares case-insensitively, so "Scan.JPG" passes through ".JPG". The check looks
    /// only at the extension, never at the file content.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> Extensions =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".bmp",
            ".gif",
            ".tif",
            ".tiff",
        };
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly DataPaths _paths;

    public PhotoService(IDbContextFactory<AppDbContext> contextFactory, DataPaths paths)
    {
        _contextFactory = contextFactory;
        _paths = paths;
    }

    /// <summary>
    /// Path.GetExtension returns "" for a name without an extension. That value is not in the set,
    /// so such files are rejected.
    /// </summary>
    public static bool IsPicture(string path) => Extensions.Contains(System.IO.Path.GetExtension(path));

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Photo>> ListAsync(
        PhotoOwner ownerType,
        System.Guid ownerId,
        System.Threading.CancellationToken cancellationToken = default
    )
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Photos.AsNoTracking()
            .Where(p => p.OwnerType == ownerType && p.OwnerId == ownerId)
            .OrderBy(p => p.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The row stores only the file name. The full path is rebuilt each time from the configured
    /// photos folder.
    /// </summary>
    public string PathOf(Photo photo) => System.IO.Path.Combine(_paths.PhotosFolder, photo.FileName);

    /// <summary>
    /// Returns the number of files actually attached. Paths that do not exist or are not pictures
    /// are skipped without error, so three inputs with one ".pdf" among them return 2.
    /// </summary>
    public async System.Threading.Tasks.Task<int> AddAsync(
        PhotoOwner ownerType,
        System.Guid ownerId,
        System.Collections.Generic.IEnumerable<string> files,
        System.Threading.CancellationToken cancellationToken = default
    )
    {
        // CreateDirectory does nothing when the folder already exists. It runs before any copy so
        // that File.Create has a folder to write into.
        System.IO.Directory.CreateDirectory(_paths.PhotosFolder);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Collects every target that has been fully written, so the catch block can remove them if
        // a later copy, a cancellation or the final save fails.
        var copied = new System.Collections.Generic.List<string>();
        try
        {
            // Filtering is lazy, so existence and extension are checked for each path just before
            // it is copied.
            foreach (var source in files.Where(f => System.IO.File.Exists(f) && IsPicture(f)))
            {
                // The stored name is a new GUID in "N" form (32 hex digits, no dashes) plus the
                // source extension in lower case, so "Scan.JPG" becomes "<32 hex digits>.jpg". The
                // original name is kept separately in OriginalName.
                var photo = new Photo
                {
                    OwnerType = ownerType,
                    OwnerId = ownerId,
                    OriginalName = System.IO.Path.GetFileName(source),
                    FileName = System.Guid.NewGuid().ToString("N")
                    + System.IO.Path.GetExtension(source).ToLowerInvariant()
                };
                var target = PathOf(photo);
                await using (var input = System.IO.File.OpenRead(source))
                await using (var output = System.IO.File.Create(target))
                    await input.CopyToAsync(output, cancellationToken);

                copied.Add(target);
                db.Photos.Add(photo);
            }
            // All rows are saved in one call after every copy has finished. If the save throws, no
            // row is stored and the copied files are deleted.
            await db.SaveChangesAsync(cancellationToken);
            return copied.Count;
        }
        catch
        {
            // On error, remove the files written so far.
            foreach (var file in copied)
                System.IO.File.Delete(file);
            // Rethrows the original exception after the cleanup.
            throw;
        }
    }

    public async System.Threading.Tasks.Task DeleteAsync(
        System.Guid photoId,
        System.Threading.CancellationToken cancellationToken = default
    )
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown id returns without error.
        var photo = await db.Photos.FirstOrDefaultAsync(p => p.Id == photoId, cancellationToken);
        if (photo == null)
            return;
        db.Photos.Remove(photo);
        // The row is saved before the file is touched. If saving throws, the file remains and the
        // photo is still listed.
        await db.SaveChangesAsync(cancellationToken);
        DeleteFile(photo);
    }

    /// <summary>
    /// Removes the photo rows and their files of an owner about to go away,
    /// using the caller's context.
    /// </summary>
    internal static async System.Threading.Tasks.Task DeleteAllAsync(
        AppDbContext db,
        DataPaths? paths,
        PhotoOwner ownerType,
        System.Guid ownerId,
        System.Threading.CancellationToken cancellationToken
    )
    {
        // The rows are loaded first because their file names are still needed after the rows are
        // deleted.
        var photos = await db.Photos
            .Where(p => p.OwnerType == ownerType && p.OwnerId == ownerId)
            .ToListAsync(cancellationToken);
        db.Photos.RemoveRange(photos);
        // SaveChangesAsync on the caller's context also writes any other pending changes that
        // context tracks.
        await db.SaveChangesAsync(cancellationToken);
        // Without paths, only the rows are removed and the files stay in the folder.
        if (paths == null)
            return;
        foreach (var photo in photos)
            TryDelete(System.IO.Path.Combine(paths.PhotosFolder, photo.FileName));
    }

    private void DeleteFile(Photo photo) => TryDelete(PathOf(photo));

    /// <summary>
    /// File.Delete does nothing for a missing file. A missing folder raises
    /// DirectoryNotFoundException, which is an IOException and so is also caught here.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            System.IO.File.Delete(file);
        }
        catch (System.IO.IOException)
        {
            // A locked file must not turn the removal into an error;
            // the orphan file stays behind.
        }
        catch (System.UnauthorizedAccessException)
        {
        }
    }
}
