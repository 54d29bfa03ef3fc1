/*
 * Shows a strip docked at the bottom of the window, with a status line and a close glyph on top
 * and a pill-shaped progress track under them, fed by a ProgressEstimator. Track hands in an
 * estimator and starts an 80 ms timer whose ticks call Advance, which eases the displayed fraction
 * toward the estimator's target and repaints. Once the estimator reports Finie, the bar runs up to
 * 100 %, holds there a little over 450 ms, then hides and raises Cachee. An abandoned estimator
 * hides the bar at once. Clicking the glyph while the task runs only raises Arret.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Planning;
using Domain;
using Resources;

namespace IdeaBoard2;

/// <summary>
/// Le suivi d'une tâche en cours, en bas de la fenêtre : la barre suit
/// l'estimation, puis passe à 100 % une fois la tâche finie.
/// </summary>
internal sealed class TaskProgressBar : Control
{
    public event Action Arret;

    /// <summary>La barre vient d'être masquée.</summary>
    public event Action Cachee;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    [System.ComponentModel.Browsable(false)]
    public ProgressEstimator Suivie { get; private set; }

    /// <summary>
    /// The fraction actually drawn, from 0 to 1; it never decreases during one tracking run and is
    /// reset only by Track.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    [System.ComponentModel.Browsable(false)]
    public double Affichee { get; private set; }

    private static int Dip(int value) => ZoomState.ScaleValue(value);

    private static readonly Color Piste = Color.FromArgb(52, 54, 62);
    private static readonly Color Plein = Color.FromArgb(67, 160, 71);
    private static readonly Color Reflet = Color.FromArgb(95, 208, 104);
    /// <summary>
    /// A Windows Forms timer, so its ticks run on the UI thread; each tick advances the fraction
    /// and repaints, which also moves the sweeping highlight.
    /// </summary>
    private readonly System.Windows.Forms.Timer horloge = new() { Interval = 80 };
    private readonly Font police = new(StringResources.GetString162(), 9f);
    private readonly Font policeCroix = new(StringResources.GetString162(), 9f);
    private bool survolCroix;
    /// <summary>
    /// Tick count from the moment the display first reached 100 % on a finished task; it is -1
    /// until then and is reset by Track.
    /// </summary>
    private long finieDepuis = -1;

    public TaskProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Bottom;
        Height = Dip(34);
        Visible = false;
        BackColor = Palette2.Fond;
        horloge.Tick += OnClockTick;
        // The timer and both fonts are released when the control is disposed.
        Disposed += ReleaseResources;
    }

    /// <summary>
    /// Met le suivi en route et affiche la barre.
    /// </summary>
    public void Track(ProgressEstimator estimator)
    {
        // Calling Track again replaces the estimator and restarts the display from zero.
        Suivie = estimator;
        Affichee = 0;
        finieDepuis = -1;
        Visible = true;
        horloge.Start();
        Invalidate();
    }

    internal void Advance(DateTime now)
    {
        var estimator = Suivie;
        // With no estimator there is nothing to follow, so the timer stops and visibility is left
        // unchanged.
        if (estimator == null)
        {
            horloge.Stop();
            return;
        }
        if (estimator.Abandonnee)
        {
            EndTracking();
            return;
        }
        // While the task runs, each tick closes 35 % of the gap to the target: from 0 with a
        // target of 0.5 the display goes 0.175, 0.289, 0.363. Once finished, each tick adds 45 %
        // of the remaining gap, and at least 0.08: from 0.6 it goes 0.78, 0.879, 0.959, then 1
        // after capping.
        var target = estimator.ComputeFraction(now);
        // L'affichage monte vite puis ralentit pour rester sous la cible : la
        // barre n'atteint pas 100 % toute seule, le succès l'y conduit.
        Affichee = Math.Max(Affichee, estimator.Finie
            ? Math.Min(1, Affichee + Math.Max(0.08, (1 - Affichee) * 0.45))
            : Affichee + ((target - Affichee) * 0.35));
        // At full, the first tick records the time, and a later tick ends tracking once more than
        // 450 ms have passed, so 100 % stays visible for several ticks.
        if (estimator.Finie && Affichee >= 0.999)
        {
            Affichee = 1;
            if (finieDepuis < 0)
            {
                finieDepuis = Environment.TickCount64;
            }
            else if (Environment.TickCount64 - finieDepuis > 450)
            {
                EndTracking();
                return;
            }
        }
        Invalidate();
    }

    /// <summary>
    /// Always stops the timer and drops the estimator, but raises Cachee only when it actually
    /// hides a visible bar, so repeated calls notify once.
    /// </summary>
    private void EndTracking()
    {
        horloge.Stop();
        Suivie = null;
        if (!Visible)
        {
            return;
        }
        Visible = false;
        Cachee?.Invoke();
    }

    /// <summary>
    /// Hit area of the close glyph: the top-right 26 × 20 (scaled). The status text stops 30 short
    /// of the right edge to leave room for it.
    /// </summary>
    private Rectangle Croix => new(Width - Dip(26), 0, Dip(26), Dip(20));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The glyph reacts only while an unfinished estimator is tracked, which matches when
        // OnPaint draws it.
        var hovering = Croix.Contains(e.Location) && Suivie is { Finie: false };
        if (hovering == survolCroix)
        {
            return;
        }
        survolCroix = hovering;
        Cursor = hovering ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survolCroix = false;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        // This only raises Arret; the control itself neither stops the timer nor hides here.
        if (Croix.Contains(e.Location) && Suivie is { Finie: false })
        {
            Arret?.Invoke();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Errors of the two caught types end this frame's drawing without propagating; the next
        // tick repaints.
        try
        {
            g.Clear(BackColor);
            // When no estimator is tracked, a fixed resource string is shown as the status.
            var status = Suivie?.DescribeStatus(DateTime.Now) ?? StringResources.GetString138();
            var margin = Dip(4);
            TextRenderer.DrawText(g, status, police, new Rectangle(margin, 0, Width - margin - Dip(30), Dip(20)),
                Palette2.TexteDiscret, TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (Suivie is { Finie: false })
            {
                TextRenderer.DrawText(g, StringResources.GetString250(), policeCroix, Croix,
                    survolCroix ? Palette2.Texte : Palette2.TexteDiscret,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The track starts 23 px down, just below the 20 px status row, and is at least 2 px
            // high; when it is narrower than 4 px nothing more is drawn.
            var track = new RectangleF(margin, Dip(23), Width - margin - Dip(8), Math.Max(2, Dip(4)));
            if (track.Width < 4)
            {
                return;
            }
            using var trackPath = ArrondiHorizontal(track);
            using (var trackBrush = new SolidBrush(Piste))
            {
                g.FillPath(trackBrush, trackPath);
            }
            var fillWidth = (float)(track.Width * Math.Clamp(Affichee, 0, 1));
            // A fill narrower than 1.5 px is skipped, leaving only the empty track.
            if (fillWidth < 1.5f)
            {
                return;
            }
            var filled = new RectangleF(track.X, track.Y, fillWidth, track.Height);
            using var fillPath = ArrondiHorizontal(filled);
            using (var fillBrush = new SolidBrush(Plein))
            {
                g.FillPath(fillBrush, fillPath);
            }
            if (Suivie is { Finie: false } && fillWidth > Dip(24))
            {
                var shineWidth = Dip(40);
                // The highlight sweeps from fully left of the fill to past its right end every
                // 1600 ms. Example: at 100 % zoom, with fillWidth 200 and shineWidth 40, 800 ms
                // into the cycle gives shineX = X − 40 + 0.5 × 240 = X + 80.
                var shineX = filled.X - shineWidth + ((float)(Environment.TickCount64 % 1600 / 1600d) * (fillWidth + shineWidth));
                var previousClip = g.Clip;
                // Clipping to the fill path keeps the gradient inside the rounded fill; the
                // earlier clip is put back after drawing.
                g.SetClip(fillPath, CombineMode.Intersect);
                using var shine = new LinearGradientBrush(
                    new RectangleF(shineX, filled.Y, shineWidth, filled.Height),
                    Color.FromArgb(0, Reflet), Color.FromArgb(0, Reflet), 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = [Color.FromArgb(0, Reflet), Color.FromArgb(150, Reflet),
                            Color.FromArgb(0, Reflet)],
                        Positions = [0f, 0.5f, 1f],
                    },
                };
                g.FillRectangle(shine, shineX, filled.Y, shineWidth, filled.Height);
                g.Clip = previousClip;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException)
        {
        }
    }

    private static GraphicsPath ArrondiHorizontal(RectangleF bounds)
    {
        var path = new GraphicsPath();
        // h is both the pill's height and the diameter of its end caps, kept at 1 or more and no
        // wider than the rectangle, so a fill 3 px wide and 4 px high gets 3 px caps.
        var h = Math.Max(1f, Math.Min(bounds.Height, bounds.Width));
        // Une pilule : un demi-cercle à chaque bout.
        path.AddArc(bounds.X, bounds.Y, h, h, 90, 180);
        // The left arc sweeps 180° from the bottom around the left side and this one from the top
        // around the right side; CloseFigure joins them with straight edges.
        path.AddArc(bounds.Right - h, bounds.Y, h, h, 270, 180);
        path.CloseFigure();
        return path;
    }

    private void OnClockTick(object sender, EventArgs e)
    {
        Advance(DateTime.Now);
    }

    private void ReleaseResources(object sender, EventArgs e)
    {
        horloge.Dispose();
        police.Dispose();
        policeCroix.Dispose();
    }
}
