/*
 * Describes one game: identifiers, ROM path, favorite flag and play history. Id is written into
 * save states.
 */
using System;

namespace TorriVex.Core;

public sealed class GameEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public string Code { get; set; } = "";
    public int Revision { get; set; }
    public bool Favorite { get; set; }
    public DateTime? LastPlayed { get; set; }
    public long PlaySeconds { get; set; }
    /// <summary>
    /// Prefixes favorites with a star.
    /// </summary>
    public override string ToString() => (Favorite ? "★  " : "") + Name;
}
