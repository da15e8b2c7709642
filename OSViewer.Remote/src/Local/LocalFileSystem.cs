using System.IO;
using System.Runtime.InteropServices;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.Local;

/// <summary>
/// Names shown on the synthetic, non-clickable volume list. Passed in instead of being hard-coded so Remote keeps no UI dependency. The volume list is built here rather than supplying a ready-made root because the special folders (Videos, Music, …) are OS knowledge with no place in the UI layer.
/// </summary>
public sealed record LocalFolderLabels(
    string Videos, string Music, string Pictures, string Downloads, string Desktop);

/// <summary>
/// Local disks and mounted drives. An empty start path lists a synthetic volume root made of the special folders and the usable drives.
/// </summary>
public sealed partial class LocalFileSystem : IFileSystem
{
    // Empty, and disjoint from any real directory name since those are never empty. Placed beside Root rather than on IFileSystem because it means "list the volumes" only during enumeration; elsewhere it is just an unusual path.
    public const string VirtualRoot = "";

    /// <summary>
    /// Called again on every volume listing, so labels that change while the app runs show up the
    /// next time the root is listed.
    /// </summary>
    private readonly Func<LocalFolderLabels> _labels;

    public LocalFileSystem(string startPath, Func<LocalFolderLabels>? labels = null)
    {
        _labels = labels
            // Used only if the app forgets to supply it: plain enough to be recognisable, and the package's own tests run without an app.
            ?? (() => new LocalFolderLabels("동영상", "음악", "사진", "다운로드", "바탕 화면"));
        var trimmed = startPath.Trim();
        // A whitespace-only start path also selects the volume list. Any other path is kept
        // trimmed, and its last segment becomes the root's name.
        Root = trimmed.Length == 0
            ? new FileEntry(VirtualRoot, "", true)
            : new FileEntry(NameOf(trimmed), trimmed, true);
    }

    public FileEntry Root { get; }

    /// <summary>
    /// The directory itself is where browsing starts; the synthetic volume list has no path to start from.
    /// </summary>
    public string? StartPathOf(FileEntry directory) => directory.Path == VirtualRoot ? null : directory.Path;

    // GetFolderPath can hand back a folder that no longer exists, so existence is checked at each site, since a special folder and an ordinary directory need the same check. The first label added for a path wins, so swapping the order changes user-visible names.
    private IReadOnlyList<FileEntry> Volumes()
    {
        var labels = _labels();
        var result = new List<FileEntry>();
        // Case-insensitive, so a special folder that is also a drive root, or the same folder
        // spelled in another case, is listed only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string name, string? path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path) || !seen.Add(path)) return;
            // Index is the 1-based position among entries actually added, so skipped paths leave
            // no gaps.
            result.Add(new FileEntry(name, path, true) { FixedOrder = result.Count + 1 });
        }
        Add(labels.Videos, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Add(labels.Music, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add(labels.Pictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add(labels.Downloads, DownloadsFolder());
        Add(labels.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { drives = []; }
        foreach (var drive in drives)
        {
            if (!IsUsable(drive)) continue;
            // Checked per drive, so one drive refusing does not hide the others.
            Add(DriveName(drive), drive.RootDirectory.FullName);
        }
        return result;
    }

    private static string DriveName(DriveInfo drive)
    {
        string label;
        try { label = drive.VolumeLabel; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { label = ""; }
        // For example, a drive named "C:\" with the label "System" becomes "System (C:)".
        var letter = drive.Name.TrimEnd('\\', '/');
        // Kept bare on other platforms: there the name and the path are the same string, so concatenating would print the path twice.
        return !string.IsNullOrWhiteSpace(label) && OperatingSystem.IsWindows()
            ? $"{label} ({letter})"
            : drive.Name;
    }

    private static string NameOf(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        // A bare root has no file name once separators are trimmed ("C:\" gives ""), so the path
        // itself serves as the name.
        return string.IsNullOrEmpty(name) ? path : name;
    }

    // The entry point can be missing under some runtime hosts, so a failed load falls back to the profile folder. People move Downloads, which UserProfile+Downloads would keep pointing at the old spot.
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    private static string? DownloadsFolder()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // 0 is success. The returned buffer is freed even when converting it to a string
                // throws.
                if (SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out var path) == 0)
                {
                    try { return Marshal.PtrToStringUni(path); }
                    finally { Marshal.FreeCoTaskMem(path); }
                }
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "Downloads");
    }

    public Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default)
    {
        // The volume list is built synchronously and ignores the token.
        if (directory.Path == VirtualRoot) return Task.FromResult(Volumes());
        // A worker thread: a slow network share must not stall the browser.
        return Task.Run<IReadOnlyList<FileEntry>>(() => List(directory.Path, ct), ct);
    }

    private static IReadOnlyList<FileEntry> List(string path, CancellationToken ct)
    {
        // No attributes are skipped: hidden and system entries are returned and flagged through
        // IsHidden. Inaccessible children are left out instead of failing the whole listing.
        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };
        try
        {
            var result = new List<FileEntry>();
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
            {
                ct.ThrowIfCancellationRequested();
                // Entry order is kept; the listing is capped at 50,000 entries.
                result.Add(EntryOf(info));
                if (result.Count >= 50_000) break;
            }
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException e) { throw new SourceException(FailureReason.AccessDenied, path, e); }
        catch (Exception e) when (e is IOException or System.Security.SecurityException)
        {
            // An I/O error on a directory that still exists is reported as AccessDenied. Only a
            // vanished directory becomes NotFound.
            throw new SourceException(Directory.Exists(path) ? FailureReason.AccessDenied : FailureReason.NotFound, path, e);
        }
    }

    private static FileEntry EntryOf(FileSystemInfo info) => new(
        info.Name,
        info.FullName,
        IsDirectory: info is DirectoryInfo,
        // Directories carry no size.
        Size: info is DirectoryInfo ? -1 : SafeLength(info as FileInfo),
        Modified: EpochTime.Millis(info.LastWriteTimeUtc),
        Hidden: (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0);

    /// <summary>
    /// Length can throw if the file disappears between enumeration and this call. -1 means unknown,
    /// the same value directories carry.
    /// </summary>
    private static long SafeLength(FileInfo? file)
    {
        try { return file?.Length ?? -1; }
        catch (IOException) { return -1; }
    }

    public Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
    {
        try
        {
            // Share is broad so that opening does not lock a file the user might still be writing.
            var stream = new FileStream(file.Path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = 64 * 1024,
            });
            // An offset past the end is clamped to the length, so the stream reads nothing instead
            // of failing. An offset of 0 or less starts at the beginning.
            if (offset > 0) stream.Position = Math.Min(offset, stream.Length);
            return Task.FromResult<Stream>(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SourceException(
                e is UnauthorizedAccessException ? FailureReason.AccessDenied :
                File.Exists(file.Path) ? FailureReason.AccessDenied : FailureReason.NotFound,
                file.Path, e);
        }
    }

    public Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default)
    {
        // The size from the listing is reused. Only an unknown size (-1) triggers a fresh lookup,
        // and a file that is gone yields -1.
        if (file.Size >= 0) return Task.FromResult(file.Size);
        var info = new FileInfo(file.Path);
        return Task.FromResult(info.Exists ? info.Length : -1L);
    }

    public string? LocalPath(FileEntry file) => file.Path == VirtualRoot ? null : file.Path;

    /// <summary>
    /// Holds nothing to release; each stream from OpenReadAsync belongs to its caller.
    /// </summary>
    public void Dispose() { }
}
