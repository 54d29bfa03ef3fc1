using System;
using System.Windows.Forms;

namespace Domain;

/// <summary>
/// A short message shown as a tooltip over a window: it blocks nothing and goes away by itself.
/// </summary>
internal static class TooltipOverlay
{
    /// <summary>How long the message stays, in milliseconds.</summary>
    private const int Duree = 5000;

    public static void Show(IWin32Window fenetre, string message)
    {
        var bulle = new ToolTip { IsBalloon = false };
        // The tip is shown near the top left corner of the window's client area.
        bulle.Show(message, fenetre, 24, 24, Duree);
        // The tooltip owns a native window of its own, released once the message has gone.
        var fin = new System.Windows.Forms.Timer { Interval = Duree + 500 };
        fin.Tick += (_, _) => { fin.Dispose(); bulle.Dispose(); };
        fin.Start();
    }
}
