/*
 * Callback for a window enumeration that reports whether a drop-down window is open.
 */
using System;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard
{
    internal sealed partial class MainForm : Form
    {
        private sealed class DropDownWindowFilter
        {
            public bool ouvert;

            internal bool CheckDropDownWindow(nint hwnd, nint lParam)
            {
                // Invisible windows are passed over. The callback returns false when it finds a
                // visible ToolStripDropDown, or a window whose class name equals the resource
                // string, which stops the enumeration with ouvert left true.
                if (!IsWindowVisible(hwnd)) return true;
                var name = new StringBuilder(32);
                GetClassName(hwnd, name, name.Capacity);
                ouvert = Control.FromHandle(hwnd) is ToolStripDropDown || name.ToString() == StringResources.bpO();
                return !ouvert;
            }
        }
    }
}
