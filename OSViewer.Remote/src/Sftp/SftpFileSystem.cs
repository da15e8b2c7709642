using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Renci.SshNet.Sftp;

namespace OSViewer.Remote.Sftp;

/// <summary>An SSH file system over Renci.SshNet.SftpClient.</summary>
/// <remarks>
///     The host key is pinned in <c>source.Extra("hostKey")</c>. A changed key refuses the connection before the password is sent.
///     Network I/O is abortable via any CancellationToken.
/// </remarks>
public sealed class SftpFileSystem : IFileSystem
{
    private const    string   Home             = "~";
    private readonly Source   _source;
    private readonly Action<Source, string> _onHostKey;

    /// <summary>
    ///     Serializes connecting; without it concurrent callers each see the link down and each connect, stranding every client but the last.
    /// </summary>
    private readonly SemaphoreSlim _connect = new(1, 1);
    private volatile SftpClient?  _client;
    private          string?      _home;
    private volatile bool         _closed;
    private volatile string?      _rejectedHostKey;

    public SftpFileSystem(Source source, Action<Source, string> onHostKey)
    {
        _source    = source;
        _onHostKey = onHostKey;

        string path = source.Path.Trim();
        // An empty path roots the source at the home marker, which is resolved on the first
        // listing.
        if (path.Length == 0) { Root = new FileEntry(source.DisplayName, Home, true, -1, 0, null, false, 0); return; }

        string        normalized = RemotePaths.Normalize(path);
        IReadOnlyList<string> segments   = RemotePaths.Segments(normalized);
        Root = new FileEntry(segments.Count > 0 ? segments[^1] : "/", normalized, true, -1, 0, null, false, 0);
    }

    public FileEntry Root { get; }

    /// <summary>The key accepted in this session, else the stored one.</summary>
    private HostKey? Known => _acceptedHostKey ?? HostKey.Parse(_source.Extra("hostKey"));
    private volatile HostKey? _acceptedHostKey;

    public Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default) =>
        WithReconnect<IReadOnlyList<FileEntry>>(async client =>
        {
            // Home resolves to the folder seen on the first connection, else the current working
            // directory.
            string                dir     = directory.Path == Home ? _home ?? client.WorkingDirectory : directory.Path;
            List<FileEntry> entries = [];
            await foreach (ISftpFile file in client.ListDirectoryAsync(dir, ct).ConfigureAwait(false))
            {
                if (file.Name is "." or "..") continue;
                string path = RemotePaths.Join(dir, file.Name);
                SftpFileAttributes attrs = file.Attributes;

                // ListDirectory returns the link's own attributes, so they cannot tell a
                // directory from a file behind the link.
                if (attrs.IsSymbolicLink)
                {
                    // Checked before each extra attributes round trip, since a folder may hold
                    // many links.
                    ct.ThrowIfCancellationRequested();
                    try { attrs = await client.GetAttributesAsync(path, ct).ConfigureAwait(false); }
                    // A broken link is skipped; a dropped connection or a timeout goes to WithReconnect.
                    catch (SshException e) when (e is not (SshConnectionException or SshOperationTimeoutException)) { continue; }

                    if (attrs.IsSymbolicLink) continue;  // link chain / loop
                }

                bool isDir = attrs.IsDirectory;
                // Directories get size -1, which GetSizeAsync treats as unknown and fetches from
                // the server.
                entries.Add(new FileEntry(file.Name, path, isDir, isDir ? -1 : attrs.Size, EpochTime.Millis(attrs.LastWriteTimeUtc)));
                // The listing is cut off at 50,000 entries with no signal to the caller.
                if (entries.Count >= 50_000) break;
            }

            return entries;
        }, ct);

    public Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default) =>
        WithReconnect<Stream>(async client =>
        {
            SftpFileStream remote = await client.OpenAsync(file.Path, FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
            // If the seek fails, the remote file is closed before rethrowing so its handle is not
            // leaked.
            try { if (offset > 0) remote.Seek(offset, SeekOrigin.Begin); }
            catch { await remote.DisposeAsync().ConfigureAwait(false); throw; }
            // 64 << 10 gives a 65,536-byte read buffer.
            return new BufferedStream(remote, 64 << 10);
        }, ct);

    public Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default) =>
        file.Size >= 0
            ? Task.FromResult(file.Size)
            : WithReconnect(async client => (await client.GetAttributesAsync(file.Path, ct).ConfigureAwait(false)).Size, ct);

    /// <summary>The path a copy starts in; empty for the home folder.</summary>
    public string StartPathOf(FileEntry directory) => directory.Path == Home ? "" : directory.Path;

    public void Dispose()
    {
        // Set before disposing so a connect in progress sees the close and discards its client.
        _closed = true;
        Disconnect(_client);
        _client = null;
    }

    // MARK: - Connection lifecycle

    private async Task<SftpClient> ClientAsync(CancellationToken ct)
    {
        SftpClient? client = _client;
        // Fast path without the semaphore; _client is volatile, so a client published by another
        // caller is seen here.
        if (client is { IsConnected: true }) return client;

        await _connect.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            client = _client;                 // another caller may have connected while we waited
            if (client is { IsConnected: true }) return client;
            // Checked under the semaphore so no connection starts after Dispose.
            if (_closed) throw new SourceException(FailureReason.ConnectionLost, "Connection closed");

            Disconnect(_client);
            _client = null;
            // Cleared on every attempt so a rejection from an earlier attempt cannot turn a later,
            // unrelated failure into a host-key mismatch.
            _rejectedHostKey = null;

            // The keyboard-interactive method answers every prompt with the stored password,
            // for servers that refuse plain password auth.
            PasswordAuthenticationMethod password = new(_source.Username, _source.Password);
            KeyboardInteractiveAuthenticationMethod interactive = new(_source.Username);
            // Every prompt, whatever it asks, is answered with the same stored password.
            interactive.AuthenticationPrompt += (_, e) => { foreach (AuthenticationPrompt p in e.Prompts) p.Response = _source.Password; };

            ConnectionInfo connection = new(_source.Host.Trim(), _source.EffectivePort, _source.Username, password, interactive) { Timeout = ConnectTimeout };

            PreferKnownKeyType(connection);

            SftpClient fresh = new(connection) { KeepAliveInterval = KeepAlive, OperationTimeout = OperationTimeout };
            fresh.HostKeyReceived += (_, e) => e.CanTrust = Verify(e.HostKey);

            try { await fresh.ConnectAsync(ct).ConfigureAwait(false); }
            catch (Exception e)
            {
                Disconnect(fresh);
                // Reported as a mismatch only when Verify refused a key during this attempt;
                // cancellation keeps its own exception type.
                if (_rejectedHostKey is { } received && e is not OperationCanceledException)
                    throw new SourceException(FailureReason.HostKeyChanged, null, e, received);
                throw;
            }

            // Dispose may have run while connecting; storing the new client after that would leave
            // it open with nothing to dispose it.
            if (_closed) { Disconnect(fresh); throw new SourceException(FailureReason.ConnectionLost, "Connection closed"); }
            // Set from the first successful connection only, so "~" keeps meaning the same folder
            // across reconnects.
            _home ??= fresh.WorkingDirectory;
            _client = fresh;
            return fresh;
        }
        finally { _connect.Release(); }
    }

    /// <summary>Checks a presented host key; a rejected key is noted for the mismatch report.</summary>
    private bool Verify(byte[] blob)
    {
        HostKey presented = SshHostKeys.Of(blob);
        OSViewer.Remote.Sftp.SshHostKeys.Decision decision = SshHostKeys.Decide(Known, presented);
        // Returning false makes ConnectAsync fail before authentication starts.
        if (!decision.Trusted) { _rejectedHostKey = presented.ToString(); return false; }

        // Takes precedence over the stored key, so a reconnect in this session is checked against
        // the key accepted now, whether or not _onHostKey persisted it.
        _acceptedHostKey = presented;
        if (decision.Remember is { } store) _onHostKey(_source, store);
        return true;
    }

    /// <summary>Drops the certificate host-key algorithms and offers the pinned key's algorithms first.</summary>
    private void PreferKnownKeyType(ConnectionInfo info)
    {
        var algorithms = info.HostKeyAlgorithms;
        // ToList copies the matching keys first, because removing entries while enumerating Keys
        // would throw.
        foreach (string cert in algorithms.Keys.Where(k => k.Contains("-cert-", StringComparison.Ordinal)).ToList())
            algorithms.Remove(cert);

        // With no stored key type the default algorithm order is kept.
        if (Known?.Type is not { } stored) return;
        IReadOnlyList<string> names = SshHostKeys.AlgorithmsFor(stored);
        // Each name is moved to the front, so walking backwards leaves names[0] first: for
        // "ssh-rsa" the order becomes rsa-sha2-512, rsa-sha2-256, ssh-rsa.
        for (int i = names.Count - 1; i >= 0; i--)
            if (algorithms.ContainsKey(names[i])) algorithms.SetPosition(names[i], 0);
    }

    private static void Disconnect(SftpClient? client)
    {
        if (client is null) return;
        try { client.Dispose(); } catch { /* nothing to recover */ }
    }

    private async Task<T> WithReconnect<T>(Func<SftpClient, Task<T>> block, CancellationToken ct)
    {
        SftpClient? client = null;
        try
        {
            client = await ClientAsync(ct).ConfigureAwait(false);
            return await block(client).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SourceException || Errors.IsCancellation(e, ct)) { throw; }
        catch (Exception e)
        {
            // Only a dropped connection or a timeout is retried on a fresh client;
            // anything else is mapped and thrown as is.
            bool reconnect = client is not null && (e is SshConnectionException || Errors.IsConnectionLoss(e) || Errors.IsTimeout(e)) &&
                             (!client.IsConnected || Errors.IsTimeout(e));
            if (!reconnect) throw Map(e);

            // Disposes only if no other caller has already replaced the client.
            if (ReferenceEquals(_client, client)) { _client = null; Disconnect(client); }
            // One retry only; a second failure is mapped and thrown.
            try { return await block(await ClientAsync(ct).ConfigureAwait(false)).ConfigureAwait(false); }
            catch (Exception again) when (again is SourceException || Errors.IsCancellation(again, ct)) { throw; }
            catch (Exception again) { throw Map(again); }
        }
    }

    private SourceException Map(Exception e) => e switch
    {
        SourceException              s when s is not null   => s,
        Renci.SshNet.Common.SshAuthenticationException      => new SourceException(FailureReason.AuthenticationFailed,            null, e),
        SftpPathNotFoundException                          => new SourceException(FailureReason.NotFound,         null, e),
        SftpPermissionDeniedException                    => new SourceException(FailureReason.AccessDenied,     null, e),
        SshOperationTimeoutException                      => new SourceException(FailureReason.Timeout,         null, e),
        SshConnectionException                                => _rejectedHostKey is { } received
                                                             ? new SourceException(FailureReason.HostKeyChanged, null, e, received)
                                                             : new SourceException(FailureReason.ConnectionLost,         null, e),
        _                                                    => Errors.ToSourceException(e)
    };

    /// <summary>
    /// The 15-second keep-alive is shorter than both timeouts, so an idle link is probed before any
    /// of them expires.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout   = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan KeepAlive        = TimeSpan.FromSeconds(15);
}

/// <summary>Host-key fingerprints and trust decisions.</summary>
internal static class SshHostKeys
{
    /// <summary>The key type embedded at the head of the public-key blob (ssh-string per RFC 4253 sec 6.6), or null if the blob doesn't parse.</summary>
    public static string? KeyType(byte[] blob)
    {
        if (blob.Length < 4) return null;
        uint length = BinaryPrimitives.ReadUInt32BigEndian(blob);
        // The type name must be 1 to 64 bytes and fit inside the blob, which also makes the int
        // cast below exact.
        if (length == 0 || length > 64 || 4 + length > blob.Length) return null;

        string type = Encoding.ASCII.GetString(blob, 4, (int)length);
        // Only printable ASCII without spaces is accepted; anything else yields a null type.
        return type.All(c => c is > ' ' and < (char)127) ? type : null;
    }

    /// <summary>SHA-256 fingerprint of the complete public-key blob, in the form `ssh-keygen -l` prints.</summary>
    public static string Fingerprint(byte[] blob) =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    public static HostKey Of(byte[] blob) => new(KeyType(blob), Fingerprint(blob));

    /// <summary>Decides a presented key.</summary>
    /// <remarks>
    /// - No stored key: trust, and remember the presented one.
    /// - Matching key: trust, and remember the presented one when it upgrades the stored one.
    /// - Any other key: refuse.
    /// </remarks>
    public static Decision Decide(HostKey? known, HostKey presented)
    {
        // First use: the presented key is trusted and handed to _onHostKey for storage.
        if (known is null) return new Decision(Trusted: true, Remember: presented.ToString());   // first use
        if (!known.Matches(presented)) return new Decision(Trusted: false, Remember: null);

        return new Decision(Trusted: true,
                            Remember: presented.Upgrades(known) ? presented.ToString() : null);
    }

    /// <summary>The host-key algorithm names that serve a key type, most preferred first.</summary>
    public static IReadOnlyList<string> AlgorithmsFor(string keyType) =>
        keyType == "ssh-rsa" ? [ "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa" ] : [ keyType ];

    /// <summary>Whether a presented host key is trusted, and the key to store, if any.</summary>
    public readonly record struct Decision(bool Trusted, string? Remember);
}
