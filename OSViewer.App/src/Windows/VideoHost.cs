/*
 * Places a native child window inside WPF layout: WPF calls BuildWindowCore to create it under the
 * host's parent window and DestroyWindowCore to remove it, and the new window's handle is exposed
 * through VideoHandle for other code to use.
 */
namespace OSViewer.App.Windows;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using HWND = nint;

public sealed class VideoHost : HwndHost
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int WsClipSiblings = 0x04000000;
    private const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// Stays zero until WPF builds the window.
    /// </summary>
    public HWND VideoHandle { get; private set; }

    /// <summary>
    /// The 1x1 size is only a starting value, because HwndHost resizes the child to match the
    /// element's layout bounds.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // WS_EX_NOACTIVATE: clicking the video surface does not activate it.
        VideoHandle = CreateWindowEx(WsExNoActivate, "static", "", WsChild | WsVisible | WsClipChildren | WsClipSiblings,
            0, 0, 1, 1, hwndParent.Handle, 0, 0, 0);
        // This value is set on the window class, which all windows of that class share, not on
        // this window alone.
        SetClassLongPtr(VideoHandle, -10, GetStockObject(4));
        return new HandleRef(this, VideoHandle);
    }

    protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern HWND CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, HWND parent, HWND menu, HWND instance, HWND param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(HWND hwnd);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern HWND SetClassLongPtr(HWND hwnd, int index, HWND value);

    [DllImport("gdi32.dll", EntryPoint = "GetStockObject")]
    private static extern HWND GetStockObject(int index);
}
