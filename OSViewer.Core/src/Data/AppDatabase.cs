using Microsoft.Data.Sqlite;

namespace OSViewer.Core.Data;

/// <summary>One SQLite connection shared by the source, progress and view-state stores.</summary>
/// <remarks>
/// A single file, foreign-key free, migrated by <c>PRAGMA user_version</c>. The connection is opened
/// once at construction and kept open until disposal. Access goes through a single gate (<see cref="Gate"/>),
/// so the open connection can be shared across threads. The journal is WAL
/// with <c>synchronous = NORMAL</c>; <see cref="InTransaction"/> groups a write's statements.
/// </remarks>
public sealed class AppDatabase : IDisposable
{
    private const int SchemaVersion = 1;

    private readonly SqliteConnection _connection;
    private SqliteTransaction? _transaction;
    internal readonly System.Threading.Lock Gate = new();

    public AppDatabase(string path)
    {
        // SQLite does not create missing folders. GetFullPath comes first so that a bare file name
        // yields the working directory instead of an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling is off, so Dispose closes the file itself instead of returning the handle to a
        // pool.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
        }.ToString());
        _connection.Open();
        Execute("PRAGMA journal_mode=WAL;");
        Execute("PRAGMA synchronous=NORMAL;");
        Migrate();
    }

    private void Migrate()
    {
        // A new file reads 0. A file at SchemaVersion or later returns here without touching any
        // table.
        if (Convert.ToInt32(Scalar("PRAGMA user_version;")) >= SchemaVersion)
            return;
        Execute("""
CREATE TABLE IF NOT EXISTS source (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    type TEXT NOT NULL,
    name TEXT NOT NULL,
    host TEXT NOT NULL,
    port INTEGER NOT NULL,
    path TEXT NOT NULL,
    username TEXT NOT NULL,
    password TEXT NOT NULL,
    extras TEXT NOT NULL,
    sort INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS progress (
    source_id INTEGER NOT NULL,
    path TEXT NOT NULL,
    name TEXT NOT NULL,
    parent_path TEXT NOT NULL,
    parent_name TEXT NOT NULL,
    kind TEXT NOT NULL,
    position INTEGER NOT NULL,
    duration INTEGER NOT NULL,
    size INTEGER NOT NULL,
    mime TEXT,
    subtitle_offset INTEGER NOT NULL DEFAULT 0,
    updated_at INTEGER NOT NULL,
    PRIMARY KEY (source_id, path)
);
CREATE INDEX IF NOT EXISTS progress_updated ON progress(updated_at);
CREATE TABLE IF NOT EXISTS view_state (
    source_id INTEGER NOT NULL,
    path TEXT NOT NULL,
    rotation INTEGER NOT NULL DEFAULT 0,
    decoder TEXT NOT NULL DEFAULT 'Auto',
    updated_at INTEGER NOT NULL,
    PRIMARY KEY (source_id, path)
);
""");
        // This is set only after the tables exist, so a failed create runs again on the next
        // start.
        Execute($"PRAGMA user_version = {SchemaVersion};");
    }

    /// <summary>A command bound to the open connection and the current transaction. Dispose it.</summary>
    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        // Commands built while InTransaction runs join its transaction. This method takes no lock,
        // so callers must hold Gate.
        command.Transaction = _transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal int Execute(string sql, params (string, object?)[] parameters)
    {
        using var _ = Gate.EnterScope();
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    internal object? Scalar(string sql, params (string, object?)[] parameters)
    {
        using var _ = Gate.EnterScope();
        using var command = Command(sql, parameters);
        return command.ExecuteScalar();
    }

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T?> map, params (string, object?)[] parameters)
    {
        using var _ = Gate.EnterScope();
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            if (map(reader) is { } row)
                rows.Add(row);
        return rows;
    }

    /// <summary>Runs <paramref name="body"/> in one transaction on the open connection (nested calls reuse the outer one).</summary>
    internal void InTransaction(Action body)
    {
        using var _ = Gate.EnterScope();
        // In a nested call Gate re-enters for the same thread, and the body's statements already
        // join the outer transaction.
        if (_transaction != null)
        {
            body();
            return;
        }
        // Gate stays held across the whole body, so no statement from another thread can run
        // inside this transaction.
        using var transaction = _connection.BeginTransaction();
        _transaction = transaction;
        try
        {
            body();
            // Without Commit, disposing the transaction rolls it back, so an exception in body
            // undoes every statement.
            transaction.Commit();
        }
        finally
        {
            // This is cleared even on failure, so later commands never bind a disposed
            // transaction.
            _transaction = null;
        }
    }

    public void Dispose() => _connection.Dispose();
}
