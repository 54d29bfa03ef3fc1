using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Releases an icon handle created through unmanaged code; the managed Icon wrapper does not
    /// free it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Lets a message through the window's message filter, so a process with lower integrity can
    /// still reach this window.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeWindowMessageFilterEx(
        nint hWnd, int message, int action, nint pChangeFilterStruct);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, WindowEnumProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);
}
