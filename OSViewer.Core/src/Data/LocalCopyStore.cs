/*
 * Returns a path the player can open for a file on any source. If the file system already has a
 * local path for the file, that path is returned unchanged. Otherwise the file is downloaded into
 * the cache directory under a name derived from the source and the file's identity. Downloads take
 * a one-slot semaphore, so only one copy runs at a time. Each download is written to a .part file
 * and moved into place only when complete, and the cache is then trimmed to a limit set by free
 * disk space. Cache hits refresh the file's last-access time, which Trim uses to decide what to
 * keep.
 */
using System.Linq;
using System.Security.Cryptography;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// 로컬에 해당하는 경로가 없는 장치(DLNA, FTP 등)의 파일을 로컬 파일로 받아 둔다.
/// 플레이어는 경로 하나로만 열린다(<see cref="IFileSystem.LocalPath"/>).
///
/// 받는 동안에는 <c>.part</c>에 모았다가 다 받은 뒤에 옮기므로 완성한 것만 캐시가 된다.
/// 상한은 300 MB이고 디스크 여유 공간의 3분의 1을 넘지 않는다.
/// </summary>
public sealed class LocalCopyStore : ILocalCopyStore
{
    private IFileSystemProvider fileSystems;
    private string directory;
    private long maxBytes;
    public const long MaxCacheBytes = 300L * 1024 * 1024;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalCopyStore(IFileSystemProvider fileSystems, string directory, long maxBytes = MaxCacheBytes)
    {
        this.fileSystems = fileSystems;
        this.directory = directory;
        this.maxBytes = maxBytes;
    }

    public async Task<string> ObtainAsync(Source source, FileEntry file,
        IProgress<(long Done, long Total)>? progress = null, CancellationToken ct = default)
    {
        // ForceYielding makes the await yield even though the task is already complete, so the
        // synchronous Get and LocalPath calls below run off the caller's thread.
        await System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        ct.ThrowIfCancellationRequested();
        var fileSystem = fileSystems.Get(source);
        var direct = fileSystem.LocalPath(file);
        if (direct is not null) return direct; // 이미 로컬이다

        Directory.CreateDirectory(directory);
        // 서버에서 파일이 바뀌면(크기·수정 시각) 이름이 달라져 오래된 복사본을 쓰지 않는다.
        var key = $"{source.Id}\0{source.Host}\0{file.Path}\0{file.Size}\0{file.Modified}";
        // SHA-256 gives 64 hex characters and the first 32 (128 bits) are kept. Because size and
        // modification time are part of the key, a changed server file maps to a new name.
        var name = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32];
        var ext = SafeExtension(file.Name);
        var target = Path.Combine(directory, name + ext);
        // Fast path without the semaphore; touching the access time keeps this file at the front
        // of Trim's newest-first order.
        if (File.Exists(target)) { File.SetLastAccessTimeUtc(target, DateTime.UtcNow); return target; }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after waiting, because another caller may have finished downloading
            // the same file while this one waited.
            if (File.Exists(target)) { File.SetLastAccessTimeUtc(target, DateTime.UtcNow); return target; }
            var limit = Limit();
            // An unknown size (negative) passes this check; the copy loop below then caps it at
            // the limit instead.
            if (file.Size > limit) throw new SourceException(FailureReason.StorageFull);

            var partial = target + ".part";
            try
            {
                await using (var input = await fileSystem.OpenReadAsync(file, 0, ct).ConfigureAwait(false))
                await using (var output = File.Create(partial))
                {
                    var buffer = new byte[256 * 1024];
                    long copied = 0;
                    // 상한은 실제 받은 양으로 센다.
                    var max = file.Size >= 0 ? file.Size : limit;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        copied += read;
                        // With a known size, receiving more bytes than announced is a protocol
                        // error. With an unknown size, passing the limit counts as running out of
                        // storage. For example, with a 300 MB limit and Size -1, byte 300 MB + 1
                        // throws StorageFull.
                        if (copied > max) throw file.Size >= 0 ? new SourceException(FailureReason.Protocol, "더 많이 왔다") : new SourceException(FailureReason.StorageFull);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        progress?.Report((copied, file.Size));
                    }
                }
                // This runs after both streams are disposed, so the complete file is flushed
                // before it takes the cache name.
                File.Move(partial, target, overwrite: true);
            }
            catch
            {
                // Any failure, including cancellation, removes the half-written file before
                // rethrowing.
                TryDelete(partial);
                throw;
            }
            Trim(limit);
            return target;
        }
        finally { _gate.Release(); }
    }

    /// <summary>확장자. 그대로 플레이어로 나가므로 알파벳과 숫자로만 된 열 자리 이내만 받는다.</summary>
    internal static string SafeExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        if (dot < 0) return "";
        var tail = name.AsSpan(dot + 1);
        // A dot at the end leaves an empty tail and gives "". For example, "a.tar.gz" gives ".gz"
        // and "clip.MP4" gives ".mp4".
        if (tail.Length is < 1 or > 10) return "";
        foreach (var c in tail)
            if (!char.IsAsciiLetterOrDigit(c)) return "";
        return "." + tail.ToString().ToLowerInvariant();
    }

    public long Size()
    {
        // Counts every file in the folder, including any leftover .part files.
        if (!Directory.Exists(directory)) return 0;
        return new DirectoryInfo(directory).EnumerateFiles().Sum(f => f.Length);
    }

    public void Clear()
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory)) TryDelete(file);
    }

    // 공간이 모자라면 상한을 낮춘다 — 여유 공간의 3분의 1을 넘지 않게 한다.
    private long Limit()
    {
        try
        {
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace;
            // For example, with 600 MB free the limit is 200 MB; with 1 GB free it stays at 300 MB
            // because 333 MB is larger.
            return Math.Min(maxBytes, free / 3);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return maxBytes; }
    }

    private void Trim(long limit)
    {
        // 최근에 쓴 것부터 남기고, 상한을 넘는 것은 지운다.
        var files = new DirectoryInfo(directory).EnumerateFiles()
                        .Where(f => f.Extension != ".part")
                        .OrderByDescending(f => f.LastAccessTimeUtc)
                        .ToList();
        // The total includes files that were just deleted, so once it passes the limit every older
        // file is removed. For example, with a 300 MB limit and sizes 200, 150 and 50 MB, only the
        // 200 MB file stays.
        long total = 0;
        foreach (var file in files)
        {
            total += file.Length;
            if (total > limit) TryDelete(file.FullName);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
