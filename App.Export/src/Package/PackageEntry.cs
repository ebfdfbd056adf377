namespace App.Export.Package;

/// <summary>A file of the month package: its path in the zip, its size, and the bytes, read only
/// when the zip is written.</summary>
public sealed record PackageEntry(string Path, long Size, Func<byte[]> Content);
