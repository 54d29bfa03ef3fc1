/*
 * Renders a pill-shaped check button that shows and flips the multitask flag of whichever project
 * the ProjetVu delegate returns, re-reading it on every paint, click and tooltip update. The flag
 * lives on the Project itself and is changed through the static SetMultitask, which raises the
 * static Change event. Every live instance listens to that event and repaints only when the change
 * concerns its own project. Mouse handlers keep hover and press flags that tint the drawing, and a
 * left release inside the button toggles the flag. The button's width comes from measured text, so
 * the layout fits both state labels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;

namespace IdeaBoard2;

/// <summary>
/// Le bouton qui active ou coupe le mode multitâche du projet ouvert.
/// </summary>
internal sealed class MultitaskToggle : Control
{
    /// <summary>Le libellé qui propose de réunir les tâches.</summary>
    public const string TexteRassembler = "⇇  Réunir toutes les tâches";

    /// <summary>La bulle d'aide du rassemblement.</summary>
    public const string BulleRassembler =
        "Réunit toutes les tâches du projet dans la tâche ouverte : un seul "
            + "historique, et Claude reprend la suite avec tout ce qui a été "
            + "fait. Rien n'est effacé ni relancé. Les tâches où Claude travaille "
            + "encore restent à part.";

    /// <summary>
    /// A null project counts as multitask, so with no project open the button paints as active;
    /// clicking it then does nothing because OnMouseUp returns on null.
    /// </summary>
    public static bool IsMultitask(Project project) => project == null || project.Multitache;

    /// <summary>
    /// One static event serves every instance and every project, so handlers filter by project in
    /// OnMultitaskChanged. A static event keeps its subscribers reachable, so each instance removes
    /// its handler in Dispose.
    /// </summary>
    public static event Action<Project, bool> Change;

    public static void SetMultitask(Project project, bool enabled)
    {
        // Expects a non-null project. Setting the value it already has raises nothing, so
        // listeners see only real transitions.
        if (project.Multitache == enabled)
        {
            return;
        }
        project.Multitache = enabled;
        Change?.Invoke(project, enabled);
    }

    /// <summary>Le projet ouvert, relu à chaque usage.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Func<Project> ProjetVu { get; init; }

    /// <summary>
    /// Recomputed on every read, so it follows whichever project ProjetVu currently returns; with
    /// ProjetVu unset it is true through IsMultitask(null).
    /// </summary>
    private bool Actif => IsMultitask(ProjetVu?.Invoke());

    public const string Libelle = "Multitâche";

    /// <summary>
    /// Hover and left-press flags, set by the mouse handlers and read only by OnPaint to lighten or
    /// darken the fill and border.
    /// </summary>
    private bool survol;
    private bool appui;
    /// <summary>
    /// When true, OnPaint stops after the label and MeasureContent drops the state column; changed
    /// through SansEtat.
    /// </summary>
    private bool sansEtat;
    /// <summary>
    /// Created lazily by UpdateTooltip and disposed in Dispose.
    /// </summary>
    private ToolTip bulle;

    /// <summary>Demande de réunir les tâches du projet.</summary>
    public static event Action RassemblerDemande;

    /// <summary>Réunit toutes les discussions du projet dans la discussion ouverte.</summary>
    public static void RequestMerge() => RassemblerDemande?.Invoke();

    /// <summary>Le contenu est centré dans le bouton.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Centre { get; init; }

    public MultitaskToggle()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Font = new Font(StringResources.GetString164(), 9.5f);
        Cursor = Cursors.Hand;
        // Width is the full content plus 24 px of padding at 96 DPI, scaled with the screen DPI;
        // the height stays 32 whatever the DPI.
        Size = new Size(MeasureContent() + (int)(24 * this.ScreenDpi / 96f), 32);
        Margin = new Padding(0, 0, 6, 4);
        AccessibleName = Translator.Translate(StringResources.Ig());
        AccessibleRole = AccessibleRole.CheckButton;
        Change += OnMultitaskChanged;
        UpdateTooltip();
    }

    /// <summary>La police de l'état, à côté du nom.</summary>
    private static Font PoliceEtat => Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);

    private string TexteEtat => Translator.Translate(Actif ? StringResources.BEB() : StringResources.vM());

    /// <summary>
    /// Returns the width of the dot, the gaps and the texts, without the outer padding. At 96 DPI,
    /// with a 70 px label and state texts of 30 and 44 px, the full form gives 24 + 70 + 44 = 138
    /// and the short form gives 16 + 70 = 86.
    /// </summary>
    private int MeasureContent(bool withoutState = false)
    {
        var scale = this.ScreenDpi / 96f;
        if (withoutState)
        {
            return (int)(16f * scale) + TextRenderer.MeasureText(Translator.Translate(StringResources.Ig()), Font).Width;
        }
        // Uses the wider of the two state texts, so the button's width does not change when the
        // state flips.
        var stateWidth = Math.Max(
            TextRenderer.MeasureText(Translator.Translate(StringResources.BEB()), PoliceEtat).Width,
            TextRenderer.MeasureText(Translator.Translate(StringResources.vM()), PoliceEtat).Width);
        return (int)(24f * scale) + TextRenderer.MeasureText(Translator.Translate(StringResources.Ig()), Font).Width + stateWidth;
    }

    /// <summary>La largeur du bouton dans chacun de ses états.</summary>
    public int CalculateWidth(bool withoutState) => MeasureContent(withoutState) + (int)(24 * this.ScreenDpi / 96f);

    /// <summary>
    /// The setter only repaints and never recomputes Size, so a caller that switches modes sets the
    /// width itself, for example from CalculateWidth.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool SansEtat
    {
        get => sansEtat;
        set
        {
            if (sansEtat == value)
            {
                return;
            }
            sansEtat = value;
            Invalidate();
        }
    }

    private void OnMultitaskChanged(Project project, bool enabled)
    {
        // Skips changes to other projects and events that arrive after disposal, since the static
        // event fires for every instance.
        if (IsDisposed || ProjetVu?.Invoke() != project)
        {
            return;
        }

        UpdateTooltip();
        Invalidate();
    }

    /// <summary>
    /// Refreshes the tooltip and the drawing without a Change event, for cases where the state
    /// shown may differ, such as ProjetVu starting to return another project.
    /// </summary>
    public void RefreshState()
    {
        if (IsDisposed)
        {
            return;
        }

        UpdateTooltip();
        Invalidate();
    }

    private void UpdateTooltip()
    {
        // The tooltip is created once and reused; later calls only replace its text for the
        // current state.
        bulle ??= PopupHelpers.CreateTooltip();
        bulle.SetToolTip(this, Translator.Translate(Actif
            ? StringResources.BEC()
            : StringResources.BEb()));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Change -= OnMultitaskChanged;
            bulle?.Dispose();
            bulle = null;
        }

        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        survol = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving also clears the pressed look, so dragging out with the button held shows the
        // plain state, and the release outside then toggles nothing.
        survol = appui = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Only the left button gives the pressed look, but any button press repaints.
            appui = true;
        }
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // appui is cleared on every release, but only a left release whose point is still inside
        // the client area toggles; releasing anywhere else cancels the click.
        appui = false;
        Invalidate();
        if (e.Button != MouseButtons.Left || !ClientRectangle.Contains(e.Location))
        {
            return;
        }

        var project = ProjetVu?.Invoke();
        if (project == null)
        {
            return;
        }
        // L'état affiché, c'est l'arrivée : on clique sur ce qu'on lit.
        SetMultitask(project, !project.Multitache);
    }

    /// <summary>
    /// Linear blend of each RGB channel, truncated to int; the result is always opaque because
    /// alpha is dropped. Example: red 40 toward white (255) by 0.08 gives 40 + 215 × 0.08 = 57.2,
    /// stored as 57.
    /// </summary>
    private static Color Blend(Color from, Color to, float amount)
        => Color.FromArgb(
            (int)(from.R + ((to.R - from.R) * amount)),
            (int)(from.G + ((to.G - from.G) * amount)),
            (int)(from.B + ((to.B - from.B) * amount)));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (!BackdropPainter.PaintIfDecorated(g, this))
        {
            // When no decorated backdrop was painted, the parent's color is reused only if it is
            // fully opaque; otherwise Palette2.Barre fills the background.
            g.Clear(Parent?.BackColor is { A: 255 } parentColor ? parentColor : Palette2.Barre);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = this.ScreenDpi / 96f;
        // The half-pixel inset puts the one-pixel border on pixel centers, so the anti-aliased
        // stroke stays inside the control.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // The radius is used as the arc diameter and is capped at 16. With Height 32 the bounds
        // are 30.5 high, so the corners use a 16 px diameter. Below 1 px nothing is drawn.
        var radius = Math.Min(Math.Min(bounds.Height, bounds.Width), 16f);
        if (radius < 1)
        {
            return;
        }

        // The tints stack in order: the active state pulls the fill one sixth of the way toward
        // green, hover then lightens it by 8 % and a press darkens that result by 20 %.
        var fill = Actif ? Blend(Palette2.FondBloc, Palette2.Vert, 0.16666667f) : Palette2.FondBloc;
        if (survol)
        {
            fill = Blend(fill, Color.White, 0.08f);
        }
        if (appui)
        {
            fill = Blend(fill, Color.Black, 0.2f);
        }

        var border = Actif ? Palette2.Vert : Color.FromArgb(64, 64, 70);
        if (survol)
        {
            border = Blend(border, Color.White, 0.25f);
        }

        using (var path = new GraphicsPath())
        {
            // Four quarter arcs, clockwise from the top-left corner, which CloseFigure joins into
            // a rounded rectangle.
            path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);
            path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270, 90);
            path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            using (var brush = new SolidBrush(fill))
            {
                g.FillPath(brush, path);
            }
            using (var pen = new Pen(border))
            {
                g.DrawPath(pen, path);
            }
        }

        var contentWidth = MeasureContent(sansEtat);
        // Centered mode places the measured content in the middle but never closer than 10 px (at
        // 96 DPI) to the left edge; otherwise the content starts at 12 px.
        var x = Centre ? Math.Max(10f * scale, (Width - contentWidth) / 2f) : 12f * scale;
        var centerY = Height / 2f;
        var dotRadius = 4f * scale;
        if (Actif)
        {
            using var halo = new SolidBrush(Color.FromArgb(70, Palette2.Vert));
            // The translucent halo reaches 2 px (scaled) past the solid dot on every side and is
            // drawn beneath it.
            g.FillEllipse(halo, x - (2 * scale), centerY - dotRadius - (2 * scale), (2 * dotRadius) + (4f * scale), (2 * dotRadius) + (4f * scale));
            using var dot = new SolidBrush(Color.FromArgb(120, 220, 125));
            g.FillEllipse(dot, x, centerY - dotRadius, 2 * dotRadius, 2 * dotRadius);
        }
        else
        {
            using var ring = new Pen(Color.FromArgb(120, 120, 126), Math.Max(1.2f, 1.4f * scale));
            // The inactive ring is shrunk by one pixel and shifted by half a pixel, so its stroke
            // stays within the dot's area.
            g.DrawEllipse(ring, x + 0.5f, (centerY - dotRadius) + 0.5f, (2 * dotRadius) - 1, (2 * dotRadius) - 1);
        }

        var textLeft = (int)(x + (2 * dotRadius) + (8f * scale));
        var label = Translator.Translate(StringResources.Ig());
        // The label is measured with the same flags used to draw it, so the state text can start
        // right after it.
        var labelWidth = TextRenderer.MeasureText(g, label, Font, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        TextRenderer.DrawText(g, label, Font, new Rectangle(textLeft, 0, Math.Max(0, Width - textLeft), Height),
            Actif ? Palette2.Texte : Palette2.TexteDiscret,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        if (sansEtat)
        {
            return;
        }

        // The state text starts 8 px (scaled) after the label and sits one pixel lower than the
        // label's box. Its width is clamped at zero when the button is narrower than its content.
        var stateBounds = new Rectangle(textLeft + labelWidth + (int)(8f * scale), 1,
            Math.Max(0, Width - textLeft - labelWidth - (int)(8f * scale)), Height);
        TextRenderer.DrawText(g, TexteEtat, PoliceEtat, stateBounds,
            Actif ? Color.FromArgb(120, 220, 125) : Color.FromArgb(130, 130, 136),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
