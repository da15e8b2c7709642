/*
 * Stores one playback position per source and path in the progress table, so a repeated save
 * replaces the earlier row. Reads go through Map, which turns a row back into a PlaybackProgress
 * and drops rows whose kind no longer parses. Save writes, and on some calls trims, inside one
 * AppDatabase transaction. Remove and RemoveSource delete one row or a whole source's rows.
 */
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// Per-file memory. Prune is lazy: every <see cref="TrimEvery"/>th save trims the table to the newest
/// 5 000 rows, which keeps most saves at one statement and the table bounded.
/// </summary>
public sealed class SqliteProgressRepository : IProgressRepository
{
    public const int MaxRows = 5_000;
    internal const int TrimEvery = 50;        // amortises DELETE..ORDER BY updated_at + a table scan across many saves
    private readonly AppDatabase db;
    private readonly int _maxRows;
    private int _saves;
    private const string Columns = "source_id,path,name,parent_path,parent_name,kind,position,duration,updated_at,size,mime,subtitle_offset";

    public SqliteProgressRepository(AppDatabase db) : this(db, MaxRows)
    {
    }

    internal SqliteProgressRepository(AppDatabase db, int maxRows)
    {
        this.db = db;
        _maxRows = maxRows;
    }

    public PlaybackProgress? Get(long sourceId, string path) =>
        db.Query($"SELECT {Columns} FROM progress WHERE source_id=$s AND path=$p",
            Map, ("$s", sourceId), ("$p", path)).FirstOrDefault();

    public void Save(PlaybackProgress p)
    {
        // The counter is bumped atomically across threads. Trimming runs when the new count leaves
        // remainder 1: with TrimEvery at 50, that is the 1st, 51st, 101st save and so on.
        var trim = Interlocked.Increment(ref _saves) % TrimEvery == 1;
        db.InTransaction(() =>
        {
            db.Execute($"""
INSERT OR REPLACE INTO progress({Columns}) VALUES($s,$p,$n,$pp,$pn,$k,$pos,$dur,$u,$size,$mime,$off)
""",
            ("$s", p.SourceId), ("$p", p.Path), ("$n", p.Name), ("$pp", p.ParentPath), ("$pn", p.ParentName),
            ("$k", p.Kind.ToString()), ("$pos", p.Position), ("$dur", p.Duration), ("$u", p.UpdatedAt),
            ("$size", p.Size), ("$mime", p.MimeType), ("$off", p.SubtitleOffsetMs));
            // Keeps only the _maxRows rows with the latest updated_at, counting the row just
            // saved. That row can itself go if its timestamp is older than that many others.
            if (trim)
                db.Execute($"DELETE FROM progress WHERE rowid NOT IN (SELECT rowid FROM progress ORDER BY updated_at DESC LIMIT {_maxRows})");
        });
    }

    /// <summary>
    /// SQL keeps rows not yet past FinishedFraction of a known duration. Video and Audio need at
    /// least MinResumeMs of progress, and other kinds need any progress. LIMIT applies before the
    /// mapper drops rows with an unknown kind or that fail IsResumable, so fewer than limit rows
    /// can come back.
    /// </summary>
    public IReadOnlyList<PlaybackProgress> Recent(int limit) =>
        db.Query($"""
SELECT {Columns} FROM progress
WHERE (duration <= 0 OR position < duration * $f)
  AND position >= CASE WHEN kind IN ('Video','Audio') THEN $min ELSE 1 END
ORDER BY updated_at DESC LIMIT $limit
""", static r => Map(r) is { IsResumable: true } row ? row : null,
        ("$f", PlaybackProgress.FinishedFraction), ("$min", PlaybackProgress.MinResumeMs), ("$limit", limit));

    public IReadOnlyDictionary<string, PlaybackProgress> ForFiles(long sourceId, IEnumerable<string> paths)
    {
        // Duplicate paths collapse in the ordinal set, and an empty set answers without touching
        // the database.
        var wanted = paths.ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
            return new Dictionary<string, PlaybackProgress>();
        // Narrow in SQL on the source (indexed by PK prefix), the path set is small and in memory already.
        return db.Query($"SELECT {Columns} FROM progress WHERE source_id=$s", r => wanted.Contains(r.GetString(1)) ? Map(r) : null, ("$s", sourceId))
            .ToDictionary(p => p.Path, StringComparer.Ordinal);
    }

    public void Remove(long sourceId, string path) =>
        db.Execute("DELETE FROM progress WHERE source_id=$s AND path=$p", ("$s", sourceId), ("$p", path));

    public void RemoveSource(long sourceId) =>
        db.Execute("DELETE FROM progress WHERE source_id=$s", ("$s", sourceId));

    /// <summary>
    /// Column indexes follow the order in Columns. An unparsable kind yields null, which Query
    /// skips.
    /// </summary>
    private static PlaybackProgress? Map(Microsoft.Data.Sqlite.SqliteDataReader r)
    {
        if (!Enum.TryParse<MediaKind>(r.GetString(5), out var kind))
            return null;
        return new PlaybackProgress(
            SourceId: r.GetInt64(0), Path: r.GetString(1), Name: r.GetString(2),
            ParentPath: r.GetString(3), ParentName: r.GetString(4), Kind: kind,
            Position: r.GetInt64(6), Duration: r.GetInt64(7), UpdatedAt: r.GetInt64(8),
            Size: r.GetInt64(9), MimeType: r.IsDBNull(10) ? null : r.GetString(10), SubtitleOffsetMs: r.GetInt64(11));
    }
}
