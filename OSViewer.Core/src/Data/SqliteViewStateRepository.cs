/*
 * Remembers a rotation and a decoder choice per source and path in view_state, answering 0 and
 * Auto where there is no row or no parsable value. Both setters go through Upsert, which changes
 * one column and removes the row once both are back at their defaults.
 */
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

public sealed class SqliteViewStateRepository : IViewStateRepository
{
    public const int MaxRows = 5_000;
    private readonly AppDatabase db;
    private readonly int _maxRows;
    private int _saves;

    public SqliteViewStateRepository(AppDatabase db) : this(db, MaxRows)
    {
    }

    internal SqliteViewStateRepository(AppDatabase db, int maxRows)
    {
        this.db = db;
        _maxRows = maxRows;
    }

    public int Rotation(long sourceId, string path) =>
        Convert.ToInt32(db.Scalar("SELECT rotation FROM view_state WHERE source_id=$s AND path=$p", ("$s", sourceId), ("$p", path)) ?? 0);

    /// <summary>
    /// Folds any angle into 0 to 359: -90 gives (-90 + 360) % 360 = 270, and 450 gives (90 + 360) %
    /// 360 = 90.
    /// </summary>
    public void SetRotation(long sourceId, string path, int degrees) =>
        Upsert(sourceId, path, "rotation", ((degrees % 360) + 360) % 360);

    public VideoDecoder Decoder(long sourceId, string path) =>
        Enum.TryParse<VideoDecoder>(db.Scalar("SELECT decoder FROM view_state WHERE source_id=$s AND path=$p",
            ("$s", sourceId), ("$p", path)) as string, out var decoder) ? decoder : VideoDecoder.Auto;

    public void SetDecoder(long sourceId, string path, VideoDecoder decoder) =>
        Upsert(sourceId, path, column: "decoder", decoder.ToString());

    public void RemoveSource(long sourceId) =>
        db.Execute("DELETE FROM view_state WHERE source_id=$s", ("$s", sourceId));

    private void Upsert(long sourceId, string path, string column, object? value)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var trim = Interlocked.Increment(ref _saves) % SqliteProgressRepository.TrimEvery == 1;
        db.InTransaction(() =>
        {
            // The column name is spliced into the SQL text, and only the two literal names passed
            // by the setters reach it.
            db.Execute($"""
INSERT INTO view_state(source_id,path,{column},updated_at) VALUES($s,$p,$v,$u) ON CONFLICT(source_id,path) DO UPDATE SET {column}=$v, updated_at=$u
""", ("$s", sourceId), ("$p", path), ("$v", value), ("$u", now));
            // A row at rotation 0 and decoder Auto adds nothing to the defaults, so it is deleted,
            // leaving only files with a real choice.
            db.Execute("DELETE FROM view_state WHERE source_id=$s AND path=$p AND rotation=0 AND decoder='Auto'",
                ("$s", sourceId), ("$p", path));
            if (trim)
                db.Execute($"DELETE FROM view_state WHERE rowid NOT IN (SELECT rowid FROM view_state ORDER BY updated_at DESC LIMIT {_maxRows})");
        });
    }
}
