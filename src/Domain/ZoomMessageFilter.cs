/*
 * Intercepts application messages before dispatch: Ctrl+wheel without Shift steps the global zoom,
 * and Ctrl+0 or numpad 0 resets it to 100. Wheel deltas accumulate in a remainder kept across
 * messages, so partial notches are not lost, and each change shows the new level near the cursor.
 */
namespace Domain
{
/// <summary>
/// Filtre global du zoom : Ctrl+molette change le zoom par crans, Ctrl+0 revient à 100 %.
/// Le niveau atteint s'affiche brièvement près du curseur.
/// </summary>
internal sealed class ZoomMessageFilter : System.Windows.Forms.IMessageFilter
{
    private const int WmKeydown = 0x0100;
    private const int WmMouseWheel = 0x020A;
    private const int Cran = 120;
    private const int MkShift = 0x0004;
    private const int MkControl = 0x0008;

    private int reste;

    private readonly System.Windows.Forms.ToolTip bulle = new();

    public bool PreFilterMessage(ref System.Windows.Forms.Message r)
    {
        if (r.Msg == WmMouseWheel)
        {
            // The low word of WParam carries the modifier-key flags.
            int s = (int)((long)r.WParam & 0xFFFF);
            if ((s & MkControl) == 0 || (s & MkShift) != 0) return false;
            var u = System.Windows.Forms.Control.FromChildHandle(r.HWnd);
            // Le RichTextBox gère son propre zoom à la molette.
            if (u is System.Windows.Forms.RichTextBox) return false;
            // The high word is the signed delta; with a remainder of 60 and a delta of 120, the
            // total is 180, which gives one step and leaves 60.
            reste += (short)((long)r.WParam >> 16 & 0xFFFF);
            int v = reste / Cran;
            reste -= v * Cran;
            if (v != 0) ApplyZoom(ZoomState.Pourcentage + v * ZoomState.Step, u);
            return true;
        }

        bool x = r.Msg == WmKeydown
            && ((System.Windows.Forms.Keys)(int)r.WParam == System.Windows.Forms.Keys.D0 || (System.Windows.Forms.Keys)(int)r.WParam == System.Windows.Forms.Keys.NumPad0);
        // Modifiers must be exactly Control, so Ctrl+Shift+0 passes through.
        if (!x || System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Control) return false;
        ApplyZoom(100, System.Windows.Forms.Control.FromChildHandle(r.HWnd));
        return true;
    }

    private void ApplyZoom(int r, System.Windows.Forms.Control s)
    {
        ZoomState.ChangePercentage(r);
        var u = s?.FindForm();
        // The zoom is already applied; only the tooltip needs a form.
        if (u == null) return;
        var v = u.PointToClient(System.Windows.Forms.Cursor.Position);
        bulle.Show(global::IdeaBoard2.Translator.Translate($"Zoom {ZoomState.Pourcentage} %"), u, v.X + 18, v.Y + 18, 1200);
    }
}
}
