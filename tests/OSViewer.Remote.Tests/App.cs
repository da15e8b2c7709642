/*
 * Wires the source repository, driver factory, file-system provider, source directory and use
 * cases together over a SQLite database in a fresh temp folder, and gives tests helpers to save
 * sources, list and read through the provider, make data folders and run the server script. The
 * factory's callbacks and the provider's id lookup capture locals that are only assigned later in
 * the constructor. Dispose tears the parts down in reverse. AppCollection makes xunit share one
 * App among the tests of that collection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using OSViewer.Core.Data;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.UseCases;
using OSViewer.Remote.Local;

namespace OSViewer.Remote.Tests;

/// <summary>
/// The parts joined as AppServices joins them, over a throwaway database; passwords are sealed by
/// a cipher of the tests' own instead of DPAPI. Servers: tests/servers/up.sh.
/// </summary>
public sealed class App : IDisposable
{
    public const string Data = "/tmp/osviewer-servers/data";
    public const string DlnaControl = "http://10.231.0.2:8200/ctl/ContentDir";
    public readonly string Temp = System.IO.Directory.CreateTempSubdirectory("osv-remote-").FullName;
    /// <summary>
    /// Every host key and certificate fingerprint a driver reports is queued here in order for
    /// tests to inspect; ConcurrentQueue lets drivers enqueue from any thread while tests read.
    /// </summary>
    public readonly ConcurrentQueue<(Source Source, string Value)> HostKeys = new(), Certificates = new();
    public readonly AppDatabase Database;
    public readonly SqliteSourceRepository Sources;
    public readonly RemoteFileSystemFactory Factory;
    public readonly FileSystemProvider FileSystems;
    public readonly SourceDirectory Directory;
    public readonly SourceUseCases UseCases;

    public App()
    {
        Database = new AppDatabase(Path.Combine(Temp, "osviewer.db"));
        Sources = new SqliteSourceRepository(Database, new Base64Cipher());
        SourceUseCases? useCases = null;
        Factory = new RemoteFileSystemFactory(
            (source, key) => { HostKeys.Enqueue((source, key)); useCases?.RememberHostKey(source, key); },
            (source, fp) => { Certificates.Enqueue((source, fp)); useCases?.RememberCertificate(source, fp); },
            () => new LocalFolderLabels("Videos", "Music", "Pictures", "Downloads", "Desktop"));
        SourceDirectory? directory = null;
        FileSystems = new FileSystemProvider(Factory, id => directory?.Find(id));
        Directory = directory = new SourceDirectory(Sources, Factory.Discovery, new JsonNameStore(Path.Combine(Temp, "names.json")));
        UseCases = useCases = new SourceUseCases(Sources, new SqliteProgressRepository(Database),
            new SqliteViewStateRepository(Database), FileSystems);
    }

    /// <summary>Saves the source, as the edit screen does, and hands back the stored row.</summary>
    public Source Save(Source source) => Sources.Get(Sources.Save(source))!;

    public Source Remote(SourceType type, int port, string path, string password = "osvpass", string host = "127.0.0.1") =>
        Save(new Source { Type = type, Host = host, Port = port, Path = path, Username = "osvtest", Password = password });

    public async Task<IReadOnlyList<FileEntry>> ListAsync(Source source, FileEntry? dir = null)
    {
        var fs = FileSystems.Get(source);
        // A null dir lists the driver's own root entry.
        return await fs.ListAsync(dir ?? fs.Root);
    }

    public async Task<string> ReadAsync(Source source, FileEntry file, long offset = 0)
    {
        await using var stream = await FileSystems.Get(source).OpenReadAsync(file, offset);
        // Reads the rest of the file from offset as text; StreamReader uses UTF-8 unless a byte
        // order mark says otherwise.
        return await new StreamReader(stream).ReadToEndAsync();
    }

    /// <summary>A fresh folder of the servers' data root (which up.sh empties) holding these files; its name is returned.</summary>
    public string Folder(params (string Name, string Text)[] files)
    {
        // "t" plus the first 10 hex digits of a GUID, so names are 11 characters, e.g.
        // "t3f2a9c0b1d".
        var name = "t" + Guid.NewGuid().ToString("N")[..10];
        // Mode 0b111_111_111 is octal 777, read, write and execute for owner, group and others,
        // subject to the process umask.
        var dir = System.IO.Directory.CreateDirectory(Path.Combine(Data, name), (UnixFileMode)0b111_111_111);
        System.IO.Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"), (UnixFileMode)0b111_111_111);
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(dir.FullName, file), text);
        return name;
    }

    /// <summary>Creates a file whose name is the given raw bytes (Linux names are bytes; .NET writes UTF-8 only).</summary>
    public static void CreateRawName(string folder, byte[] name)
    {
        // The folder is UTF-8 encoded and the raw name bytes are rebuilt from hex, so they reach
        // the file system unchanged; the file holds one byte.
        using var python = Process.Start("python3", ["-c", "import sys; open(sys.argv[1].encode() + b'/' + bytes.fromhex(sys.argv[2]), 'wb').write(b'x')",
            Path.Combine(Data, folder), Convert.ToHexString(name)])!;
        python.WaitForExit();
    }

    /// <summary>Runs tests/servers/up.sh with an argument, e.g. "sftp-rekey" for a new SSH host key.</summary>
    public static void Servers(string argument)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "tests/servers/up.sh"))) dir = dir.Parent!;
        using var up = Process.Start("bash", [Path.Combine(dir.FullName, "tests/servers/up.sh"), argument])!;
        up.WaitForExit();
        // A nonzero exit from the script fails the calling test.
        Assert.Equal(0, up.ExitCode);
    }

    public void Dispose()
    {
        // Drivers close before the shared HttpClient and the database go, and the temp folder
        // holding the database file is deleted last.
        FileSystems.CloseAll();
        Factory.Dispose();
        Database.Dispose();
        System.IO.Directory.Delete(Temp, true);
    }

    private sealed class Base64Cipher : ICredentialCipher
    {
        /// <summary>
        /// Encrypt and Decrypt are inverses, UTF-8 to Base64 and back, e.g. "osvpass" is stored as
        /// "b3N2cGFzcw==".
        /// </summary>
        public string Encrypt(string plain) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plain));
        public string Decrypt(string stored) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(stored));
    }
}

[CollectionDefinition(nameof(App))]
public sealed class AppCollection : ICollectionFixture<App>;
