using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OSViewer.App.Services;

/// <summary>
/// Registration for this user only, under HKCU\Software\Classes, so no elevation is needed: a ProgID
/// that opens media with this program, an "open with" entry on each media type's menu, and the
/// capabilities that list the program on Windows' Default apps page. Windows 10 and 11 let only the
/// user make it the default; the registry is read to see whether they did. Failures surface as
/// SecurityException, UnauthorizedAccessException or IOException.
/// </summary>
public static class FileAssociations
{
    private const string AppName = "OSViewer";
    private const string ProgId = "OSViewer.Media";
    private const string Verb = "OSViewer.Open";
    private const string Classes = @"Software\Classes\";
    private const string Capabilities = @"Software\OSViewer\Capabilities";
    private const string RegisteredApplications = @"Software\RegisteredApplications";

    private static readonly string[] Extensions =
    [
        "mp4", "m4v", "mkv", "avi", "mov", "wmv", "flv", "webm", "mpg", "mpeg", "ts", "m2ts", "mts", "3gp",
        "mp3", "flac", "wav", "aac", "m4a", "ogg", "opus", "wma",
    ];

    private static string Executable => Environment.ProcessPath ?? "";

    private static string Command => $"\"{Executable}\" \"%1\"";

    /// <summary>Whether the user chose this program for .mp4 files.</summary>
    public static bool IsDefaultForVideo()
    {
        using var choice = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.mp4\UserChoice");
        return choice?.GetValue("ProgId") as string == ProgId;
    }

    /// <summary>Whether the program's entries exist.</summary>
    public static bool IsRegistered()
    {
        using var command = Registry.CurrentUser.OpenSubKey(Classes + ProgId + @"\shell\open\command");
        return command is not null;
    }

    /// <param name="openWithLabel">What the menu entry on each media file reads.</param>
    public static void Register(string openWithLabel)
    {
        var user = Registry.CurrentUser;
        using (var prog = user.CreateSubKey(Classes + ProgId))
        {
            prog.SetValue(null, AppName);
            using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue(null, $"\"{Executable}\",0");
            using (var open = prog.CreateSubKey(@"shell\open\command")) open.SetValue(null, Command);
        }
        using (var capabilities = user.CreateSubKey(Capabilities))
        {
            capabilities.SetValue("ApplicationName", AppName);
            capabilities.SetValue("ApplicationDescription", openWithLabel);
            using var types = capabilities.CreateSubKey("FileAssociations");
            foreach (var extension in Extensions) types.SetValue("." + extension, ProgId);
        }
        using (var registered = user.CreateSubKey(RegisteredApplications)) registered.SetValue(AppName, Capabilities);
        foreach (var extension in Extensions)
        {
            using (var openWith = user.CreateSubKey($@"{Classes}.{extension}\OpenWithProgids"))
                openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
            using var verb = user.CreateSubKey($@"{Classes}SystemFileAssociations\.{extension}\shell\{Verb}");
            verb.SetValue(null, openWithLabel);
            using var command = verb.CreateSubKey("command");
            command.SetValue(null, Command);
        }
        Notify();
    }

    /// <summary>Removes every entry <see cref="Register"/> made; ones already gone are skipped.</summary>
    public static void Unregister()
    {
        var user = Registry.CurrentUser;
        foreach (var extension in Extensions)
        {
            user.DeleteSubKeyTree($@"{Classes}SystemFileAssociations\.{extension}\shell\{Verb}", false);
            using var openWith = user.OpenSubKey($@"{Classes}.{extension}\OpenWithProgids", true);
            openWith?.DeleteValue(ProgId, false);
        }
        using (var registered = user.OpenSubKey(RegisteredApplications, true)) registered?.DeleteValue(AppName, false);
        user.DeleteSubKeyTree(Capabilities, false);
        user.DeleteSubKeyTree(Classes + ProgId, false);
        Notify();
    }

    /// <summary>Windows' Default apps page, where the user picks the default player.</summary>
    public static void OpenDefaultAppsSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=" + AppName) { UseShellExecute = true });

    /// <summary>Tells Explorer the associations changed, so menus and icons update without a restart.</summary>
    private static void Notify() => SHChangeNotify(0x08000000, 0, 0, 0);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
