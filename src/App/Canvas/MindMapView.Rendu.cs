/*
 * Handles clicks on the mind-map control and paints it. OnPaint rebuilds the cached scene bitmap
 * `rendu` only when `perime` is set or no bitmap exists yet. It then copies the bitmap below
 * `Haut` at the current offset and scale, overlays halos, sparkles and a fading previous image,
 * and finally lays out and draws the toolbar, the zoom buttons and the status legend. The toolbar
 * rectangles and the `cibles` hit list are filled while drawing, and OnMouseClick tests against
 * them, so a click resolves only against what was last painted. DrawTreeNode and DrawSpine draw
 * one project and append its clickable areas to `cibles`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Animation;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
    /// <summary>
    /// Resolves a left click in a fixed order, and the first match consumes the click: HandleClick,
    /// the open card, the enlarge button, the shape toggle, the arrange menu, the zoom buttons, and
    /// only then the scene targets in `cibles`.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // Un appui qui a parcouru plus de quelques pixels était un
        // glissement, pas un clic.
        if (glisse || appui is { } p &&
            Math.Pow(e.X - p.X, 2) + Math.Pow(e.Y - p.Y, 2)
                > Math.Pow(ZoomState.ScaleValue(6), 2)) return;
        // When HandleClick reports true, none of the toolbar or scene zones below are tested.
        if (HandleClick(e.Location)) return;
        // Priorité aux boutons de la fiche ouverte, le dernier posé d'abord.
        if (zoneFiche.Contains(e.Location)) {
            int i = zonesFiche.FindLastIndex(v => v.Item1.Contains(e.Location));
            if (i >= 0) zonesFiche[i].Item2();
            // A click inside the card that lands on none of its buttons is still swallowed, so the
            // canvas underneath never receives it.
            return;
        }
        if (zoneAgrandir.Contains(e.Location)) { AgrandirDemande?.Invoke(); return; }
        if (zoneListe.Contains(e.Location) || zoneCarte.Contains(e.Location)) {
            // The half that was hit picks the target shape, GetString1537's value for zoneCarte
            // and GetString1538's for zoneListe. ApplyShape runs only when that shape differs from
            // `forme`, so clicking the already active half changes nothing but still ends the
            // click.
            if (forme != (zoneCarte.Contains(e.Location)
                ? StringResources.GetString1537() : StringResources.GetString1538())) ApplyShape(zoneCarte.Contains(e.Location)
                ? StringResources.GetString1537() : StringResources.GetString1538());
            return;
        }
        if (zoneRanger.Contains(e.Location)) { ShowArrangeMenu(); return; }
        // Zoom steps are multiplicative, so one minus click undoes one plus click exactly: 1 × 1.2
        // × (1/1.2) returns to 1.
        if (zoneMoins.Contains(e.Location)) { ZoomBy(1f / 1.2f); return; }
        if (zonePlus.Contains(e.Location)) { ZoomBy(1.2f); return; }
        // Les cibles se posent en ordre de dessin ; la pastille du dessus
        // est la première trouvée à partir de la fin.
        var point = ScreenToCanvas(e.Location);
        // When nothing is hit, LastOrDefault yields the default tuple, with a null project, idea
        // and action, which falls into the deselect branch below.
        var cible = cibles.LastOrDefault(c => c.Item1.Contains(point));
        // A target carrying an action, such as the redo button registered by DrawTreeNode, runs
        // that action and skips selection entirely.
        if (cible.Item4 is { } action) { action(); return; }
        // Empty space clears the selection, but SelectIdea is only called when something is
        // actually selected.
        if (cible.Item2 is null) { if (choisie is not null) SelectIdea(null, null); return; }
        var idee = cible.Item3;
        // A target with a project but no idea is a project header. In forest mode it toggles
        // membership in `replies`: Remove returns false when the project is absent, and it is then
        // added. DrawTreeNode reads `replies` to draw that project as a header only.
        if (idee is null) {
            if (foret) { if (!replies.Remove(cible.Item2)) replies.Add(cible.Item2);
                Invalidate(); }
            else if (choisie is not null) SelectIdea(null, null);
            return;
        }
        SelectIdea(cible.Item2, idee);
        // The task notification follows selection only for a leaf idea outside forest, enlarged
        // and full-screen modes, and only when FindLatestTask returns a task.
        if (ClicVersMessage && idee.Enfants.Count == 0 &&
            FindLatestTask(cible.Item2, idee) is { } dernier)
            NotifyTaskChosen(cible.Item2, dernier, FindSeverity(idee, dernier));
    }

    /// <summary>Hors forêt et hors agrandissement, le clic d'une
    /// idée-feuille amène à sa dernière tâche.</summary>
    bool ClicVersMessage => !agrandi && !foret && !PleinEcran;

    /// <summary>Le panneau tient le plein écran de sa fenêtre.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool PleinEcran { get; set; }

    /// <summary>
    /// Returns 0 while `enRendu` is true or when the key has no entry in `eclats`; otherwise it
    /// returns the stored intensity. Callers use that value as a blend factor or size multiplier.
    /// </summary>
    float GetSparkle(object cle) =>
        enRendu || !eclats.TryGetValue(cle, out var eclat) ? 0f : eclat;

    /// <summary>
    /// Copies the visible part of the cached bitmap into `zone`. `cadre` is the bitmap's screen
    /// rectangle. For example, a 1000×800 image at `echelle` 0.5 with ViewX −100 spans x from −100
    /// to 400; clipped to a zone starting at 0, `visible` covers 0–400 and `source` starts at (0 −
    /// −100) / 0.5 = 200 with width 800.
    /// </summary>
    void DrawRender(Graphics g, Rectangle zone)
    {
        if (rendu is not { } image) return;
        var cadre = new RectangleF(ViewX, Haut + ViewY,
            image.Width * echelle, image.Height * echelle);
        var visible = RectangleF.Intersect(cadre, zone);
        if (visible.Width <= 0f || visible.Height <= 0f) return;
        var source = new RectangleF((visible.X - cadre.X) / echelle,
            (visible.Y - cadre.Y) / echelle, visible.Width / echelle,
            visible.Height / echelle);
        // The graphics state is saved so that the compositing, interpolation and offset modes set
        // here do not carry over into the overlays drawn afterwards.
        var etat = g.Save();
        g.CompositingMode = CompositingMode.SourceCopy;
        g.CompositingQuality = CompositingQuality.HighSpeed;
        // A scale within 0.001 of 1 is treated as exact. The bitmap is then copied pixel for pixel
        // at rounded offsets with SourceCopy, which avoids resampling blur; any other scale is
        // resampled bicubically and alpha-blended.
        bool exact = Math.Abs(echelle - 1f) < 0.001f;
        g.InterpolationMode = exact ? InterpolationMode.NearestNeighbor
            : InterpolationMode.HighQualityBicubic;
        // The pixel offset is Half when the copy is exact or the `fluide` timer is off, and
        // HighSpeed while scaled and `fluide` is enabled.
        g.PixelOffsetMode = exact || !fluide.Enabled ? PixelOffsetMode.Half
            : PixelOffsetMode.HighSpeed;
        if (exact)
        {
            // Rounded integer offsets keep the exact copy on whole pixels; `copie` is in screen
            // pixels, and the source rectangle is the same area shifted back into image space.
            int x = (int)Math.Round(ViewX);
            int y = Haut + (int)Math.Round(ViewY);
            var copie = Rectangle.Intersect(
                new Rectangle(x, y, image.Width, image.Height), zone);
            if (copie.Width > 0 && copie.Height > 0)
                g.DrawImage(image, copie, new Rectangle(copie.X - x,
                    copie.Y - y, copie.Width, copie.Height), GraphicsUnit.Pixel);
        }
        else
        {
            // The scaled path blends over the cleared background instead of overwriting it.
            g.CompositingMode = CompositingMode.SourceOver;
            g.DrawImage(image, visible, source, GraphicsUnit.Pixel);
        }
        g.Restore(etat);
    }

    /// <summary>
    /// Draws in scene coordinates using the same offset and scale as DrawRender. It returns early
    /// when there is no scene, or when animation is disallowed and `halos` is empty. With animation
    /// disallowed the clock is frozen at 0.63 s, so halos still show as one static frame.
    /// </summary>
    void DrawHalos(Graphics g)
    {
        bool anime = EffectCatalog.IsAnimationAllowed(StringResources.GetString2561());
        if (rendu is null || !anime && halos.Count == 0) return;
        double temps = anime ? DateTime.Now.TimeOfDay.TotalSeconds : 0.63;
        var etat = g.Save();
        // The clip keeps rings and sparkles out of the toolbar strip above `Haut`.
        g.SetClip(new Rectangle(0, Haut, Width, Height - Haut));
        g.TranslateTransform(ViewX, Haut + ViewY);
        g.ScaleTransform(echelle, echelle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The phase repeats every 1.4 s, running from 0 to 1. At the frozen 0.63 s it is 0.45,
        // which gives a ring at rayon + 2 + 0.45 × 7 (both scaled) with alpha 200 × 0.55 = 110.
        float phase = (float)(temps % 1.4 / 1.4);
        foreach (var (centre, rayon, couleur) in halos)
        {
            float r = rayon + ScaleValue(2f) + phase * ScaleValue(7f);
            using var onde = new Pen(Color.FromArgb((int)(200f * (1f - phase)), couleur), 2f);
            g.DrawEllipse(onde, centre.X - r, centre.Y - r, 2f * r, 2f * r);
            // The arc turns once every 0.9 s with a 110° sweep; at 0.63 s it starts at 0.7 × 360 =
            // 252°.
            float arc = rayon + ScaleValue(3f);
            using var trait = new Pen(Color.FromArgb(235, 150, 205, 255), 2.2f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            g.DrawArc(trait, centre.X - arc, centre.Y - arc, 2f * arc, 2f * arc,
                (float)(temps % 0.9 / 0.9 * 360d), 110f);
        }
        // Sparkle keys may be rectangles, ideas or projects. Ideas and projects are located
        // through their `cibles` entry, with the project header being the entry whose idea is
        // null. A missing entry yields an empty rectangle and is skipped, as is any intensity
        // under 0.02.
        foreach (var (cle, eclat) in eclats)
        {
            if (!anime || eclat < 0.02f) continue;
            Rectangle zone;
            if (cle is Rectangle rectangle) zone = rectangle;
            else if (cle is TaskNode idee)
                zone = cibles.FirstOrDefault(c => c.Item3 == idee).Item1;
            else if (cle is Project projet)
                zone = cibles.FirstOrDefault(c => c.Item2 == projet && c.Item3 is null).Item1;
            else continue;
            if (zone.IsEmpty) continue;
            DrawRoundedRect(g, zone, Color.FromArgb((int)(30f * eclat), Color.White), null);
            // Only an idea key also lights up its `indices` badges, with fill, border and text
            // alpha all scaled by the same intensity.
            if (cle is not TaskNode survole) continue;
            foreach (var indice in indices.Where(i => i.Item2 == survole))
            {
                DrawRoundedRect(g, indice.Item3,
                    Color.FromArgb((int)(70f * eclat), Palette2.Bleu),
                    Color.FromArgb((int)(170f * eclat), Palette2.Bleu));
                TextCapture.DrawText(g, indice.Item4, Fonts.Petite, indice.Item3,
                    Color.FromArgb((int)(255f * eclat), Palette2.Texte), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        g.Restore(etat);
    }

    /// <summary>
    /// Renders into an arbitrary target: the translation maps `zone`'s origin to the target's
    /// origin. Only the cached scene and the halos are drawn; the toolbar, legend, fade and card
    /// overlays are left out.
    /// </summary>
    public new void Paint(Graphics g, Rectangle zone)
    {
        g.Clear(BackColor);
        var precedent = g.Save();
        g.TranslateTransform(-zone.X, -zone.Y);
        // The request is cut to the area below `Haut`, which is where the scene lives.
        DrawRender(g, Rectangle.Intersect(zone,
            new Rectangle(0, Haut, Width, Height - Haut)));
        DrawHalos(g);
        g.Restore(precedent);
    }

    /// <summary>
    /// TempsRendu, TempsCopie and TempsPeinture keep the worst time seen for their step, and
    /// NombreRendus counts scene rebuilds.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var chrono = Stopwatch.StartNew();
        var g = e.Graphics;
        g.Clear(BackColor);
        // La scène ne se recalcule que lorsqu'elle est périmée.
        if (perime || rendu is null)
        {
            var q = Stopwatch.StartNew();
            RebuildScene();
            TempsRendu = Math.Max(TempsRendu, q.Elapsed.TotalMilliseconds);
            NombreRendus++;
        }
        var departCopie = Stopwatch.StartNew();
        DrawRender(g, new Rectangle(0, Haut, Width, Height - Haut));
        TempsCopie = Math.Max(TempsCopie, departCopie.Elapsed.TotalMilliseconds);
        DrawHalos(g);
        // L'image précédente s'efface en fondu par-dessus la nouvelle.
        if (fondu is { } ancienne)
        {
            // Opacity falls linearly from 1 to 0 over DureeFondu and is squared in the alpha
            // matrix, so halfway through (0.5) the old image shows at alpha 0.25. It is drawn
            // unscaled at the top of the scene area and skipped once opacity is 0.01 or below.
            float opacite = 1f - (float)Math.Clamp(
                (DateTime.Now - fonduLe).TotalMilliseconds / DureeFondu, 0d, 1d);
            if (opacite > 0.01f)
            {
                using var attributs = new ImageAttributes();
                attributs.SetColorMatrix(new ColorMatrix { Matrix33 = opacite * opacite });
                g.DrawImage(ancienne, new Rectangle(0, Haut, ancienne.Width, ancienne.Height),
                    0, 0, ancienne.Width, ancienne.Height, GraphicsUnit.Pixel, attributs);
            }
        }
        // The match markers, selection halo and idea card are drawn after the scene and the fade,
        // so they always sit on top of both.
        DrawMatchMarkers(g);
        DrawSelectionHalo(g);
        DrawIdeaCard(g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var marge = ZoomState.ScaleValue(12);
        var rayon = ZoomState.ScaleValue(24);
        var ecart = ZoomState.ScaleValue(5);

        // Boutons de zoom, toujours visibles en haut à droite.
        int cote2 = ZoomState.ScaleValue(22);
        // The bar is laid out from right to left. Plus sits marge from the right edge, minus sits
        // 4 px to its left, and each later zone is placed relative to the one laid out just before
        // it.
        zonePlus = new Rectangle(Width - marge - cote2, ecart + 1,
            cote2, cote2);
        zoneMoins = new Rectangle(zonePlus.X - cote2 - 4, zonePlus.Y,
            cote2, cote2);

        // Étiquettes de la barre, raccourcies quand la place manque.
        var carte = new CardPaintContext { police = Fonts.Normale, owner = this, graphics = g };
        var etiqForme = Translator.Translate(StringResources.GetString2225());
        var etiqCarte = Translator.Translate(StringResources.GetString2226());
        var etiqAutre = Translator.Translate(StringResources.GetString8552());
        var etiqAgrandir = Translator.Translate(agrandi
            ? StringResources.GetString8554() : StringResources.GetString8553());
        // When the labels, both zoom buttons and 40 scaled pixels of slack exceed the width minus
        // 40 scaled pixels, the enlarge and arrange labels switch to the shorter strings.
        if (MeasureLabel(etiqForme, ref carte) + MeasureLabel(etiqCarte, ref carte) + MeasureLabel(etiqAutre, ref carte)
            + (AgrandirDemande is null ? 0 : MeasureLabel(etiqAgrandir, ref carte))
            + 2 * cote2 + ZoomState.ScaleValue(40) > Width - ZoomState.ScaleValue(40))
        { etiqAgrandir = agrandi ? StringResources.GetString8556()
            : StringResources.GetString8555(); etiqAutre = StringResources.GetString8557(); }
        // Without an AgrandirDemande handler this zone stays empty, so OnMouseClick never matches
        // it, and zoneRanger anchors to zoneMoins instead.
        zoneAgrandir = AgrandirDemande is null ? Rectangle.Empty : new(
            zoneMoins.X - ZoomState.ScaleValue(10) - MeasureLabel(etiqAgrandir, ref carte), ecart,
            MeasureLabel(etiqAgrandir, ref carte), rayon);
        zoneRanger = new(
            (zoneAgrandir.IsEmpty ? zoneMoins.X - ZoomState.ScaleValue(10)
                : zoneAgrandir.X - ZoomState.ScaleValue(6)) - MeasureLabel(etiqAutre, ref carte), ecart,
            MeasureLabel(etiqAutre, ref carte), rayon);
        zoneCarte = new(zoneRanger.X - ZoomState.ScaleValue(10) - MeasureLabel(etiqCarte, ref carte), ecart,
            MeasureLabel(etiqCarte, ref carte), rayon);
        // zoneListe touches zoneCarte with no gap, so their union forms the single rounded track
        // filled behind both halves.
        zoneListe = new(zoneCarte.X - MeasureLabel(etiqForme, ref carte), ecart,
            MeasureLabel(etiqForme, ref carte), rayon);
        zoneForme = Rectangle.Union(zoneListe, zoneCarte);
        using (var pbrush = new SolidBrush(Color.FromArgb(40, 40, 46)))
        using (var piste = CreateRoundedPath(zoneForme, rayon / 2))
            g.FillPath(pbrush, piste);
        // The list half is highlighted whenever `forme` is not GetString1537's value and the other
        // half when it is, so exactly one half is highlighted.
        DrawCard(zoneListe, etiqForme,
            StringResources.GetString1536(), StringResources.GetString8558(), forme != StringResources.GetString1537(), ref carte);
        DrawCard(zoneCarte, etiqCarte,
            StringResources.GetString1537(), StringResources.GetString8559(), forme == StringResources.GetString1537(), ref carte);
        DrawCard(zoneRanger, etiqAutre,
            StringResources.GetString584(), StringResources.GetString8560(), false, ref carte);
        if (!zoneAgrandir.IsEmpty) DrawCard(zoneAgrandir,
            etiqAgrandir, StringResources.GetString8550(),
            agrandi ? StringResources.GetString8562() : StringResources.GetString8561(), false, ref carte);

        // Each zoom button draws a disc that brightens with its sparkle and a glyph, and stores
        // its translated tooltip in `aides` under the same key; the tooltip text differs when
        // Libre is set.
        foreach (var (disque, rouche, cle, etiquette)
            in new[] { (zoneMoins, StringResources.GetString2263(), StringResources.GetString8551(), Libre
                ? StringResources.GetString8564() : StringResources.GetString8563()),
                (zonePlus, StringResources.GetString4095(), StringResources.GetString5675(),
            Libre ? StringResources.GetString8566() : StringResources.GetString8565()) })
        {
            using var dbrush = new SolidBrush(BlendColors(Color.FromArgb(
                52, 52, 58), Color.FromArgb(78, 78, 88),
                GetSparkle(cle)));
            g.FillEllipse(dbrush, disque);
            TextCapture.DrawText(g, rouche, Fonts.Get(StringResources.GetString164(),
                10f, FontStyle.Regular), disque, Palette2.Texte,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            aides[cle] = Translator.Translate(etiquette);
        }

        // Légende des états, tant qu'elle tient avant la barre de recherche.
        var partieEtat = marge;
        // The value returned by LayoutSearchBar is the right-hand limit that the legend must not
        // cross.
        var entete = LayoutSearchBar(g, zoneForme.X - ZoomState.ScaleValue(10), marge, ecart, rayon);
        var haut = ZoomState.ScaleValue(9);
        foreach (var (fleche, phrase) in new[] {
            (StringResources.GetString301(), StringResources.GetString369()),
            (StringResources.GetString300(), StringResources.GetString8567()),
            (StringResources.GetString295(), StringResources.GetString1339()),
            (StringResources.GetString299(), StringResources.GetString8568()),
            (StringResources.GetString355(), StringResources.GetString8569()) })
        {
            var texte = Translator.Translate(phrase);
            var largeurTexte = TextRenderer.MeasureText(texte, Fonts.Petite).Width;
            // The legend stops at the first entry that does not fit, and later entries are dropped
            // even if they are shorter. Each drawn entry advances by 11 + text width + 12 scaled
            // pixels.
            if (partieEtat + ZoomState.ScaleValue(12) + largeurTexte > entete) break;
            var ra = ZoomState.ScaleValue(4);
            float milieu = haut + Fonts.Petite.Height / 2f;
            DrawStatusMarker(g, fleche, partieEtat + ra, milieu, ra);
            TextCapture.DrawText(g, texte, Fonts.Petite,
                new Point(partieEtat + ZoomState.ScaleValue(11), haut),
                Palette2.TexteDiscret, TextFormatFlags.NoPrefix);
            partieEtat += ZoomState.ScaleValue(11) + largeurTexte + ZoomState.ScaleValue(12);
        }
        // The Libre reminder is drawn without a marker at the legend's current end, and only when
        // it ends strictly before the limit.
        if (Libre)
        {
            var rappel = StringResources.GetString824() +
                Translator.Translate(StringResources.GetString8570());
            if (partieEtat + TextRenderer.MeasureText(rappel, Fonts.Petite).Width
                < entete) TextCapture.DrawText(g, rappel,
                    Fonts.Petite,
                    new Point(partieEtat, haut), Color.FromArgb(120, 120, 128),
                    TextFormatFlags.NoPrefix);
        }
        base.OnPaint(e);
        RefreshTooltipAt();
        TempsPeinture = Math.Max(TempsPeinture, chrono.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Interpolates each channel linearly and returns an opaque colour. For example, (52,52,58) to
    /// (78,78,88) at t = 0.5 gives (65,65,73). A t outside 0–1 can push a channel outside 0–255,
    /// which FromArgb rejects.
    /// </summary>
    static Color BlendColors(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t),
        (int)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Draws one project starting at y and returns the y just below it. A project with no ideas
    /// gets a status message; otherwise the method dispatches on `forme`: GetString1537's value
    /// goes to DrawRoot, any value other than GetString1536's goes to DrawProject, and
    /// GetString1536's value draws the list inline here.
    /// </summary>
    private int DrawTreeNode(Graphics g, Project p, int gauche, int y, int largeur)
    {
        var retrait = gauche + ScaleValue(6f);
        if (p.Arbre.Count == 0)
        {
            // The message shows the running text while the builder runs, and otherwise one of two
            // messages chosen by HasSubstantialWork. In forest mode it is prefixed with the
            // project name.
            var carte = IdeaTreeBuilder.IsRunning(p) ? string.Format(Translator.Translate(StringResources.GetString8573()),
                IdeaTreeBuilder.GetRunningText(p))
                : Translator.Translate(IdeaTreeBuilder.HasSubstantialWork(p) ? StringResources.GetString8572() : StringResources.GetString8571());
            if (foret) carte = p.Nom + StringResources.GetString235() + carte;
            // The height is measured with word wrap at the given width, capped at 1000 px, so long
            // messages push the progress bar down.
            int hauteurTexte = TextRenderer.MeasureText(g, carte, Fonts.Normale,
                    new Size(largeur, 1000), TextFormatFlags.WordBreak).Height;
            TextCapture.DrawText(g, carte, Fonts.Normale, new Rectangle(gauche, y + ZoomState.ScaleValue(4),
                largeur, hauteurTexte), Palette2.TexteDiscret, TextFormatFlags.WordBreak);
            y += hauteurTexte + ZoomState.ScaleValue(14);
            y = DrawProgressBar(g, p, gauche, y, largeur);
            // The redo button is registered as an action target, so OnMouseClick raises
            // RefaireDemande for this project without changing the selection.
            if (IdeaTreeBuilder.HasSubstantialWork(p) && !IdeaTreeBuilder.IsRunning(p))
            {
                var texte = Translator.Translate(StringResources.GetString8574());
                var bouton = new Rectangle(gauche, y + ZoomState.ScaleValue(6),
                    TextRenderer.MeasureText(texte, Fonts.Normale).Width + ZoomState.ScaleValue(24),
                    ZoomState.ScaleValue(30));
                DrawRoundedRect(g, bouton, BlendColors(Color.FromArgb(32, 56, 38), Color.FromArgb(44, 78, 52),
                    GetSparkle(bouton)), Palette2.Vert);
                TextCapture.DrawText(g, texte, Fonts.Normale, bouton,
                    Palette2.Texte, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                cibles.Add((bouton, p, null, () => RefaireDemande?.Invoke(p)));
                y = bouton.Bottom + ZoomState.ScaleValue(8);
            }
            // The add button appears only outside forest mode, and the value it returns is added
            // to y.
            return y + (foret ? 0 : DrawAddButton(g, p, retrait, y, y, largeur));
        }
        if (forme == StringResources.GetString1537()) return DrawRoot(g, p, gauche, y, largeur);
        if (forme != StringResources.GetString1536()) return DrawProject(g, p, gauche, y, largeur);
        // List rows scale with the zoom, with the font never below 8 pt and the row height at
        // least 22 scaled pixels or the font height plus 4.
        var police = GetFont(StringResources.GetString164(), Math.Max(8f, 10.5f * zoom));
        var hauteurMin = Math.Max(ScaleValue(22f), police.Height + ScaleValue(4f));
        var surfaceYMoy = y + hauteurMin / 2;
        using (var b = new SolidBrush(Color.FromArgb(
            170, 170, 178)))
            g.FillEllipse(b, retrait - ScaleValue(5f), surfaceYMoy - ScaleValue(5f), ScaleValue(10f), ScaleValue(10f));
        // Descendants are counted for three states and only non-zero counts are joined. Counts of
        // 2, 0 and 1 produce just two parts.
        var enfants = FlattenNodes(p.Arbre).ToList();
        var etat = string.Join(StringResources.GetString933(), new[]
        {
            (enfants.Count(n => GetNodeState(n) == StringResources.GetString295()), StringResources.GetString2199()),
            (enfants.Count(n => GetNodeState(n) == StringResources.GetString301()), StringResources.GetString2324()),
            (enfants.Count(n => GetNodeState(n) == StringResources.GetString300()), StringResources.GetString8575()) }.Where(h => h.Item1 > 0)
                .Select(u => $"{u.Item1} {u.Item2}"));
        var largeurEtat = TextRenderer.MeasureText(etat, Fonts.Petite).Width + 4;
        // A forest project listed in `replies` draws only its header row, with a different prefix,
        // and returns immediately; clicking that header toggles it back.
        var besoinCarte = foret && replies.Contains(p);
        TextCapture.DrawText(g, (besoinCarte ? StringResources.GetString8528()
                : StringResources.GetString138()) + p.Nom, police, new Rectangle(retrait + ScaleValue(12f), y,
                largeur - ScaleValue(20f) - largeurEtat, hauteurMin), Palette2.Texte,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextCapture.DrawText(g, etat, Fonts.Petite, new Rectangle(
            gauche + largeur - largeurEtat, y, largeurEtat, hauteurMin), Palette2.TexteDiscret,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        cibles.Add((new Rectangle(gauche, y, largeur, hauteurMin), p, null, null));
        y += hauteurMin + ScaleValue(2f);
        if (besoinCarte) return y;
        var surfaceYMax = surfaceYMoy;
        // Branches take colours from Teintes cyclically. `surfaceYMax` is threaded through the out
        // parameter so each branch continues from where the previous one ended, and DrawAddButton
        // uses the final value.
        for (var i = 0; i < p.Arbre.Count; i++)
            y = DrawBranch(g, p, p.Arbre[i], 0, Teintes[i % Teintes.Length],
                retrait, surfaceYMax, y, largeur, out surfaceYMax);
        // While the builder runs, an explanation line and a progress bar are appended below the
        // branches.
        if (IdeaTreeBuilder.IsRunning(p))
        {
            var explication = string.Format(Translator.Translate(StringResources.GetString8576()), IdeaTreeBuilder.GetRunningText(p));
            TextCapture.DrawText(g, explication, Fonts.Petite, new Rectangle(
                    gauche, y + 4, largeur, Fonts.Petite.Height),
                Palette2.TexteDiscret, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y = DrawProgressBar(g, p, gauche, y + 8 + Fonts.Petite.Height, largeur)
                + ScaleValue(4f);
        }
        return y + (foret ? 0 : DrawAddButton(g, p, retrait, surfaceYMax,
            y, largeur));
    }

    /// <summary>La carte : le nom du projet en tête, une tige au milieu, ses idées de part et d'autre à tour de rôle.</summary>
    private int DrawRoot(Graphics g, Project p, int gauche, int y, int largeur) =>
        DrawSpine(g, p, gauche, y, largeur, gauche + largeur / 2, true);

    /// <summary>La rangée : le nom du projet en tête, ses idées l'une sous l'autre à droite d'une tige.</summary>
    private int DrawProject(Graphics g, Project p, int gauche, int y, int largeur) =>
        DrawSpine(g, p, gauche, y, largeur, gauche + ScaleValue(16f), false);

    /// <summary>
    /// `tige` is the x of the vertical spine. With `alterne` set, odd-index ideas get side −1
    /// (left) and even ones +1 (right). `place` is the width available to a node; for example,
    /// largeur 400 at gauche 0 alternating gives a tige of 200 and a place of 200 minus 24 scaled
    /// pixels.
    /// </summary>
    private int DrawSpine(Graphics g, Project p, int gauche, int y, int largeur, int tige, bool alterne)
    {
        var police = GetFont(StringResources.GetString164(), Math.Max(8f, 10.5f * zoom));
        var fonte = GetFont(StringResources.GetString162(), Math.Max(7.5f, 9.5f * zoom));
        int ligne = Math.Max(ScaleValue(22f), police.Height + ScaleValue(4f));
        TextCapture.DrawText(g, p.Nom, police, new Rectangle(gauche, y, largeur, ligne), Palette2.Texte,
            (alterne ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default) | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        cibles.Add((new Rectangle(gauche, y, largeur, ligne), p, null, null));
        y += ligne + ScaleValue(4f);
        int haut = y;
        int place = (alterne ? largeur / 2 : largeur - (tige - gauche)) - ScaleValue(24f);
        for (var i = 0; i < p.Arbre.Count; i++)
        {
            var idee = p.Arbre[i];
            y = DrawNode(g, p, idee, alterne && i % 2 == 1 ? -1 : 1, tige, y, ligne, place, fonte, false, ouvertes.Contains(idee), 0);
        }
        // The spine is drawn after the nodes because its length runs from `haut` to the final y,
        // which is only known once every node has been laid out.
        using (var plume = new Pen(Color.FromArgb(120, 120, 128), Math.Max(1.2f, 1.5f * zoom)))
            g.DrawLine(plume, tige, haut, tige, y);
        return y + (foret ? 0 : DrawAddButton(g, p, gauche + ScaleValue(6f), y, y, largeur));
    }

    /// <summary>La dernière activité d'une idée : la fin, sinon le début, sinon la création de ses tâches.</summary>
    private static DateTimeOffset? LatestActivity(Project projet, TaskNode idee) =>
        TasksForIdea(projet, idee).Select(t => (DateTimeOffset?)(t.FinLe ?? t.DebutLe ?? t.CreeeLe)).Max();

    /// <summary>Les descendants sont-ils tous en attente ou terminés ?</summary>
    bool AllDescendantsDone(TaskNode vers) =>
        FlattenNodes(new DescendantSource<TaskNode>(vers)).All(IsPendingOrDone);

    /// <summary>
    /// Returns 0 when the node is current or any node in its descendant set is active, 1 when some
    /// node in that set is neither pending nor done, and 2 otherwise. An empty set makes All true
    /// and Any false, so the result is 2.
    /// </summary>
    int GetNodeStatus(TaskNode n)
    {
        if (actuelles.Contains(n) ||
            FlattenNodes(new DescendantSource<TaskNode>(n)).Any(IsActive)) return 0;
        return !AllDescendantsDone(n) ? 1 : 2;
    }

    /// <summary>Dessine la pastille d'une idée, grossie par son éclat et
    /// par l'impulsion d'un clic récent ; une idée actuelle sans enfant
    /// actuel reçoit un halo.</summary>
    void DrawNodeLabel(Graphics g, TaskNode idee, string texte, float cx, float cy, float r)
    {
        var couleur = GetStateColor(texte);
        // A full sparkle enlarges the marker by 25%.
        r *= 1f + (0.25f * GetSparkle(idee));
        // For 400 ms after a click the radius pulses by 1 + 0.45·sin(π·t/400). At 100 ms that
        // gives about ×1.32, it peaks at ×1.45 at 200 ms, and it returns to ×1 at 400 ms.
        if (cliquee is { } c && ReferenceEquals(c.Item1, idee) &&
            (DateTime.Now - c.Item2).TotalMilliseconds < 400)
            r *= 1f + (0.45f * (float)Math.Sin(Math.PI *
                (DateTime.Now - c.Item2).TotalMilliseconds / 400));
        DrawStatusMarker(g, texte, cx, cy, r);
        // Requiring that no child is current means only the deepest current idea along a chain
        // gets a halo; DrawHalos reads these entries in scene coordinates.
        if (actuelles.Contains(idee) && !(idee.Enfants.Count > 0
            && idee.Enfants.Any(actuelles.Contains)))
            halos.Add((new PointF(cx, cy), r, couleur));
    }

    /// <summary>Le libellé affiché pour un état.</summary>
    static string MapCaption(string etat) => etat == StringResources.GetString301()
        ? StringResources.GetString369()
        : etat == StringResources.GetString300()
            ? StringResources.GetString8567()
        : etat == StringResources.GetString355()
            ? StringResources.GetString8577()
        : etat == StringResources.GetString299()
            ? StringResources.GetString8568()
        : StringResources.GetString1339();
}
