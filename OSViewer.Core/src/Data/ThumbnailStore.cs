/*
 * Stores JPEG thumbnails in one folder. Each name is computed from the source id and the original
 * path, so lookups need no index. Save writes to a .part file and moves it into place under a
 * lock. It then sets a strictly increasing last-write time and trims the folder by file count and
 * total bytes, keeping the newest files. Capture files live in a .capture subfolder and are
 * discarded separately from thumbnails. Changed fires after a save completes.
 */
using System.Globalization;
using System.Security.Cryptography;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// 장면 미리보기의 로컬 저장소. 5,000개·200 MB 상한이고 최근에 쓴 것부터 남긴다.
///
/// 파일 이름은 원본 경로 해시 앞에 연결 번호를 붙인다 — 연결 하나의 미리보기를 한꺼번에 지울 때
/// (<see cref="RemoveSource"/>)의 표지다. 쓰기는 원자적이다: .part에 쓰고 옮긴다.
/// </summary>
public sealed class ThumbnailStore : IThumbnailStore
{
    private string directory;
    private long maxBytes;
    private int maxFiles;
    public const long MaxBytes = 200L << 20;
    public const int MaxFiles = 5000;
    private const string Extension = ".jpg";

    public string Directory => directory;
    private readonly System.Threading.Lock _gate = new();
    private long _lastStamp;

    public ThumbnailStore(string directory, long maxBytes = MaxBytes, int maxFiles = MaxFiles)
    {
        this.directory = directory;
        this.maxBytes = maxBytes;
        this.maxFiles = maxFiles;
    }

    public static string FileName(long sourceId, string path)
    {
        // The source id is hashed along with the path, so the same path on two sources yields
        // different names even apart from the prefix.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{sourceId.ToString(CultureInfo.InvariantCulture)}\0{path}")))[..32];
        return Prefix(sourceId) + hash.ToLowerInvariant() + Extension;
    }

    /// <summary>
    /// The trailing underscore keeps source 1's prefix "s1_" from matching source 12's files
    /// ("s12_").
    /// </summary>
    private static string Prefix(long sourceId) => "s" + sourceId.ToString(CultureInfo.InvariantCulture) + "_";

    public ThumbnailFile? Find(long sourceId, string path)
    {
        var info = new FileInfo(Path.Combine(directory, FileName(sourceId, path)));
        // Last-write ticks act as a version, since every Save sets a new, larger stamp.
        return info.Exists ? new ThumbnailFile(info.FullName, info.LastWriteTimeUtc.Ticks) : null;
    }

    public IReadOnlyDictionary<string, ThumbnailFile> ForFiles(long sourceId, IEnumerable<string> paths)
    {
        var found = new Dictionary<string, ThumbnailFile>();
        if (!System.IO.Directory.Exists(directory)) return found;

        var onDisk = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        try
        {
            // 폴더를 한 번만 훑어 이 연결의 .jpg만 모은다 — 경로마다 디스크에 묻지 않는다.
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles(Prefix(sourceId) + "*" + Extension))
                if (file.Name.StartsWith(Prefix(sourceId), StringComparison.Ordinal))
                    onDisk[file.Name] = file;
        }
        catch (DirectoryNotFoundException) { return found; } // 그 사이에 Clear가 일어났다 — 없는 것으로 본다
        if (onDisk.Count == 0) return found;

        foreach (var path in paths)
        {
            // Each path's expected file name is computed and looked up in the single folder scan.
            if (!onDisk.TryGetValue(FileName(sourceId, path), out var file)) continue;
            found[path] = new ThumbnailFile(file.FullName, file.LastWriteTimeUtc.Ticks);
        }
        return found;
    }

    public string NewCapturePath()
    {
        System.IO.Directory.CreateDirectory(CaptureDirectory);
        // The GUID in "N" format is 32 hex digits with no dashes, giving each capture its own
        // name.
        return Path.Combine(CaptureDirectory, Guid.NewGuid().ToString("N") + Extension);
    }

    public void DiscardCapture(string capturePath)
    {
        var full = Path.GetFullPath(capturePath);
        // Only files whose parent folder is exactly the capture folder match; a file in a deeper
        // subfolder is left alone.
        if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(CaptureDirectory), StringComparison.OrdinalIgnoreCase))
            return; // 임시 폴더 밖의 파일은 지우지 않는다
        TryDelete(full);
    }

    private const string CaptureFolder = ".capture";

    private string CaptureDirectory => Path.Combine(directory, CaptureFolder);

    public void DiscardCaptures()
    {
        if (!System.IO.Directory.Exists(CaptureDirectory)) return;
        foreach (var path in System.IO.Directory.EnumerateFiles(CaptureDirectory))
            TryDelete(path);
    }

    public void Save(long sourceId, string path, ReadOnlySpan<byte> image)
    {
        if (image.IsEmpty) return; // 길이 0인 파일은 캐시 안 된 것으로 본다
        lock (_gate)
        {
            System.IO.Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, FileName(sourceId, path));
            var temp = target + ".part";
            try
            {
                using (var output = File.Create(temp)) output.Write(image);
                File.Move(temp, target, overwrite: true);
            }
            catch
            {
                TryDelete(temp);
                throw;
            }
            // "최근에 쓴 것부터 남기는" 순서를 파일 시간으로 표현한다. 같은 시각이 나오지 않도록 한 틱씩 늘린다.
            var now = DateTime.UtcNow.Ticks;
            // For example, two saves within the same tick t get stamps t and t+1. If the clock
            // moves backward, stamps still keep increasing.
            _lastStamp = Math.Max(now, _lastStamp + 1);
            File.SetLastWriteTimeUtc(target, new DateTime(_lastStamp, DateTimeKind.Utc));
            // Trimming inside the lock keeps it from racing with another Save's move.
            Trim();
        }
        // Raised outside the lock, so handlers run without holding it.
        Changed?.Invoke(sourceId, path);
    }

    public event Action<long, string>? Changed;

    public void Remove(long sourceId, string path)
    {
        // Save와 겹치지 않도록 같은 잠금을 쓴다.
        lock (_gate) TryDelete(Path.Combine(directory, FileName(sourceId, path)));
    }

    public void RemoveSource(long sourceId)
    {
        if (!System.IO.Directory.Exists(directory)) return;
        var prefix = Prefix(sourceId);
        lock (_gate)
        {
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles(prefix + "*"))
                if (file.Name.StartsWith(prefix, StringComparison.Ordinal)) TryDelete(file.FullName);
        }
    }

    public long Size()
    {
        // 하위 폴더까지 센다 — 촬영용 임시 파일도 포함한다.
        if (!System.IO.Directory.Exists(directory)) return 0;
        // Includes .part files as well as the capture subfolder.
        return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }

    public void Clear()
    {
        if (!System.IO.Directory.Exists(directory)) return;
        // 잠그고 지운다 — 진행 중인 저장과 겹치지 않게 한다.
        lock (_gate)
        {
            // Only top-level files are deleted here; the capture subfolder is emptied by the next
            // call.
            foreach (var file in System.IO.Directory.EnumerateFiles(directory)) TryDelete(file);
            DiscardCaptures(); // 남은 촬영 임시 파일
        }
    }

    private void Trim()
    {
        // Only top-level .jpg files are considered, so .part files and captures are never trimmed.
        var files = new DirectoryInfo(directory).EnumerateFiles("*.jpg")
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .ToList();
        long total = 0;
        for (var i = 0; i < files.Count; i++)
        {
            total += files[i].Length;
            // The running total includes deleted files, so after the first overflow every older
            // file goes. For example, with MaxFiles 5000 the 5001st newest file is deleted
            // whatever its size.
            if (i >= maxFiles || total > maxBytes) TryDelete(files[i].FullName);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
