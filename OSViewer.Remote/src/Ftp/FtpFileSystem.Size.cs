using OSViewer.Core.Domain;

namespace OSViewer.Remote.Ftp;

public sealed partial class FtpFileSystem
{
    /// <summary>Connect, read and data-connection timeout, in milliseconds.</summary>
    private const int TimeoutMs = 30000;

    public FileEntry Root { get; }

    public async Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default)
    {
        // The listing's size is reused; only an unknown one asks the server (SIZE), -1 when it cannot say.
        if (file.Size >= 0) return file.Size;
        await _browse.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await WithReconnect(async () =>
                await (await BrowserAsync(ct).ConfigureAwait(false)).GetFileSize(file.Path, -1, ct).ConfigureAwait(false), ct)
                .ConfigureAwait(false);
        }
        finally { _browse.Release(); }
    }
}
