/*
 * Test doubles and a fixture shared by the Core tests. MemoryFileSystem serves a dictionary of
 * paths to bytes, MemoryFactory makes one per Create call and records each, and World builds a
 * temporary folder holding a SQLite database with the repositories and a FileSystemProvider wired
 * over it. Tests hold a World in a using block so that Dispose closes the database before the
 * folder is deleted.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using OSViewer.Core.Data;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Tests;

/// <summary>A reversible stand-in for DpapiCipher (Windows-only).</summary>
sealed class TestCipher : ICredentialCipher
{
    /// <summary>
    /// Encrypt prefixes "enc:" to Base64 of the UTF-8 bytes and Decrypt skips that prefix and
    /// reverses it, so "ab" is stored as "enc:YWI=" and read back as "ab".
    /// </summary>
    public string Encrypt(string plain) => "enc:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
    public string Decrypt(string stored) => Encoding.UTF8.GetString(Convert.FromBase64String(stored["enc:".Length..]));
}

/// <summary>A folder of files held in memory.</summary>
sealed class MemoryFileSystem(Dictionary<string, byte[]> files) : IFileSystem
{
    public bool Disposed { get; private set; }
    public FileEntry Root { get; } = new("", "/", true);
    public Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry dir, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<FileEntry>>([.. files.Select(f => new FileEntry(f.Key.TrimStart('/'), f.Key, false, f.Value.Length))]);
    public Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
        => Task.FromResult<Stream>(new MemoryStream(files[file.Path][(int)offset..]));
    public Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default) => Task.FromResult((long)files[file.Path].Length);
    public string? LocalPath(FileEntry file) => "/mem" + file.Path;
    /// <summary>
    /// Dispose only records the call, so a test can check that the provider disposed the file
    /// systems it created.
    /// </summary>
    public void Dispose() => Disposed = true;
}

sealed class MemoryFactory(Dictionary<string, byte[]>? files = null) : IFileSystemFactory
{
    public List<MemoryFileSystem> Created { get; } = [];
    public IFileSystem Create(Source source)
    {
        // Every file system made by this factory reads the same dictionary; with no files given,
        // each gets its own empty one.
        var fs = new MemoryFileSystem(files ?? []);
        Created.Add(fs);
        return fs;
    }
}

/// <summary>A temp folder with the app's stores in it, wired as AppServices wires them.</summary>
sealed class World : IDisposable
{
    /// <summary>
    /// Each World gets a fresh uniquely named temporary folder, so tests never share a database.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("osv-core-").FullName;
    public readonly TestCipher Cipher = new();
    public readonly AppDatabase Db;
    public readonly SqliteSourceRepository Sources;
    public readonly SqliteProgressRepository Progress;
    public readonly SqliteViewStateRepository ViewState;
    public readonly MemoryFactory Factory;
    public readonly FileSystemProvider FileSystems;

    public World(Dictionary<string, byte[]>? files = null)
    {
        Db = new AppDatabase(DbPath);
        Sources = new SqliteSourceRepository(Db, Cipher);
        Progress = new SqliteProgressRepository(Db);
        ViewState = new SqliteViewStateRepository(Db);
        Factory = new MemoryFactory(files);
        // Sources are resolved by id through the repository, and the provider disposes each file
        // system through the lambda given last.
        FileSystems = new FileSystemProvider(Factory, id => Sources.Get(id), d => d.Dispose());
    }

    public string DbPath => Path.Combine(Dir, "osviewer.db");
    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>Reads the database file past the stores, as another program would.</summary>
    public object? Raw(string sql)
    {
        // Pooling is off so the connection really closes with the using block and does not keep
        // the database file open.
        using var c = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        c.Open();
        using var command = c.CreateCommand();
        command.CommandText = sql;
        // ExecuteScalar gives the first column of the first row, or null when the query returns no
        // rows.
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        // The database is disposed first because its open file would keep the folder from being
        // deleted.
        Db.Dispose();
        Directory.Delete(Dir, true);
    }
}
