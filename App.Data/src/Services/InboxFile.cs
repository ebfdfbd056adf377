namespace App.Data.Services;

/// <summary>
/// A received PDF parked in the workspace INBOX. The path identifies it.
/// </summary>
public sealed record InboxFile(string Path, string Name, DateTime Modified, long Size);
