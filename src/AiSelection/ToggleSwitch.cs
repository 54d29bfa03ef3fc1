/*
 * Card control whose IsOn flips on each click before Click is raised. The allumage level, from 0
 * to 1, drives the blends of background, border and lock shape. A 15 ms timer eases allumage
 * toward IsOn when ModuleRegistry allows it; otherwise the level jumps. A stopwatch restarted on
 * each click times a short pulse drawn after switching on.
 */
namespace AiSelection;

using System;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

/// <summary>
/// Carte cliquable à interrupteur : pastille de couleur, nom,
/// verrou à droite qui s’ouvre ou se ferme à chaque bascule.
/// Allumée : cadenas fermé, bordure verte.
/// </summary>
internal sealed class ToggleSwitch : Control
{
    private readonly Color couleur;
    private readonly System.Windows.Forms.Timer minuterie =
        new() { Interval = 15 };
    private readonly Stopwatch horloge = new();
    /// <summary>
    /// Animated level between 0 (off) and 1 (on). Background, border color, border width and lock
    /// geometry are all interpolated from it.
    /// </summary>
    private float allumage;
    private bool survol;

    public bool IsOn { get; private set; }

    public ToggleSwitch(string texte, Color teinte, bool actif)
    {
        couleur = teinte;
        IsOn = actif;
        allumage = actif ? 1 : 0;
        Text = texte;
        SetStyle(ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw, true);
        Font = new Font(StringResources.GetString164(), 9.5F);
        Cursor = Cursors.Hand;
        // Width is the text width plus 70, leaving room for the dot on the left and the lock on
        // the right, capped at 470. Height is fixed at 38.
        Size = new Size(
            Math.Min(470, TextRenderer.MeasureText(texte, Font).Width + 70),
            38);
        Margin = new Padding(0, 0, 8, 8);
        minuterie.Tick += (_, _) =>
        {
            float b = IsOn ? 1 : 0;
            // Each tick closes 22% of the gap to the target and snaps once the gap is under 0.01.
            // Starting from 0, the level goes 0.22, 0.39, 0.53…, and the gap 0.78ⁿ drops below
            // 0.01 after 19 ticks, about 285 ms.
            allumage += (b - allumage) * 0.22F;
            if (Math.Abs(b - allumage) < 0.01F)
            {
                allumage = b;
                minuterie.Stop();
            }
            Invalidate();
        };
        // The timer is not owned by a container, so it is disposed along with the control.
        Disposed += (_, _) => minuterie.Dispose();
    }

    protected override void OnClick(EventArgs e)
    {
        IsOn = !IsOn;
        horloge.Restart();
        // Without that permission, the level jumps to its target and repaints once, with no
        // easing.
        if (ModuleRegistry.IsModuleAllowed(StringResources.Fa()))
            minuterie.Start();
        else
        {
            allumage = IsOn ? 1 : 0;
            Invalidate();
        }
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        survol = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        survol = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    private static Color Blend(Color depart, Color arrivee, float part) =>
        Color.FromArgb((int)(depart.R + (arrivee.R - depart.R) * part),
                       (int)(depart.G + (arrivee.G - depart.G) * part),
                       (int)(depart.B + (arrivee.B - depart.B) * part));

    protected override void OnPaint(PaintEventArgs e)
    {
                Graphics g = e.Graphics;
        // Cleared with the parent's color, since this control does not enable a transparent
        // background.
        g.Clear(Parent?.BackColor ?? Palette2.Fond);
        g.SmoothingMode = SmoothingMode.AntiAlias;

                RectangleF rect = new(1, 1, Width - 2.5F, Height - 2.5F);
        Color fondOff = survol
            ? Color.FromArgb(52, 52, 56) : Color.FromArgb(44, 44, 48);
        Color fondOn = Color.FromArgb(30, 62, 40);
        Color bordOff = Color.FromArgb(70, 70, 76);
        Color bordOn = Palette2.Vert;
        using GraphicsPath p = PathHelper.CreateRoundedRect(rect, Height / 2F - 1);
        using (SolidBrush fond = new(Blend(fondOff, fondOn, allumage)))
            g.FillPath(fond, p);
        using (Pen pb = new(Blend(bordOff, bordOn, allumage),
                            1.2F + allumage * 0.6F))
            g.DrawPath(pb, p);

                // Pulse for 0.5 s after switching on: t runs from 0 to 1, alpha falls from 140 to
                // 0 and the inset shrinks from 4 to 1 pixel. At 0.25 s, alpha is 70 and the inset
                // is 2.5. It advances only when something repaints, such as timer ticks or hover.
                if (IsOn && horloge.IsRunning && horloge.Elapsed.TotalSeconds < 0.5)
        {
            float t = (float)horloge.Elapsed.TotalSeconds / 0.5F;
            using Pen pulse = new(
                Color.FromArgb((int)(140 * (1 - t)), Palette2.Vert), 2F);
            using GraphicsPath p2 = PathHelper.CreateRoundedRect(
                RectangleF.Inflate(rect, -4 + t * 3, -4 + t * 3),
                Height / 2F);
            g.DrawPath(pulse, p2);
        }

                using (SolidBrush pastille = new(couleur))
            g.FillEllipse(pastille, 14, Height / 2F - 5, 10, 10);

                TextCapture.DrawText(g, Text, Font,
            new Rectangle(32, 0, Width - 70, Height),
            Color.FromArgb(235, 235, 235),
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.EndEllipsis |
            TextFormatFlags.NoPadding);

                float qx = Width - 22F;
        float qy = Height / 2F;
        Color gris = Color.FromArgb(110, 110, 118);
        Color vert = Color.FromArgb(120, 220, 140);
        using Pen pq = new(Blend(gris, vert, allumage), 1.8F);
                                g.DrawArc(pq, qx - 7, qy - 4, 8, 8, 90, 180);
        g.DrawLine(pq, qx - 3, qy - 4, qx, qy - 4);
        g.DrawLine(pq, qx - 3, qy + 4, qx, qy + 4);
                // The right arc moves 3 pixels left as allumage goes from 0 to 1, its x going from
                // qx+2 to qx-1. The bar spans qx+3 to qx+4 when off and qx to qx+1 when on.
                g.DrawArc(
            pq,
            qx - 1 + 3 * (1 - allumage),
            qy - 4, 8, 8, 270, 180);
        g.DrawLine(pq, qx + 3 - 3 * allumage, qy,
            qx + 1 + 3 * (1 - allumage), qy);
    }
}
