using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.UseCases;

/// <summary>
/// Saves, edits, pins, trusts and removes sources. Without a thumbnail store, removal skips
/// thumbnail cleanup.
/// </summary>
public sealed class SourceUseCases(
    ISourceRepository sources,
    IProgressRepository progress,
    IViewStateRepository viewState,
    IFileSystemProvider fileSystems,
    IThumbnailStore? thumbnails = null)
{
    /// <summary>
    /// Keep the host key learned by a successful connection, so the next connection
    /// can compare against it.
    ///
    /// An older key never replaces a newer one; <see cref="HostKey.Upgrades"/> decides.
    ///
    /// Read-modify-write against the stored row, not the row the caller holds: the
    /// caller's copy may be older than the last save, and would write back fields it
    /// did not mean to touch.
    /// </summary>
    public void RememberHostKey(Source connected, string hostKey)
    {
        // An unsaved source has no row to update, so the key is dropped.
        if (!connected.IsSaved)
        {
            return;
        }

        var stored = sources.Get(connected.Id);
        // The row may have been deleted, or pointed at another server, since this connection
        // began; either way nothing is written.
        if (stored is null || !stored.IsSameServer(connected))
        {
            return;
        }

        var learned = HostKey.Parse(hostKey);
        if (learned is null)
        {
            // A key that does not parse is ignored and the stored one kept.
            return;
        }

        var current = HostKey.Parse(stored.Extra("hostKey"));
        // When no stored key parses, the learned key is saved without any comparison.
        if (current is not null && !learned.Upgrades(current))
        {
            return;
        }

        sources.Save(stored.WithExtra("hostKey", learned.ToString()));
    }

    /// <summary>
    /// Keep the certificate fingerprint a server presented, so pinning has a value to
    /// offer.
    /// </summary>
    public void RememberCertificate(Source connected, string fingerprint)
    {
        if (!connected.IsSaved)
        {
            return;
        }

        var stored = sources.Get(connected.Id);
        // A different server's last fingerprint is worse than none: it would show
        // as "what this server presented" while naming the wrong one. And an
        // unchanged value needs no save.
        if (stored is null
            || !stored.IsSameServer(connected)
            || stored.Extra("certSeen") == fingerprint)
        {
            return;
        }

        sources.Save(stored.WithExtra("certSeen", fingerprint));
    }

    public Source Draft(SourceForm form, long? originalId, IEnumerable<TrustedKey> trusted)
    {
        // A null id drafts a new source; an id whose row is gone also yields a null original.
        var original = originalId is { } id ? sources.Get(id) : null;
        return form.ToSource(original, trusted);
    }

    public long Save(SourceForm form, long? originalId, IEnumerable<TrustedKey> trusted)
    {
        // Draft re-reads the original row, so the save starts from the stored fields.
        var id = sources.Save(Draft(form, originalId, trusted));
        // Cached providers are keyed by source id and hold live client connections.
        // Editing must force a reconnect with the new settings.
        fileSystems.Invalidate(id);
        return id;
    }

    public void Remove(Source source)
    {
        // The row goes first, then its progress and view state.
        sources.Delete(source.Id);
        progress.RemoveSource(source.Id);
        viewState.RemoveSource(source.Id);
        // Evicted after the repositories, so a thumbnail failure below cannot
        // strand a source.
        try
        {
            thumbnails?.RemoveSource(source.Id);
        }
        // A failed delete leaves stale files behind; it must not fail removing the
        // source, which has already happened.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // Unconditional: cached providers are keyed by source id and hold live
        // connections.
        fileSystems.Invalidate(source.Id);
    }

    /// <summary>
    /// Record that the user has verified the key this server presented and wants it
    /// pinned from now on — nothing more.
    ///
    /// The key itself arrived in <paramref name="failure"/> rather than being fetched
    /// here, so the key accepted is the one the user was shown, without a second
    /// connection.
    /// </summary>
    /// <returns>false when the source is unsaved, gone, or this failure has no key to trust</returns>
    public bool TrustServerKey(long sourceId, SourceException failure)
    {
        var trustedToken = failure.TrustedExtra;
        var key = failure.Detail;
        // Both are needed: the token names the extra to write, and the detail is the key stored
        // under it.
        if (trustedToken is null || key is null)
        {
            return false;
        }

        var source = sources.Get(sourceId);
        if (source is null || !source.IsSaved)
        {
            // Checked on the stored row, since the id alone does not show whether the source is
            // still saved.
            return false;
        }

        sources.Save(source.WithExtra(trustedToken, key));
        // Drops any cached client so the next connection is made from the row just saved.
        fileSystems.Invalidate(sourceId);
        return true;
    }

    /// <summary>
    /// Saves a new source for a subfolder of an existing one — the "pin this
    /// folder" path from Browse.
    ///
    /// Copies the connection settings of <paramref name="source"/> by value into
    /// a new row.
    /// </summary>
    public long PinFolder(Source source, string startPath, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(startPath);

        // Re-read so the copy carries what was saved since the caller's copy was
        // taken.
        var fresh = sources.Get(source.Id) ?? source;
        // Id 0 marks the copy as new, so the save adds a row and leaves the source it was copied
        // from untouched.
        var pin = fresh with
        {
            Id = 0,
            Name = name.Length > 0 ? name : LastSegment(startPath),
            Path = startPath,
        };
        return sources.Save(pin);
    }

    /// <summary>The visible default name: the folder's own name, not its whole path.</summary>
    private static string LastSegment(string path)
    {
        // Example: "/media/shows/" trims to "/media/shows", the last '/' is at index 6, giving
        // "shows". A path of only separators, such as "/", trims to empty and returns "/" itself.
        var trimmed = path.TrimEnd('/', '\\');
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        var name = cut < 0 ? trimmed : trimmed[(cut + 1)..];
        return name.Length > 0 ? name : path;
    }
}
