/*
 * Provides several pieces of the planning screen's UI. A ProjectScreen method asks for
 * confirmation and then either rolls a task back to the state stored in its last exchange whose
 * Progression is 0, or stops and deletes the task. TaskProgress is a two-segment pill toggle that
 * raises Choisi when the unselected half is clicked. ExpandButton is a round button whose hover
 * adds a FlyoutPanel to the form; a 15 ms timer widens that panel leftward, and both the button
 * and the panel paint through the same DrawButton and the shared TaskProgress.CreatePill shape.
 * WorkTab saves the list of tabs and the active index to a JSON file and loads them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    private enum StartupMode
    {
        Principal,
        Secondaire,
        Ouvrir,
        Accent
    }

    /// <summary>
    /// Has two exclusive paths, each gated by a Yes/No dialog. If an exchange with Progression 0
    /// exists, the task is restored from it and kept. Otherwise the task is removed. Answering
    /// anything but Yes returns with nothing changed.
    /// </summary>
    private async Task LoadTaskAsync(Project projet, Config2 tache)
    {
        // Picks the last exchange with Progression 0; the property pattern also skips null entries
        // in Echanges.
        Exchange2? dernier = tache.Echanges.LastOrDefault(ij => ij is { Progression: 0 });
        if (dernier != null)
        {
            // Builds a one-line excerpt for the prompt: the message is trimmed, two different
            // substrings are replaced with the same replacement, and the result is cut to 80
            // characters.
            string extrait = TextFormatter.Truncate(
                dernier.Message.Trim().Replace(StringResources.GetString324(), StringResources.GetString197())
                    .Replace(StringResources.GetString242(), StringResources.GetString197()),
                80);
            if (MessageDialog.Ask(this.FindForm(),
                    Translator.Translate(StringResources.bwN()) + StringResources.bwn() + extrait +
                    StringResources.Bfy() + Translator.Translate(StringResources.bwO()),
                    StringResources.GetString161(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The stop is only requested here; the loop below polls until IsRunning turns false or
            // the wait runs out.
            orchestrateur.StopTask(tache);
            int num = 0;
            // Waits at most 50 × 200 ms, about 10 seconds, while orchestrateur.IsRunning(tache) stays
            // true, then carries on regardless.
            while (num < 50 && orchestrateur.IsRunning(tache))
            {
                await Task.Delay(200);
                num++;
            }

            // Restores the task from the snapshot in the exchange. Resultat falls back to the
            // current value when CompteRenduAvant is null. Boutons is copied into a new list, and
            // Propositions and Erreur are cleared.
            tache.Echanges.Remove(dernier);
            tache.Resultat = dernier.CompteRenduAvant ?? tache.Resultat;
            tache.Boutons = dernier.Boutons.ToList();
            tache.Propositions = new List<string>();
            tache.Erreur = null;

            // The status becomes Terminee only if the restored Resultat is non-empty and the
            // status is EnAttente, Echec or Arretee. For example, Echec with Resultat "ok" becomes
            // Terminee, while Echec with an empty Resultat stays Echec.
            bool flag;
            string? resultat = tache.Resultat;
            if (resultat != null && resultat.Length != 0)
            {
                JobState statut;
                bool flag2;
                switch (statut = tache.Statut)
                {
                    default:
                        flag2 = statut == JobState.Arretee;
                        break;
                    case JobState.EnAttente:
                    case JobState.Echec:
                        flag2 = true;
                        break;
                }

                flag = flag2;
            }
            else
            {
                flag = false;
            }

            if (flag)
            {
                tache.Statut = JobState.Terminee;
            }

            // Refreshes the orchestrator first, then rebuilds the current card so it shows the
            // restored fields.
            orchestrateur.RefreshAll();
            CurrentView?.RebuildCard();
            return;
        }

        // The confirmation text depends on state: one text for a finished task, another for a
        // running one, and a third for anything else.
        string str = StringResources.bwo() + ((tache.Statut == JobState.Terminee)
            ? StringResources.bwQ()
            : (orchestrateur.IsRunning(tache) ? StringResources.bwp() : StringResources.bwP()));
        if (MessageDialog.Ask(this.FindForm(), Translator.Translate(str), StringResources.GetString161(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        orchestrateur.StopTask(tache);
        int num2 = 0;
        // Uses the same bounded 10-second wait as the restore path, so the removal below can start
        // while the task still reports running.
        while (num2 < 50 && orchestrateur.IsRunning(tache))
        {
            await Task.Delay(200);
            num2++;
        }

        // After removal, any tab still bound to this task id has its task and folder cleared, so
        // no tab points at a deleted task.
        await orchestrateur.RemoveTaskAsync(projet, tache);
        foreach (WorkTab item in onglets.Where(ij => ij.TacheId == tache.Id))
        {
            item.TacheId = null;
            item.Dossier = null;
        }

        // Reapplies the active tab before closing the drawer, so the view reflects the tabs that
        // were just unbound.
        ApplyActiveTab();
        ShowContent(DrawerCommand.Fermer);
    }
}

/// <summary>
/// A two-segment toggle: the left half stands for simple = true and the right half for false. The
/// control never changes its own selection; it only reports the wanted value through Choisi.
/// </summary>
internal sealed class TaskProgress : Control
{
    private bool simple;

    /// <summary>
    /// The hovered segment: -1 for none, 0 for left, 1 for right.
    /// </summary>
    private int survol;

    /// <summary>
    /// Splits the control at the left label's width plus 22 px. It is recomputed from the current
    /// Font on every access.
    /// </summary>
    private int Milieu => TextRenderer.MeasureText(StringResources.BiL(), Font).Width + 22;

    public event Action<bool>? Choisi;

    public TaskProgress(bool isSimple)
    {
        simple = isSimple;
        survol = -1;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        base.Font = new Font(StringResources.GetString162(), 9.5f);
        base.Cursor = Cursors.Hand;
        // The width fits both labels plus 44 px, which is 22 px of padding per segment and matches
        // Milieu's offset. The height is fixed at 34.
        int num = TextRenderer.MeasureText(StringResources.BiL(), base.Font).Width +
                  TextRenderer.MeasureText(StringResources.Bil(), base.Font).Width + 44;
        base.Size = new Size(num, 34);
        PopupHelpers.CreateTooltip().SetToolTip(this, Translator.Translate(StringResources.BiM()));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Repaints only when the pointer crosses into the other half, not on every move.
        int index = ((e.X >= Milieu) ? 1 : 0);
        if (index != survol)
        {
            survol = index;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        survol = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Only a left click on the unselected half fires Choisi. For example, with simple = true a
        // click at X ≥ Milieu gives flag = false, and Choisi(false) is raised.
        bool flag = e.X < Milieu;
        if (flag != simple)
        {
            this.Choisi?.Invoke(flag);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        // Clears with the parent's colour so the corners outside the pill blend in; Palette2.Barre
        // is used when there is no parent.
        graphics.Clear(Parent?.BackColor ?? Palette2.Barre);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath fond = CreatePill(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f)))
        {
            using SolidBrush brushFond = new SolidBrush(Color.FromArgb(28, 28, 28));
            graphics.FillPath(brushFond, fond);
            using Pen penFond = new Pen(Color.FromArgb(64, 64, 64));
            graphics.DrawPath(penFond, fond);
        }

        // The segments are inset 3 px from the outer pill. The left one ends at Milieu − 1 and the
        // right one starts at Milieu + 1, leaving a gap of about 2 px.
        RectangleF[] array = new RectangleF[2]
        {
            new RectangleF(3f, 3f, Milieu - 4, Height - 7),
            new RectangleF(Milieu + 1, 3f, Width - Milieu - 5, Height - 7)
        };
        for (int i = 0; i < 2; i++)
        {
            // Segment 0 is selected when simple is true, and segment 1 when it is false.
            bool flag = (i == 0) == simple;
            // A fill is drawn only for the selected or hovered segment, and only the selected one
            // gets the green outline.
            if (flag || survol == i)
            {
                using GraphicsPath path = CreatePill(array[i]);
                using SolidBrush brush = new SolidBrush(flag ? Color.FromArgb(30, 52, 34) : Color.FromArgb(40, 40, 40));
                graphics.FillPath(brush, path);
                if (flag)
                {
                    using Pen pen = new Pen(Palette2.Vert);
                    graphics.DrawPath(pen, path);
                }
            }

            using Font font = new Font(Font, flag ? FontStyle.Bold : FontStyle.Regular);
            TextCapture.DrawText(graphics, Translator.Translate((i == 0) ? StringResources.BiL() : StringResources.Bil()), font,
                Rectangle.Round(array[i]),
                (flag ? Color.White : Palette2.TexteDiscret),
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>
    /// Builds a stadium shape from two half-circle arcs whose diameter equals the height: the left
    /// arc sweeps from 90° to 270°, the right one from 270° through 90°, and CloseFigure adds the
    /// straight top and bottom edges. With a height of 27 and a width of 100, the arcs sit at
    /// X..X+27 and Right−27..Right. When the width is less than the height, the arcs overlap.
    /// </summary>
    internal static GraphicsPath CreatePill(RectangleF bounds)
    {
        float height = bounds.Height;
        GraphicsPath graphicsPath = new GraphicsPath();
        graphicsPath.AddArc(bounds.X, bounds.Y, height, height, 90f, 180f);
        graphicsPath.AddArc(bounds.Right - height, bounds.Y, height, height, 270f, 180f);
        graphicsPath.CloseFigure();
        return graphicsPath;
    }
}

/// <summary>
/// A 32 px square button. On hover, a FlyoutPanel is added to the form with its right edge aligned
/// to the button's right edge. The panel grows from 32 px to Ouvert as ouverture goes from 0 to 1,
/// and it is painted with the same DrawButton, so it covers the button and reveals the label.
/// </summary>
internal sealed class ExpandButton : Control
{
    private sealed class FlyoutPanel : Control
    {
        private readonly ExpandButton bouton;

        private bool appui;

        public FlyoutPanel(ExpandButton owner)
        {
            bouton = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Records a left-button press so the panel paints in its pressed colour until release.
            appui = e.Button == MouseButtons.Left;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool clic;
            if (appui && e.Button == MouseButtons.Left)
            {
                // Counts as a click only if the left button that went down is released inside the
                // panel.
                clic = ClientRectangle.Contains(e.Location);
            }
            else
            {
                clic = false;
            }

            appui = false;
            Invalidate();
            base.OnMouseUp(e);
            if (clic)
            {
                // RaiseClick leads to OnClick, which calls CloseFlyout and disposes this very
                // panel. BeginInvoke defers that work until after the panel's own mouse handler
                // returns.
                bouton.BeginInvoke(new Action(bouton.RaiseClick));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            bouton.DrawButton(e.Graphics, Width, Height, bouton.ouverture, appui);
        }
    }

    private const int Taille = 32;

    private readonly string icone;

    private readonly string texte;

    private FlyoutPanel? volet;

    /// <summary>
    /// The current opening runs from 0 (collapsed) to 1 (fully open). cible holds the target, which
    /// is always 0 or 1.
    /// </summary>
    private double ouverture;

    private double cible;

    private readonly Font policeIcone = new Font(StringResources.fc(), 12f);

    private readonly System.Windows.Forms.Timer minuterie = new System.Windows.Forms.Timer
        { Interval = 15 };

    private readonly ToolTip bulle = new ToolTip();

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Bulle { get; set; } = StringResources.GetString138();


    /// <summary>
    /// The fully open width: the button square, plus the translated text width, plus 14 px.
    /// </summary>
    private int Ouvert => Taille + TextRenderer.MeasureText(texte, Font).Width + 14;

    public ExpandButton(string icon, string text)
    {
        icone = icon;
        texte = Translator.Translate(text);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        Font = new Font(StringResources.GetString164(), 9.5f);
        Cursor = Cursors.Hand;
        Size = new Size(Taille, Taille);
        minuterie.Tick += OnTimerTick;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Form form = FindForm();
        if (form == null)
        {
            return;
        }

        if (volet == null)
        {
            volet = new FlyoutPanel(this);
            form.Controls.Add(volet);
            PlaceFlyout();
            volet.BringToFront();
            // A tooltip is attached only when Bulle was changed from its default value.
            if (Bulle != StringResources.GetString138())
            {
                bulle.SetToolTip(volet, Bulle);
            }
        }

        // Starts the timer that animates the opening. When the module or the animation is not
        // allowed, the flyout jumps straight to fully open.
        cible = 1.0;
        minuterie.Start();
        if (!ModuleRegistry.IsModuleAllowed(StringResources.Fa()) || !EffectCatalog.IsAnimationAllowed(StringResources.Gs()))
        {
            SetOpening(1.0);
        }
    }

    private void AnimateStep()
    {
        // Closes the flyout if it is gone, the button is hidden, or the form is not visible.
        bool visible = false;
        if (volet != null && Visible)
        {
            Form form = FindForm();
            visible = form != null && form.Visible;
        }

        if (!visible)
        {
            CloseFlyout();
            return;
        }

        // Stays open while the pointer is over either the flyout panel or the button itself.
        bool flag = volet!.ClientRectangle.Contains(volet.PointToClient(Control.MousePosition)) ||
                    ClientRectangle.Contains(PointToClient(Control.MousePosition));

        cible = (flag ? 1.0 : 0.0);
        if (!ModuleRegistry.IsModuleAllowed(StringResources.Fa()) || !EffectCatalog.IsAnimationAllowed(StringResources.Gs()))
        {
            SetOpening(cible);
        }
        else
        {
            // Eases toward the target by 28% of the remaining distance per tick and snaps once the
            // gap is under 0.02. Opening from 0 gives 0.28, then 0.4816, then about 0.627, and so
            // on.
            double num = cible - ouverture;
            SetOpening((Math.Abs(num) < 0.02) ? cible : (ouverture + num * 0.28));
        }

        // Once fully collapsed with a target of 0, the panel is removed and the timer stops.
        if (ouverture == 0.0 && cible == 0.0)
        {
            CloseFlyout();
        }
    }

    private void SetOpening(double value)
    {
        ouverture = value;
        PlaceFlyout();
        volet?.Invalidate();
    }

    private void PlaceFlyout()
    {
        if (volet?.Parent is Control control)
        {
            // Uses the button's top-right corner in the parent's coordinates, so the panel grows
            // leftward. With a text width of 60, Ouvert is 106; at ouverture 0.5 the width is 32 +
            // round(74 × 0.5) = 69.
            Point point = control.PointToClient(PointToScreen(new Point(Width, 0)));
            int num = Taille + (int)Math.Round((Ouvert - Taille) * ouverture);
            Rectangle rectangle = new Rectangle(point.X - num, point.Y, num, Height);
            // Bounds are assigned only when they actually change, so unchanged ticks cause no
            // layout.
            if (volet.Bounds != rectangle)
            {
                volet.Bounds = rectangle;
            }
        }
    }

    /// <summary>
    /// Clears volet before removing and disposing the panel, so any timer tick or handler that runs
    /// afterwards sees null.
    /// </summary>
    private void CloseFlyout()
    {
        minuterie.Stop();
        ouverture = (cible = 0.0);
        if (volet != null)
        {
            FlyoutPanel panel = volet;
            volet = null;
            panel.Parent?.Controls.Remove(panel);
            panel.Dispose();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        CloseFlyout();
        base.OnClick(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible)
        {
            CloseFlyout();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        DrawButton(e.Graphics, Width, Height, 0.0, false);
    }

    private void DrawIcon(Graphics graphics, float centerX, float centerY, float scale, Color color)
    {
        using SolidBrush brush = new SolidBrush(color);
        string text = icone;
        // Three icon cases: one value draws a four-pointed star polygon, another draws a 3×3 grid,
        // and any other value is drawn as a text glyph in policeIcone.
        if (!(text == StringResources.asS()))
        {
            if (text == StringResources.BIL())
            {
                // Grid cells are 3.6 × scale with 1.4 × scale gaps, so the block spans 3 × 3.6 + 2
                // × 1.4 = 13.6 at scale 1 and is centred on the given point.
                float num = 3.6f * scale;
                float num2 = 1.4f * scale;
                float num3 = 3f * num + 2f * num2;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        graphics.FillRectangle(brush, centerX - num3 / 2f + j * (num + num2),
                            centerY - num3 / 2f + i * (num + num2), num, num);
                    }
                }
            }
            else
            {
                TextCapture.DrawText(graphics, icone, policeIcone,
                    new Rectangle((int)(centerX - 16f), 0, Taille, (int)(centerY * 2f)), color,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
        }
        else
        {
            // The eight points alternate between an outer radius of 7.5 × scale on the axes and
            // inner points at 2.1 × scale on the diagonals.
            float num4 = 7.5f * scale;
            float num5 = 2.1f * scale;
            using GraphicsPath graphicsPath = new GraphicsPath();
            graphicsPath.AddPolygon(new PointF[8]
            {
                new PointF(centerX, centerY - num4),
                new PointF(centerX + num5, centerY - num5),
                new PointF(centerX + num4, centerY),
                new PointF(centerX + num5, centerY + num5),
                new PointF(centerX, centerY + num4),
                new PointF(centerX - num5, centerY + num5),
                new PointF(centerX - num4, centerY),
                new PointF(centerX - num5, centerY - num5)
            });
            graphics.FillPath(brush, graphicsPath);
        }
    }

    /// <summary>
    /// The button paints itself with an opening of 0 and no press. The flyout passes its live
    /// opening and its press state.
    /// </summary>
    private void DrawButton(Graphics graphics, int width, int height, double opening, bool pressed)
    {
        graphics.Clear(Palette2.Barre);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = TaskProgress.CreatePill(new RectangleF(0.5f, 0.5f, width - 1.5f, height - 1.5f)))
        {
            // The green fill lightens with the opening, from (30,52,34) at 0 to (38,66,42) at 1; a
            // pressed state overrides it with a darker green.
            Color color = Color.FromArgb(30 + (int)(8.0 * opening), 52 + (int)(14.0 * opening), 34 + (int)(8.0 * opening));
            using SolidBrush brush = new SolidBrush(pressed ? Color.FromArgb(22, 40, 26) :
                ((opening > 0.0) ? color : Color.FromArgb(28, 28, 28)));
            graphics.FillPath(brush, path);
            using Pen pen = new Pen((opening > 0.0) ? Palette2.Vert : Color.FromArgb(64, 64, 64));
            graphics.DrawPath(pen, path);
        }

        // Centres the icon in the rightmost height-sized square, scaled by height/32, so the icon
        // stays put while the panel widens to the left.
        DrawIcon(graphics, width - height / 2f - 0.25f, height / 2f - 0.25f, height / 32f,
            (opening > 0.0) ? Color.White : Palette2.Vert);
        // The label is skipped while the flyout is nearly closed.
        if (opening <= 0.05)
        {
            return;
        }

        // The text fades in only after the opening passes 0.3 and is fully white at 1. An opening
        // of 0.65 gives 0.5, a colour halfway from the open background green to white.
        double num = Math.Clamp((opening - 0.3) / 0.7, 0.0, 1.0);
        // The clip hides the leftmost 10 px and the icon square, so text revealed during the
        // animation never overlaps the icon; Math.Max prevents a negative width.
        Region region = new Region(new Rectangle(10, 0, Math.Max(0, width - Taille - 6), height));
        try
        {
            graphics.Clip = region;
            TextCapture.DrawText(graphics, texte, Font,
                new Rectangle(0, 0, width - Taille + 4, height),
                Blend(Color.FromArgb(38, 66, 42), Color.White, num),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        }
        finally
        {
            if (region != null)
            {
                region.Dispose();
            }
        }
    }

    /// <summary>
    /// Linear interpolation per channel; amount is not clamped here, and the result is opaque.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
    {
        return Color.FromArgb((int)(from.R + (to.R - from.R) * amount),
            (int)(from.G + (to.G - from.G) * amount),
            (int)(from.B + (to.B - from.B) * amount));
    }

    /// <summary>
    /// CloseFlyout runs first so the panel is taken out of the form before the timer, font and
    /// tooltip are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseFlyout();
            minuterie.Dispose();
            policeIcone.Dispose();
            bulle.Dispose();
        }

        base.Dispose(disposing);
    }

    private void RaiseClick()
    {
        OnClick(EventArgs.Empty);
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        AnimateStep();
    }
}

/// <summary>
/// One tab's binding to a folder and a task id, saved with the other tabs and the active index as
/// JSON under AppPaths.Donnees.
/// </summary>
internal sealed class WorkTab
{
    private sealed class TabStore
    {
        public int Actif { get; set; }

        public List<WorkTab> Onglets { get; set; } = new();
    }

    public string? Dossier { get; set; }

    public string? TacheId { get; set; }

    private static string Chemin => Path.Combine(AppPaths.Donnees, StringResources.Bim());

    /// <summary>
    /// Updated only by a successful Load; otherwise it keeps its previous value.
    /// </summary>
    public static int ActifEnregistre { get; private set; }

    /// <summary>
    /// Returns an empty list when the file is missing, when it deserializes to null, or on an I/O,
    /// access or JSON error, which is reported. Exceptions of other types propagate.
    /// </summary>
    public static List<WorkTab> Load()
    {
        try
        {
            if (File.Exists(Chemin))
            {
                TabStore store = JsonSerializer.Deserialize<TabStore>(File.ReadAllText(Chemin));
                if (store != null)
                {
                    ActifEnregistre = store.Actif;
                    return store.Onglets;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorReporter.Report(ex, false);
        }

        return new List<WorkTab>();
    }

    /// <summary>
    /// Writes through FileWriter.WriteAtomic. Only I/O and access errors are caught and reported;
    /// others propagate.
    /// </summary>
    public static void Save(List<WorkTab> onglets, int actif)
    {
        try
        {
            FileWriter.WriteAtomic(Chemin, JsonSerializer.Serialize(new TabStore
            {
                Actif = actif,
                Onglets = onglets
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
        }
    }
}
