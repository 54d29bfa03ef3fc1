/*
 * Hosts a CollapsiblePanel in its own window, docked to fill the client area and expanded. The
 * window opens at a saved rectangle if that rectangle is still visible, or else near the cursor.
 * PlaceChangee fires after each resize or move. When the user closes the window, the panel is
 * released and RetourDemande fires.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Salon : le Bloc réel posé dans son propre cadre aux commandes d'une fenêtre normale.
/// Il revient au bureau sur demande.
/// </summary>
internal sealed class PanelHostForm : Form
{
    public CollapsiblePanel Bloc { get; }
    public event Action? RetourDemande;
    public event Action? PlaceChangee;
    /// <summary>
    /// Once the panel has been released, a later close does not raise RetourDemande again.
    /// </summary>
    private bool liberee;

    public PanelHostForm(CollapsiblePanel bloc, Rectangle? place)
    {
        Bloc = bloc;
        Text = bloc.TitreFenetre + StringResources.GetString2624();
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        ShowInTaskbar = true;
        Padding = new Padding(10, 4, 10, 10);
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(320, 200);
        var zone = ValidPlace(place);
        // A valid saved place goes through GetLargestScreenBounds. Otherwise the window opens 60
        // pixels left of and 20 above the cursor, at least 560x420, clamped to that working area.
        Bounds = zone is { } z
            ? Placement.GetLargestScreenBounds(z)
            : Placement.ClampRectangleInside(new Rectangle(Cursor.Position.X - 60, Cursor.Position.Y - 20,
                Math.Max(560, bloc.Width), Math.Max(420, bloc.Height)), Placement.GetWorkingAreaAt(Cursor.Position));
        bloc.Dock = DockStyle.Fill;
        Controls.Add(bloc);
        bloc.Visible = true;
        bloc.Replie = false;
        ResizeEnd += (_, _) => PlaceChangee?.Invoke();
        FormClosing += (_, e) =>
        {
            // Closes from code or from system shutdown leave the panel where it is.
            if (liberee || e.CloseReason != CloseReason.UserClosing) return;
            ReleaseContent();
            RetourDemande?.Invoke();
        };
    }

    private static Rectangle? ValidPlace(Rectangle? place)
    {
        // Rejects rectangles smaller than 200x150, or whose top 40-pixel strip misses every
        // screen's working area.
        if (place is { } p && p.Width >= 200 && p.Height >= 150
            && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(p.X, p.Y, p.Width, 40))))
            return p;
        return null;
    }

    /// <summary>Libère le bloc pour le remettre sur son fond.</summary>
    public void ReleaseContent()
    {
        liberee = true;
        if (Bloc.Parent == this) Controls.Remove(Bloc);
    }
}
