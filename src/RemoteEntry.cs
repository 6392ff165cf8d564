using System;

namespace FileExplorerDesktop;

/// <summary>
/// One row from a remote directory listing, plus the optional extras
/// (size, modification time, child count, read-only flag).
/// </summary>
/// <param name="Name">File or folder name (no path).</param>
/// <param name="Path">Absolute device path.</param>
/// <param name="IsDir">Whether this entry is a directory.</param>
/// <param name="Size">File size in bytes.</param>
/// <param name="Modified">Modification time as Unix milliseconds (0 if unknown).</param>
/// <param name="Children">Child-entry count.</param>
/// <param name="ReadOnly">True if the entry is read-only.</param>
public sealed record RemoteEntry(
    string Name,
    string Path,
    bool IsDir,
    long Size,
    long Modified,
    int Children,
    bool ReadOnly = false)
{
    /// <summary>
    /// Modified converted to a local <see cref="DateTime"/>. Returns
    /// <see cref="DateTime.MinValue"/> when <see cref="Modified"/> is 0 or less.
    /// </summary>
    public DateTime ModifiedLocal
        => Modified > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(Modified).LocalDateTime
            : DateTime.MinValue;
}
