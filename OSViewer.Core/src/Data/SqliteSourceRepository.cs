/*
 * Keeps every source row in an in-memory immutable list, loaded at construction and rebuilt after
 * each Save or Delete, after which Changed fires. Get and Sources read only that list. Passwords
 * are encrypted through the credential cipher on the way in and decrypted in Load. An empty
 * password is stored and read back as empty without calling the cipher.
 */
using System.Collections.Immutable;
using System.Text.Json;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

public sealed class SqliteSourceRepository : ISourceRepository
{
    private readonly AppDatabase _db;
    private readonly ICredentialCipher _cipher;
    private ImmutableList<Source> _sources;

    public SqliteSourceRepository(AppDatabase db, ICredentialCipher cipher)
    {
        _db = db;
        _cipher = cipher;
        _sources = Load();
    }

    public IReadOnlyList<Source> Sources => _sources;

    public event Action? Changed;

    public Source? Get(long id) => _sources.FirstOrDefault(source => source.Id == id);

    public long Save(Source source)
    {
        var extras = JsonSerializer.Serialize(source.Extras);
        var sealedPassword = source.Password.Length == 0 ? "" : _cipher.Encrypt(source.Password);
        long id;
        // The update path needs a positive id that is also in the cached list. Anything else,
        // including a positive id with no match, inserts a new row and returns the id SQLite
        // assigned instead of the one given.
        if (source.Id > 0 && Get(source.Id) != null)
        {
            _db.Execute(
                "UPDATE source SET type=$type, name=$name, host=$host, port=$port, path=$path, username=$user, password=$pw, extras=$extras WHERE id=$id",
                ("$type", source.Type.ToString()), ("$name", source.Name), ("$host", source.Host), ("$port", source.Port),
                ("$path", source.Path), ("$user", source.Username), ("$pw", sealedPassword), ("$extras", extras), ("$id", source.Id));
            id = source.Id;
        }
        else
        {
            // A new source gets a sort value one above the current maximum (1 for an empty table),
            // so it lists last. Updates leave sort untouched, which keeps the existing order.
            id = Convert.ToInt64(_db.Scalar(
                "INSERT INTO source(type,name,host,port,path,username,password,extras,sort) VALUES($type,$name,$host,$port,$path,$user,$pw,$extras,(SELECT IFNULL(MAX(sort),0)+1 FROM source)); SELECT last_insert_rowid();",
                ("$type", source.Type.ToString()), ("$name", source.Name), ("$host", source.Host), ("$port", source.Port),
                ("$path", source.Path), ("$user", source.Username), ("$pw", sealedPassword), ("$extras", extras)));
        }
        _sources = Load();
        Changed?.Invoke();
        return id;
    }

    public void Delete(long id)
    {
        _db.Execute("DELETE FROM source WHERE id=$id", ("$id", id));
        _sources = Load();
        Changed?.Invoke();
    }

    private ImmutableList<Source> Load()
    {
        // Rows come back ordered by sort, with ties broken by id. An extras column holding JSON
        // null reads as an empty map.
        var rows = _db.Query("SELECT id,type,name,host,port,path,username,password,extras FROM source ORDER BY sort, id", reader =>
        {
            if (!Enum.TryParse<SourceType>(reader.GetString(1), out var type))
                return null;              // an unknown type is skipped, the row is kept on disk
            var extras = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(8)) ?? [];
            var stored = reader.GetString(7);
            return new Source
            {
                Id = reader.GetInt64(0),
                Type = type,
                Name = reader.GetString(2),
                Host = reader.GetString(3),
                Port = reader.GetInt32(4),
                Path = reader.GetString(5),
                Username = reader.GetString(6),
                Password = stored.Length == 0 ? "" : _cipher.Decrypt(stored),
                Extras = extras.ToImmutableSortedDictionary(),
            };
        });
        return rows.ToImmutableList();
    }
}
