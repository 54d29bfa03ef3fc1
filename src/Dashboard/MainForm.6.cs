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
    /// <summary>
    /// Lets a message through the window's message filter, so a process with lower integrity can
    /// still reach this window.
    /// </summary>
        nint hWnd, int message, int action, nint pChangeFilterStruct);

}
