using App.Desktop.Resources;
using Serilog;

namespace App.Desktop.Services;

/// <summary>What the undo bar shows; <paramref name="CanUndo"/> offers the undo button.</summary>
public sealed record UndoNotice(string Message, bool CanUndo);

/// <summary>
/// Deletes with a grace period: a deleted record is only hidden at first and really deleted after
/// <see cref="Delay"/>, unless the user undoes it. One deletion waits at a time; a new one carries
/// out the earlier one first.
/// </summary>
public sealed class UndoService
{
    /// <summary>How long a deletion can be undone; the undo bar stays up as long.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(8);

    private Pending? _pending;

    /// <summary>Raised when a record becomes hidden, restored or deleted; lists reload on it.</summary>
    public event EventHandler? Changed;

    /// <summary>The notice for the undo bar; null hides the bar.</summary>
    public event EventHandler<UndoNotice?>? NoticeChanged;

    public bool HasPending => _pending is not null;

    /// <summary>Whether the record is waiting for its deletion, so lists leave it out.</summary>
    public bool IsPending(Guid id) => _pending?.Id == id;

    /// <summary>
    /// Hides the record at once and runs <paramref name="delete"/> after <see cref="Delay"/>;
    /// <paramref name="message"/> is shown with the undo button meanwhile.
    /// </summary>
    public async Task DeleteAsync(Guid id, string message, Func<Task> delete)
    {
        await CommitAsync();
        var pending = new Pending(id, delete);
        _pending = pending;
        Changed?.Invoke(this, EventArgs.Empty);
        NoticeChanged?.Invoke(this, new UndoNotice(message, CanUndo: true));
        _ = CommitLaterAsync(pending);
    }

    /// <summary>Restores the waiting record; nothing was deleted yet.</summary>
    public void Undo()
    {
        if (_pending is not { } pending)
        {
            return;
        }

        _pending = null;
        pending.Cancel.Cancel();
        Changed?.Invoke(this, EventArgs.Empty);
        NoticeChanged?.Invoke(this, new UndoNotice(Strings.Undo_Restored, CanUndo: false));
    }

    /// <summary>Carries out the waiting deletion now (e.g. before the window closes).</summary>
    public async Task CommitAsync()
    {
        if (_pending is not { } pending)
        {
            return;
        }

        _pending = null;
        pending.Cancel.Cancel();
        try
        {
            await pending.Delete();
        }
        catch (Exception ex)
        {
            // The record was not deleted; the reload below shows it again.
            Log.Error(ex, "Delayed delete of {Id} failed", pending.Id);
            NoticeChanged?.Invoke(this, new UndoNotice(Strings.Undo_Failed, CanUndo: false));
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task CommitLaterAsync(Pending pending)
    {
        try
        {
            await Task.Delay(Delay, pending.Cancel.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (ReferenceEquals(_pending, pending))
        {
            await CommitAsync();
        }
    }

    private sealed record Pending(Guid Id, Func<Task> Delete)
    {
        public CancellationTokenSource Cancel { get; } = new();
    }
}
