/*
 * Runs a step-by-step tour over a form. A dark, semi-transparent borderless veil covers the
 * owner's client area, with a rounded hole cut around the current step's target. A borderless
 * bubble window owned by the veil holds a counter, title, optional demo scene, text and
 * navigation. ShowAsync shows both windows, starts at step 0 and returns a task that completes
 * with true when the user moves past the last step, or false on skip, Escape or Dispose. GoToStep
 * fills the bubble and sizes it through AdjustWidth, then Reposition recomputes the hole and
 * bubble placement, as do owner move, resize and visibility events until Finish unhooks them and
 * sets finie, which turns later calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ComponentModel;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Domain;

/// <summary>Guide pas à pas : un voile sombre ne laisse en clair que l'élément présenté, désigné par un anneau ; Entrée passe à l'étape suivante, Échap l'interrompt.</summary>
internal sealed partial class TourOverlay : IDisposable
{
    /// <summary>
    /// Marge inflates the target hole and is the column's left padding. Ecart is both the gap
    /// between hole and bubble and the bubble's corner radius. AdjustWidth multiplies LargeurBulle
    /// and LargeurAvecDemo by the DPI scale, while LargeurCompagnon is used unscaled.
    /// </summary>
    private const int Marge = 6, Ecart = 14, LargeurBulle = 400, LargeurAvecDemo = 720,
        LargeurCompagnon = 86;
    private static readonly Color FondBulle = Color.FromArgb(24, 24, 24), ContourBulle = Color.FromArgb(64, 64, 64), VertClair = Color.FromArgb(95, 208, 104);
    private readonly Form proprietaire;
    private readonly IReadOnlyList<Etape> etapes;
    private readonly string derniereAction;
    private readonly Form voile;
    private readonly BubbleWindow bulle;
    private readonly Label compteur = new(), titre = new(), texte = new();
    private readonly ScenePanel demo = new() { Size = new Size(360, 150), Margin = new Padding(0, 2, 0, 12), Visible = false };
    private readonly Button precedent, suivant;
    private readonly LinkLabel passer = new();
    private readonly FlowLayoutPanel colonneTexte;
    private readonly SnowmanControl compagnon = new() { Width = LargeurCompagnon, Dock = DockStyle.Left, BackColor = FondBulle };
    /// <summary>
    /// Completed once by Finish. ShowAsync hands out its task, so callers await the tour's outcome.
    /// </summary>
    private readonly TaskCompletionSource<bool> fin = new();
    /// <summary>
    /// Index of the displayed step. Reposition reads etapes[rang], so it is only meaningful after
    /// ShowAsync has called GoToStep(0).
    /// </summary>
    private int rang;
    /// <summary>
    /// Screen rectangle of the highlighted target, or Rectangle.Empty when the step has no usable
    /// target. Reposition writes it; PaintVeil reads it to draw the ring.
    /// </summary>
    private Rectangle trou;
    /// <summary>
    /// Set once by Finish. GoToStep, Reposition and Finish all return early once it is true.
    /// </summary>
    private bool finie;

    public TourOverlay(Form fenetre, IReadOnlyList<Etape> liste, string libelleFinal = "Terminer")
    {
        proprietaire = fenetre;
        etapes = liste;
        derniereAction = libelleFinal;
        // Opacity 0.62 on a black form dims the owner without hiding it.
        voile = new() { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, BackColor = Color.Black, Opacity = 0.62, Text = StringResources.anE() };
        voile.Paint += PaintVeil;
        bulle = new() { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, BackColor = FondBulle, ForeColor = Palette2.Texte, Font = new(StringResources.GetString162(), 10f), AutoScaleDimensions = new(96, 96), AutoScaleMode = AutoScaleMode.Dpi, Text = StringResources.anE() };
        compteur.AutoSize = true;
        compteur.ForeColor = VertClair;
        compteur.Font = new(StringResources.GetString162(), 8.5f, FontStyle.Bold);
        compteur.Margin = new Padding(0, 0, 0, 4);
        titre.AutoSize = true;
        titre.MaximumSize = new(360, 0);
        titre.Font = new(StringResources.GetString164(), 14f);
        titre.ForeColor = Color.White;
        titre.Margin = new Padding(0, 0, 0, 6);
        texte.AutoSize = true;
        texte.MaximumSize = new(360, 0);
        texte.ForeColor = Color.FromArgb(215, 215, 215);
        texte.Margin = new Padding(0, 0, 0, 14);
        // GoToStep ignores negative indexes, so a click on step 0 does nothing; the button is also
        // hidden there.
        precedent = Palette2.CreateBarButton(StringResources.FG(), 40, (_, _) => GoToStep(rang - 1));
        precedent.Margin = new Padding(0, 0, 6, 0);
        precedent.Height = 36;
        precedent.BackColor = Color.FromArgb(50, 50, 50);
        precedent.ForeColor = Color.White;
        precedent.FlatAppearance.BorderColor = Color.FromArgb(112, 112, 112);
        suivant = Palette2.CreateBarButton(StringResources.bCk(), 120, (_, _) => GoToStep(rang + 1));
        suivant.BackColor = Color.FromArgb(56, 142, 60);
        suivant.ForeColor = Color.White;
        suivant.Font = new(StringResources.GetString164(), 10f);
        suivant.FlatAppearance.BorderColor = VertClair;
        suivant.AutoSize = true;
        suivant.MinimumSize = new(120, 36);
        suivant.Margin = Padding.Empty;
        passer.Text = Translator.Translate(StringResources.bCL());
        passer.AutoSize = true;
        passer.LinkColor = Palette2.TexteDiscret;
        passer.ActiveLinkColor = Palette2.Texte;
        passer.LinkBehavior = LinkBehavior.HoverUnderline;
        passer.Margin = new Padding(0, 9, Ecart, 0);
        // Skipping ends the tour with false, the same result as Escape.
        passer.LinkClicked += (_, _) => Finish(false);
        FlowLayoutPanel droite = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Right };
        droite.Controls.AddRange([passer, precedent, suivant]);
        // Equal minimum and maximum widths pin the column to LargeurBulle. AdjustWidth later
        // changes both together, and the height grows and shrinks with the content.
        FlowLayoutPanel colonne = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new(LargeurBulle, 0), MaximumSize = new(LargeurBulle, 0), Padding = new(Marge, 18, 22, 16), BackColor = FondBulle };
        colonne.Controls.AddRange([compteur, titre, demo, texte, droite]);
        colonneTexte = colonne;
        Panel corps = new()
        {
            AutoSize = false,
            BackColor = FondBulle
        };
        // The column sits to the right of the companion strip, which is docked left inside corps.
        colonne.Location = new(LargeurCompagnon, 0);
        corps.Controls.Add(colonne);
        corps.Controls.Add(compagnon);
        // Pushes the button row to the right edge. Example: a 400 px client width, 28 px of
        // horizontal padding and a 250 px row with no right margin give a left margin of 122. The
        // result is clamped at 0, and the margin is only assigned when it changes, so an unchanged
        // value starts no new layout pass.
        colonne.Layout += (_, _) =>
        {
            int gauche = Math.Max(0, colonne.ClientSize.Width - colonne.Padding.Horizontal - droite.GetPreferredSize(Size.Empty).Width - droite.Margin.Right);
            if (droite.Margin.Left != gauche)
            {
                droite.Margin = new(gauche, 0, 0, 0);
            }
        };
        bulle.Controls.Add(corps);
        corps.Dock = DockStyle.Fill;
        corps.Paint += PaintBody;
        // The column paints in its own coordinates. Shifting by -colonne.Left makes the border,
        // computed in bubble coordinates, line up with what corps and the companion draw.
        colonne.Paint += (_, e) =>
        {
            e.Graphics.TranslateTransform(-colonne.Left, 0);
            PaintBubbleBorder(e.Graphics);
        };
        compagnon.Paint += PaintCompanion;
        // BubbleWindow's ProcessCmdKey sends keys here before normal dialog key handling.
        bulle.Touche = HandleKey;
        colonne.SizeChanged += (_, _) => FitBubble(colonne);
        // These three handlers are removed in Finish.
        fenetre.LocationChanged += OnOwnerChanged;
        fenetre.SizeChanged += OnOwnerChanged;
        fenetre.VisibleChanged += OnOwnerChanged;
    }
    /// <summary>
    /// Avant runs before the step is shown. Cible is called again on every Reposition, so it can
    /// return a control that appears later. A non-null Demo shows the scene and widens the bubble.
    /// </summary>
    public sealed record Etape(string Titre, string Texte, Func<Control>? Cible = null, Action? Avant = null, ScenePanel.SceneKind? Demo = null, string? Version = null);
    public Task<bool> ShowAsync()
    {
        voile.Show(proprietaire);
        // Owning the bubble by the veil keeps it above the dimming layer.
        bulle.Show(voile);
        GoToStep(0);
        return fin.Task;
    }
    /// <summary>Shows step <paramref name="index"/>: past the last one the tour ends as completed, before the first nothing happens.</summary>
    private void GoToStep(int index)
    {
        if (finie || index < 0)
        {
            return;
        }
        if (index >= etapes.Count)
        {
            Finish(true);
            return;
        }
        rang = index;
        Etape etape = etapes[index];
        // Runs before Reposition calls Cible, so whatever Avant changes is already in place when
        // the target is looked up.
        etape.Avant?.Invoke();
        compteur.Text = $"{index + 1} / {etapes.Count}";
        titre.Text = Translator.Translate(etape.Titre);
        texte.Text = Translator.Translate(etape.Texte);
        precedent.Visible = index > 0;
        // The last step shows the final label passed to the constructor instead of the usual
        // "next" text.
        suivant.Text = Translator.Translate(index == etapes.Count - 1 ? derniereAction : StringResources.bCk());
        demo.Scene = etape.Demo;
        demo.Visible = etape.Demo != null;
        // Sizing runs before Reposition, so placement uses the bubble size for this step's
        // content.
        AdjustWidth(etape.Demo != null);
        Reposition();
        suivant.Focus();
    }
    private void OnOwnerChanged(object? sender, EventArgs e) => Reposition();
    /// <summary>
    /// Draws the rounded outline in bubble client coordinates, plus a green accent line along the
    /// top edge, inset 18 px from each side. Corps, the column and the companion all call it, so
    /// the outline stays continuous across the child controls that cover the bubble.
    /// </summary>
    private void PaintBubbleBorder(Graphics graphique)
    {
        graphique.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath bordure = RoundedRectangle(new(0, 0, bulle.ClientSize.Width - 1, bulle.ClientSize.Height - 1), Ecart);
        using Pen pinceau = new(ContourBulle);
        graphique.DrawPath(pinceau, bordure);
        using Pen rappel = new(Color.FromArgb(150, VertClair), 2);
        graphique.DrawLine(rappel, 18, 1, bulle.ClientSize.Width - 18, 1);
    }
    /// <summary>La bulle suit la taille du contenu.</summary>
    private void FitBubble(Control contenu)
    {
        // The bubble's height follows the text column. The companion strip adds its scaled width on
        // the left.
        bulle.ClientSize = new(contenu.Right, contenu.Height);
        using GraphicsPath region = RoundedRectangle(new(0, 0, bulle.Width, bulle.Height), Ecart);
        // The window region clips the bubble to the rounded shape. The previous region is disposed
        // before it is replaced.
        bulle.Region?.Dispose();
        bulle.Region = new(region);
        bulle.Invalidate();
    }
    private void AdjustWidth(bool avecDemo)
    {
        float echelle = bulle.ScreenDpi / 96f;
        Size client = proprietaire.ClientSize;
        int largeur = (int)(LargeurBulle * echelle);
        if (avecDemo)
        {
            // Example at 96 DPI: an owner 600 px wide gives 482. An owner 1000 px wide gives 882,
            // which is clamped to 720.
            largeur = Math.Clamp(client.Width - (int)(118 * echelle), (int)(LargeurBulle * echelle), (int)(LargeurAvecDemo * echelle));
        }
        // Text width is the column width minus its padding and 12 scaled px. Example: 482 − 28 −
        // 12 = 442 at 96 DPI.
        int largeurTexte = largeur - colonneTexte.Padding.Horizontal - (int)(12 * echelle);
        if (colonneTexte.MaximumSize.Width != largeur)
        {
            // When shrinking, the minimum is lowered before the maximum. When growing, the minimum
            // is raised after it. Either way the minimum never exceeds the maximum at any
            // assignment.
            if (largeur < colonneTexte.MinimumSize.Width)
            {
                colonneTexte.MinimumSize = new(largeur, 0);
            }
            colonneTexte.MaximumSize = new(largeur, 0);
            colonneTexte.MinimumSize = new(largeur, 0);
            titre.MaximumSize = new(largeurTexte, 0);
            texte.MaximumSize = new(largeurTexte, 0);
        }
        if (!avecDemo)
        {
            return;
        }
        // Keeps the demo at the aspect ratio of ScenePanel.Toile, then caps it at the owner's
        // client height minus 300 scaled px. The 150 px floor wins over the cap: with a 400
        // px-high owner at 96 DPI, the cap is 100, so the height becomes 150.
        int hauteur = largeurTexte * ScenePanel.Toile.Height / ScenePanel.Toile.Width;
        hauteur = Math.Max((int)(150 * echelle), Math.Min(hauteur, client.Height - (int)(300 * echelle)));
        demo.Size = new(largeurTexte, hauteur);
    }
    private void Reposition()
    {
        if (finie)
        {
            return;
        }
        // A hidden or minimized owner hides both windows. The next owner event that reaches this
        // point shows them again.
        if (!proprietaire.Visible || proprietaire.WindowState == FormWindowState.Minimized)
        {
            voile.Hide();
            bulle.Hide();
            return;
        }
        if (!voile.Visible)
        {
            voile.Show();
        }
        if (!bulle.Visible)
        {
            bulle.Show();
        }
        Rectangle zone = proprietaire.RectangleToScreen(proprietaire.ClientRectangle);
        voile.Bounds = zone;
        trou = Rectangle.Empty;
        // A target with no handle, or whose inflated and clipped rectangle is 12 px or less in
        // either dimension, gets no hole, and the bubble is centred.
        Control? cible = etapes[rang].Cible?.Invoke();
        if (cible is { IsHandleCreated: true })
        {
            Rectangle contour = cible.RectangleToScreen(cible.ClientRectangle);
            contour.Inflate(Marge, Marge);
            contour.Intersect(zone);
            if (contour is { Width: > 12, Height: > 12 })
            {
                trou = contour;
            }
        }
        // The veil's region is its whole area minus a rounded hole of radius 10, so the veil
        // neither dims nor covers the target.
        Region voilage = new(new Rectangle(Point.Empty, zone.Size));
        if (!trou.IsEmpty)
        {
            using GraphicsPath surligne = RoundedRectangle(voile.RectangleToClient(trou), 10);
            voilage.Exclude(surligne);
        }
        voile.Region?.Dispose();
        voile.Region = voilage;
        voile.Invalidate();
        // Bulle sous (ou au-dessus) de l'élément, centrée sur lui et bornée à la fenêtre ; sans élément, centrée dans la fenêtre.
        Size taille = bulle.Size;
        Point centre = new(zone.X + (zone.Width - taille.Width) / 2, zone.Y + (zone.Height - taille.Height) / 2);
        Point position;
        if (trou.IsEmpty)
        {
            position = centre;
        }
        else if (trou.Bottom + Ecart + taille.Height <= zone.Bottom)
        {
            position = new(trou.X + (trou.Width - taille.Width) / 2, trou.Bottom + Ecart);
        }
        else if (trou.Top - Ecart - taille.Height >= zone.Top)
        {
            position = new(trou.X + (trou.Width - taille.Width) / 2, trou.Top - Ecart - taille.Height);
        }
        else if (trou.Right + Ecart + taille.Width <= zone.Right)
        {
            position = new(trou.Right + Ecart, trou.Y + (trou.Height - taille.Height) / 2);
        }
        else if (trou.Left - Ecart - taille.Width >= zone.Left)
        {
            position = new(trou.Left - Ecart - taille.Width, trou.Y + (trou.Height - taille.Height) / 2);
        }
        else
        {
            position = centre;
        }
        // Keeps an 8 px inset. Math.Max stops the upper bound from dropping below the lower one
        // when the bubble is larger than the area, which pins it to the top-left inset. Example:
        // in an area 0–800 wide with a 300 px bubble, X = −50 becomes 8 and X = 700 becomes 492.
        position.X = Math.Clamp(position.X, zone.Left + 8, Math.Max(zone.Left + 8, zone.Right - taille.Width - 8));
        position.Y = Math.Clamp(position.Y, zone.Top + 8, Math.Max(zone.Top + 8, zone.Bottom - taille.Height - 8));
        bulle.Location = position;
        // The companion gets the hole's centre in screen coordinates, or null when nothing is
        // highlighted.
        compagnon.Cible = trou.IsEmpty ? null : new Point(trou.X + trou.Width / 2, trou.Y + trou.Height / 2);
        compagnon.Invalidate();
    }
    private void Finish(bool resultat)
    {
        if (finie)
        {
            return;
        }
        finie = true;
        proprietaire.LocationChanged -= OnOwnerChanged;
        proprietaire.SizeChanged -= OnOwnerChanged;
        proprietaire.VisibleChanged -= OnOwnerChanged;
        // The bubble is closed before the veil that owns it. The owner is then activated so it
        // regains focus.
        bulle.Close();
        voile.Close();
        proprietaire.Activate();
        fin.TrySetResult(resultat);
    }
    private static GraphicsPath RoundedRectangle(Rectangle rectangle, int rayon)
    {
        GraphicsPath chemin = new();
        // The diameter is capped by the shorter side. Example: a 100×20 rectangle with radius 14
        // gets diameter 20, so its short ends become full semicircles. Zero or negative sizes fall
        // back to a plain rectangle. The caller disposes the returned path.
        int diametre = Math.Min(rayon * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diametre <= 0)
        {
            chemin.AddRectangle(rectangle);
            return chemin;
        }
        // The four arcs run clockwise from the top-left corner, and CloseFigure adds the straight
        // edges.
        chemin.AddArc(rectangle.X, rectangle.Y, diametre, diametre, 180, 90);
        chemin.AddArc(rectangle.Right - diametre, rectangle.Y, diametre, diametre, 270, 90);
        chemin.AddArc(rectangle.Right - diametre, rectangle.Bottom - diametre, diametre, diametre, 0, 90);
        chemin.AddArc(rectangle.X, rectangle.Bottom - diametre, diametre, diametre, 90, 90);
        chemin.CloseFigure();
        return chemin;
    }
    public void Dispose()
    {
        // Completes a still-pending task with false before the windows are disposed.
        Finish(false);
        bulle.Dispose();
        voile.Dispose();
    }
    private void PaintVeil(object? sender, PaintEventArgs e)
    {
        if (trou.IsEmpty)
        {
            return;
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring sits 2 px outside the hole with radius 12. Since the hole is cut out of the
        // veil's region, only the part of the 8 px translucent halo and the 2.5 px line that falls
        // on the veil is visible.
        Rectangle anneau = voile.RectangleToClient(trou);
        anneau.Inflate(2, 2);
        using GraphicsPath chemin = RoundedRectangle(anneau, 12);
        using (Pen halo = new(Color.FromArgb(70, VertClair), 8))
        {
            e.Graphics.DrawPath(halo, chemin);
        }
        using Pen trait = new(VertClair, 2.5f);
        e.Graphics.DrawPath(trait, chemin);
    }
    private void PaintBody(object? sender, PaintEventArgs e) => PaintBubbleBorder(e.Graphics);
    /// <summary>
    /// The companion is docked at x = 0, so its coordinates already match the bubble's and need no
    /// translation.
    /// </summary>
    private void PaintCompanion(object? sender, PaintEventArgs e) => PaintBubbleBorder(e.Graphics);
    private bool HandleKey(Keys touche)
    {
        // Escape ends with false. Enter and Right advance, and past the last step this completes
        // with true. Left goes back only from step 1 onward. Returning false lets other keys
        // continue through normal processing.
        switch (touche)
        {
            case Keys.Escape:
                Finish(false);
                break;
            case Keys.Enter:
            case Keys.Right:
                GoToStep(rang + 1);
                break;
            case Keys.Left:
                if (rang > 0)
                {
                    GoToStep(rang - 1);
                }
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary><c>ProcessCmdKey</c> renverrait Entrée/Échap aux boutons par défaut de la fenêtre, pas à cette fenêtre-bulle.</summary>
    private sealed class BubbleWindow : Form
    {
        /// <summary>
        /// Keeps the designer from trying to serialize the delegate property.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<Keys, bool>? Touche { get; set; }

        /// <summary>
        /// The handler gets the first chance. The base processing runs only when the handler is
        /// null or returns false.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => Touche?.Invoke(keyData) == true || base.ProcessCmdKey(ref msg, keyData);
    }
}
